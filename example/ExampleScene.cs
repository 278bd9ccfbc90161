// The host's part: builds the scene that Unity would load from its scene and prefab files, and
// delivers what SteamVR and the physics engine would (controller input, trigger messages).
using UnityEngine;
using UnityEngine.UI;
using Valve.VR;

using Diva;
using Diva.Interface;
using Diva.Scene;
using Diva.Scene.Interaction;
using Diva.Scene.Interact.Selector;
using Diva.Scene.Measure.Counter;
using Diva.Scene.Measure.OrientedLandmarks;
using Diva.Scene.View.OrientationLabel;
using Diva.Widgets;

namespace Diva.Example
{
    public class ExampleScene
    {
        public Camera _camera;
        public GameObject _master_controller;
        public ControllerScript _controller_script;
        public Startup _startup;

        /// <summary>
        /// Camera, master controller and the start object with its fields, as the scene file
        /// would hold them; the prefabs that the tools load are registered first.
        /// </summary>
        public static ExampleScene Build(string volume_path)
        {
            RegisterPrefabs();
            ExampleScene scene = new ExampleScene();

            GameObject camera_go = new GameObject("Camera");
            scene._camera = camera_go.AddComponent<Camera>();
            camera_go.transform.position = new Vector3(0.0f, 0.0f, -2.0f);

            scene._master_controller = new GameObject("Controller (right)");
            scene._master_controller.AddComponent<SphereCollider>();
            scene._controller_script = scene._master_controller.AddComponent<ControllerScript>();
            scene._controller_script._input_source = SteamVR_Input_Sources.RightHand;
            scene._controller_script._trackpad_click = new SteamVR_Action_Boolean();
            scene._controller_script._trackpad_axis = new SteamVR_Action_Vector2();
            ControllerWidgetManager widget_manager = scene._master_controller.AddComponent<ControllerWidgetManager>();

            // Inactive until its fields are set, as Unity sets serialized fields before Awake
            GameObject startup_go = new GameObject("Diva");
            startup_go.SetActive(false);
            scene._startup = startup_go.AddComponent<Startup>();
            scene._startup._camera = scene._camera;
            scene._startup._master_controller = scene._master_controller;
            scene._startup._controller_widget_manager = widget_manager;
            scene._startup._volume_path = volume_path;
            startup_go.SetActive(true);
            return scene;
        }

        /// <summary>
        /// Runs frames until the volume is loaded or its loading failed, at most max_frames.
        /// </summary>
        public bool RunUntilLoaded(int max_frames = 2000)
        {
            for (int i = 0; i < max_frames; i++)
            {
                Engine.Frame(0.02f);
                if (_startup._volume != null && _startup._volume._volume_data.IsLoaded()) return true;
                if (_startup._volume != null && _startup._load_status != Diva.Volume.VolumeStatus.SUCCESS && Time.frameCount > 1) return false;
                System.Threading.Thread.Sleep(5);
            }
            return false;
        }

        /// <summary>
        /// A trackpad click at the given direction, as SteamVR reports it, then one frame.
        /// </summary>
        public void Click(Vector2 axis)
        {
            SteamVR_Input_Sources source = _controller_script._input_source;
            _controller_script._trackpad_axis.SetAxis(source, axis);
            _controller_script._trackpad_click.SetState(source, true);
            Engine.Frame(0.02f);
            _controller_script._trackpad_click.SetState(source, false);
            Engine.Frame(0.02f);
        }

        /// <summary>
        /// The controller's collider starts or stops touching other, as physics would report it.
        /// </summary>
        public void Touch(GameObject other, bool enter)
        {
            _master_controller.SendMessage(enter ? "OnTriggerEnter" : "OnTriggerExit", other.GetComponent<Collider>());
        }

        /// <summary>
        /// The loaded volume's box, the object with the BoxCollider and BoxInteraction.
        /// </summary>
        public GameObject GetBox()
        {
            return _startup._context_scene._render_volumes[_startup._render_resource_handle._system_id]._render_volume_info._box_interaction.gameObject;
        }

