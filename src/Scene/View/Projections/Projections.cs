/*
 * Holds a projection shape and a projection type, shows a wireframe avatar of the shape on the
 * master controller and displays projection results as a 256 × 256 texture on an overlay canvas.
 * Setup must run first: it creates the overlay, the texture and three hidden line meshes (plane,
 * sphere, cylinder) under this object, with the plane as the starting avatar. SetProjectionShape
 * swaps which mesh is the avatar, Enable(volume, controller_id) attaches it to the controller and
 * shows the overlay, and Disable hands the avatar back and hides both. SetProjectionData fills the
 * texture from a float array.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Diva.Volume;
using Diva.Compute;
using Diva.Scene.Interaction;
using Diva.Util;
using Diva.Utilities;
using Diva.Widgets;

namespace Diva.Scene.View.Projections {
// #########################################################################################
public class ProjectionsInstance : VRFunction {
  [Header("Projections Specific")]
  public ProjectionShape    _projection_shape = ProjectionShape.PLANAR;
  private GameObject        _sphere;
  private GameObject        _cylinder;
  private GameObject        _plane;
  /// <summary>
  /// The mesh currently in use; after Setup it is always one of _plane, _sphere or _cylinder.
  /// </summary>
  private GameObject        _projection_avatar;
  public GameObject         _projection_overlay_widget_prefab;
  public GameObject         _projection_overlay_widget_go;
  private ProjectionOverlayInstance _projection_overlay_instance;
  /// <summary>
  /// Target of SetProjectionData; Setup binds it to the overlay's material so writes show up there.
  /// </summary>
  private Texture2D         _projection_texture;
  public  ProjectionType    _projection_type = ProjectionType.MAX;
  /// <summary>
  /// Width and height in pixels; SetProjectionData therefore expects 256 × 256 × 4 = 262144 floats.
  /// </summary>
  private int               _projection_texture_size = 256;
  private const float       _increment = 2.0f * 0.01f;

  public override void Setup() {
    _root_gameobject.transform.SetParent(this.transform);
    _projection_shape = ProjectionShape.PLANAR;
    _projection_type = ProjectionType.MAX;

    _projection_overlay_widget_go = Instantiate(_projection_overlay_widget_prefab);
    _projection_overlay_instance = _projection_overlay_widget_go.GetComponent<ProjectionOverlayInstance>();
    // The overlay stays hidden until Enable.
    _projection_overlay_widget_go.SetActive(false);

    _projection_texture = new Texture2D(_projection_texture_size, _projection_texture_size);
    _projection_texture.wrapMode = TextureWrapMode.Clamp;
    // A material of its own with the projection texture bound as its main texture, so later
    // SetPixels and Apply calls appear without rebinding.
    _projection_overlay_instance._projection.material = new Material(Shader.Find("Diva/ProjectionThumbnailTexture"));
    _projection_overlay_instance._projection.material.SetTexture(Constants.SHADER_ID_MAIN_TEX, _projection_texture);

    _sphere = CreateSphereGameObject();
    _sphere.transform.SetParent(this.transform);
    _sphere.transform.rotation = Quaternion.identity;
    _sphere.transform.localPosition = Vector3.zero;
    _sphere.transform.localScale = 0.1f * Vector3.one;
    _sphere.SetActive(false);

    _cylinder = CreateCylinderGameObject();
    _cylinder.transform.SetParent(this.transform);
    _cylinder.transform.rotation = Quaternion.identity;
    _cylinder.transform.localPosition = Vector3.zero;
    _cylinder.transform.localScale = new Vector3(0.1f, 0.1f, 0.25f);
    _cylinder.SetActive(false);

    // The plane is a line mesh built from the quad vertices and line indices on Backend, drawn as
    // a wireframe.
    _plane = new GameObject("Plane");
    _plane.transform.SetParent(this.transform);
    MeshRenderer mesh_renderer = (MeshRenderer)_plane.AddComponent(typeof(MeshRenderer));
    MeshFilter mesh_filter = (MeshFilter)_plane.AddComponent(typeof(MeshFilter));
    Mesh mesh = new Mesh();
    mesh.vertices = Backend._quad_vertices;
    mesh.SetIndices(Backend._quad_line_indices, MeshTopology.Lines, 0);
    mesh_filter.mesh = mesh;
    _plane.transform.rotation = Quaternion.identity;
    _plane.transform.localPosition = Vector3.zero;
    _plane.transform.localScale = 0.2f * Vector3.one;
    mesh_renderer.material = new Material(Shader.Find("Diva/Line"));
    _plane.SetActive(false);

    // The plane is the first avatar; Reset and SetProjectionShape with PLANAR return to it.
    _projection_avatar = _plane;
  }

  public override void Reset() {
    // Back to the shape and type of Setup; the avatar is swapped only while it is shown.
    _projection_type = ProjectionType.MAX;
    if (_projection_avatar.activeSelf) {
      SetProjectionShape(ProjectionShape.PLANAR);
    } else {
      _projection_shape = ProjectionShape.PLANAR;
      _projection_avatar = _plane;
    }
  }

  public override void Enable() {
  }

  /// <summary>
  /// Builds a wireframe cylinder of radius 0.5 along +z: 25 rings (num_steps/2) of 50 segments
  /// each, every segment stored as its own vertex pair for MeshTopology.Lines, so 25 × 50 × 2 =
  /// 2500 vertices, plus one axis line from z = 0 to z = 1. Rings sit at z = j/25, so the last ring
  /// is at 0.96.
  /// </summary>
  private GameObject CreateCylinderGameObject() { 
    GameObject cylinder_go = new GameObject("Cylinder");
    MeshRenderer       cylinder_mesh_renderer = cylinder_go.AddComponent<MeshRenderer>();
    MeshFilter         cylinder_mesh_filter   = cylinder_go.AddComponent<MeshFilter>();
    List<Vector3>      vertices               = new List<Vector3>();
    List<int>          indices                = new List<int>();
    int                vertex_count           = 0;
    int                num_steps              = 50;
    float              radius                 = 0.5f;

    for (int j = 0; j < num_steps/2; j++) {
      for (int i = 0; i < num_steps; i++) {
        // On the last step i + 1 is 50, giving an angle of 2π that closes the ring onto its first
        // point.
        float x1 = radius * Mathf.Sin(2.0f * Mathf.PI * i / num_steps);
        float y1 = radius * Mathf.Cos(2.0f * Mathf.PI * i / num_steps);
        float z1 = (float)j / (num_steps/2);

        vertices.Add(new Vector3(x1, y1, z1));
        indices.Add(vertex_count++);

        float x2 = radius * Mathf.Sin(2.0f * Mathf.PI * (i + 1) / num_steps);
        float y2 = radius * Mathf.Cos(2.0f * Mathf.PI * (i + 1) / num_steps);
        float z2 = (float)j / (num_steps/2);

        vertices.Add(new Vector3(x2, y2, z2));
        indices.Add(vertex_count++);
      }
    }
    vertices.Add(new Vector3(0.0f,0.0f, 0.0f));
    indices.Add(vertex_count++);
    vertices.Add(new Vector3(0.0f,0.0f, 1.0f));
    indices.Add(vertex_count++);
    
    // Reading MeshFilter.mesh on a fresh filter creates a mesh to write into; 2502 vertices stay
    // within 16-bit index limits.
    cylinder_mesh_filter.mesh.vertices = vertices.ToArray();
    cylinder_mesh_filter.mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
    
    cylinder_mesh_renderer.material = new Material(Shader.Find("Diva/Line"));
    return cylinder_go;
  }

  /// <summary>
  /// Builds a wireframe sphere of radius 0.5 from 25 latitude rings at polar angle π·j/25 (j =
  /// 0..24), each of 50 segments stored as separate vertex pairs, 2500 vertices in all. At j = 0
  /// the sine term is 0, so that ring's segments all lie on the point (0, 0, 0.5); the last ring,
  /// at 24π/25, has z ≈ −0.496.
  /// </summary>
  private GameObject CreateSphereGameObject() { 
    GameObject sphere_go          = new GameObject("Sphere");
    MeshRenderer       sphere_mesh_renderer = sphere_go.AddComponent<MeshRenderer>();
    MeshFilter         sphere_mesh_filter   = sphere_go.AddComponent<MeshFilter>();
    List<Vector3>      vertices             = new List<Vector3>();
    List<int>          indices              = new List<int>();
    int                vertex_count         = 0;
    int                num_steps            = 50;
    float              radius               = 0.5f;

    for (int j = 0; j < num_steps/2; j++) {
      for (int i = 0; i < num_steps; i++) {
        float x1 = radius * Mathf.Sin(Mathf.PI * j / (num_steps/2)) * Mathf.Cos(2.0f * Mathf.PI * i / num_steps);
        float y1 = radius * Mathf.Sin(Mathf.PI * j / (num_steps/2)) * Mathf.Sin(2.0f * Mathf.PI * i / num_steps);
        float z1 = radius * Mathf.Cos(Mathf.PI * j / (num_steps/2));

        vertices.Add(new Vector3(x1, y1, z1));
        indices.Add(vertex_count++);

        float x2 = radius * Mathf.Sin(Mathf.PI * j / (num_steps/2)) * Mathf.Cos(2.0f * Mathf.PI * (i + 1) / num_steps);
        float y2 = radius * Mathf.Sin(Mathf.PI * j / (num_steps/2)) * Mathf.Sin(2.0f * Mathf.PI * (i + 1) / num_steps);
        float z2 = radius * Mathf.Cos(Mathf.PI * j / (num_steps/2));

        vertices.Add(new Vector3(x2, y2, z2));
        indices.Add(vertex_count++);
      }
    }
    
    sphere_mesh_filter.mesh.vertices = vertices.ToArray();
    sphere_mesh_filter.mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
    
    sphere_mesh_renderer.material = new Material(Shader.Find("Diva/Line"));
    return sphere_go;
  }

  /// <summary>
  /// Returns the current avatar to this object, then, for any of the three shapes, hides it, makes
  /// the matching mesh the avatar, shows that mesh and attaches it to the master controller with
  /// the controller's rotation, zero offset and a shape-specific scale. Because it shows the
  /// avatar, Reset calls it only while the avatar is already visible.
  /// </summary>
  public void SetProjectionShape(ProjectionShape shape) {
    _projection_shape = shape;

    // SetParent keeps the world pose by default; this hands the outgoing avatar back before the
    // new one is attached.
    _projection_avatar.transform.SetParent(this.transform);

    GameObject master_controller = Globals.GetMasterController();

    if (_projection_shape == ProjectionShape.PLANAR) {
      _projection_avatar.SetActive(false);
      _projection_avatar = _plane;
      _projection_avatar.SetActive(true);
      _projection_avatar.transform.SetParent(master_controller.transform);
      _projection_avatar.transform.rotation = master_controller.transform.rotation;
      _projection_avatar.transform.localPosition = Vector3.zero;
      _projection_avatar.transform.localScale = 0.2f * Vector3.one;
    }

    if (_projection_shape == ProjectionShape.SPHERICAL) {
      _projection_avatar.SetActive(false);
      _projection_avatar = _sphere;
      _projection_avatar.SetActive(true);
      _projection_avatar.transform.SetParent(master_controller.transform);
      _projection_avatar.transform.rotation = master_controller.transform.rotation;
      _projection_avatar.transform.localPosition = Vector3.zero;
      _projection_avatar.transform.localScale = 0.1f * Vector3.one;
    }

    if (_projection_shape == ProjectionShape.CYLINDRICAL) {
      _projection_avatar.SetActive(false);
      _projection_avatar = _cylinder;
      _projection_avatar.SetActive(true);
      _projection_avatar.transform.SetParent(master_controller.transform);
      _projection_avatar.transform.rotation = master_controller.transform.rotation;
      _projection_avatar.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
      _projection_avatar.transform.localScale = new Vector3(0.05f, 0.05f, 0.1f);
    }
  }

  /// <summary>
  /// Cycles MAX → SUMMATION → AVERAGE → MIN → MAX; any other value is left as is.
  /// </summary>
  public void ToggleProjectionType() {
    if      (_projection_type == ProjectionType.MAX) _projection_type = ProjectionType.SUMMATION;
    else if (_projection_type == ProjectionType.SUMMATION) _projection_type = ProjectionType.AVERAGE;
    else if (_projection_type == ProjectionType.AVERAGE) _projection_type = ProjectionType.MIN;
    else if (_projection_type == ProjectionType.MIN) _projection_type = ProjectionType.MAX;
  }

  /// <summary>
  /// Accepts only exactly four floats per texel (262144 for 256 × 256) and silently ignores any
  /// other length; the floats reach SetPixels through ColorArray, and Apply uploads the new pixels
  /// to the GPU.
  /// </summary>
  public void SetProjectionData(float[] projection) {
    int num_pixels = _projection_texture.width * _projection_texture.height * 4;
    if (projection.Length != num_pixels) { return; }

    ColorArray color_array = new ColorArray() { float_colors = projection };
    _projection_texture.SetPixels(color_array.colors);
    _projection_texture.Apply();
  }

  /// <summary>
  /// Attaches the avatar to the master controller, aligned with its rotation at zero offset, then
  /// shows the overlay as a screen-space canvas 0.5 units in front of Globals._camera.
  /// </summary>
  public void Enable(Diva.Volume.Volume volume, uint controller_id) {
    _projection_avatar.transform.SetParent(Globals.GetMasterController().transform);
    _projection_avatar.transform.rotation = Globals.GetMasterController().transform.rotation;
    _projection_avatar.transform.localPosition = Vector3.zero;
    _projection_avatar.SetActive(true);

    _projection_overlay_widget_go.GetComponent<Canvas>().worldCamera = Globals._camera;
    _projection_overlay_widget_go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceCamera;
    _projection_overlay_widget_go.GetComponent<Canvas>().planeDistance = 0.5f;
    _projection_overlay_widget_go.SetActive(true);
  }

  /// <summary>
  /// Undoes Enable: hides the overlay and returns the avatar, hidden, to this object so it stops
  /// following the controller.
  /// </summary>
  public override void Disable() {
    base.Disable();

    _projection_overlay_widget_go.SetActive(false);
    _projection_avatar.transform.SetParent(this.transform);
    _projection_avatar.SetActive(false);
  }
}

// #########################################################################################
public class ProjectionsWidgetInstance : MonoBehaviour {
  /// <summary>
  /// Button slots for the three shapes and four projection types, assigned on the widget object.
  /// </summary>
  public Button     _planar;
  public Button     _spherical;
  public Button     _cylindrical;
  public Button     _minimum;
  public Button     _maximum;
  public Button     _average;
  public Button     _summation;
}

// #########################################################################################
public class ProjectionsSphereWidgetInstance : MonoBehaviour {
  /// <summary>
  /// Button slots for the sphere widget, assigned on the widget object.
  /// </summary>
  public Button    _radius;
  public Button    _minus;
  public Button    _plus;
  public Button    _back;
}
}