        /// <summary>
        /// Puts the controller at a voxel position of the volume, touches the box (so the
        /// controller knows the volume) and runs a frame (so BoxInteraction sees it inside).
        /// </summary>
        public void MoveController(Vector3 voxel_position)
        {
            RenderVolumeInfo info = _startup._context_scene._render_volumes[_startup._render_resource_handle._system_id]._render_volume_info;
            Vector3 local_position = Diva.Utilities.Math.VolumeToLocalPosition(voxel_position, info._width, info._height, info._depth);
            _master_controller.transform.position = info._surrounding_box.TransformPoint(local_position);
            Touch(GetBox(), true);
            Engine.Frame(0.02f);
        }

        /// <summary>
        /// Removes what Build and the start made from the engine's object list.
        /// </summary>
        public void Destroy()
        {
            if (_startup._render_resource_handle != null)
            {
                Object.Destroy(GetBox());
            }
            Object.Destroy(_startup.gameObject);
            Object.Destroy(_master_controller);
            Object.Destroy(_camera.gameObject);
        }

        private static void RegisterPrefabs()
        {
            // Oriented landmark: the sphere with its script, a text (child 0) and the direction
            // indicator (child 1)
            GameObject sphere = Engine.CreatePrefab("Oriented Landmarks Sphere");
            GameObject text = new GameObject("Text");
            text.transform.SetParent(sphere.transform);
            GameObject direction = new GameObject("Direction");
            direction.transform.SetParent(sphere.transform);
            text.AddComponent<MeshRenderer>();
            text.AddComponent<Text>();
            MeshRenderer capsule_renderer = direction.AddComponent<MeshRenderer>();
            MeshRenderer sphere_renderer = sphere.AddComponent<MeshRenderer>();
            SphereCollider sphere_collider = sphere.AddComponent<SphereCollider>();
            OrientedLandmarksScript landmarks_script = sphere.AddComponent<OrientedLandmarksScript>();
            landmarks_script._sphere_mesh_renderer = sphere_renderer;
            landmarks_script._capsule_mesh_renderer = capsule_renderer;
            landmarks_script._collider = sphere_collider;
            landmarks_script._text = text.transform;
            sphere.AddComponent<SphereCameraLook2>()._text = text.transform;
            Resources.Register("Diva/Scene/VR/Measure/OrientedLandmarks/Oriented Landmarks Sphere", sphere);

            // Count: the sphere with its script and its number (child 0)
            GameObject count = Engine.CreatePrefab("Count Sphere");
            GameObject count_text = new GameObject("Text");
            count_text.transform.SetParent(count.transform);
            count_text.AddComponent<Text>();
            CountScript count_script = count.AddComponent<CountScript>();
            count_script._mesh_renderer = count.AddComponent<MeshRenderer>();
            count_script._collider = count.AddComponent<SphereCollider>();
            Resources.Register("Diva/Scene/VR/Measure/Counter/Count Sphere", count);

            // Selector sphere: a unit sphere with its script
            GameObject selector_sphere = Engine.CreatePrefab("Selector Sphere");
            SelectorSphereScript selector_sphere_script = selector_sphere.AddComponent<SelectorSphereScript>();
            selector_sphere_script._mesh_renderer = selector_sphere.AddComponent<MeshRenderer>();
            selector_sphere_script._collider = selector_sphere.AddComponent<SphereCollider>();
            Resources.Register("Diva/Scene/VR/Interact/Selector/Selector Sphere", selector_sphere);

            GameObject label = Engine.CreatePrefab("Orientation Label");
            OrientationLabelScript label_script = label.AddComponent<OrientationLabelScript>();
            label_script._text = label.AddComponent<Text>();
            label_script._font = new Font();
            Resources.Register("Diva/Scene/VR/View/OrientationLabel/Orientation Label", label);

            GameObject overlay = Engine.CreatePrefab("Projection Overlay");
            overlay.AddComponent<ProjectionOverlayInstance>()._projection = overlay.AddComponent<MeshRenderer>();
            overlay.AddComponent<Canvas>();
            Resources.Register("Diva/Scene/VR/View/Projections/Projection Overlay", overlay);
        }
    }
}
