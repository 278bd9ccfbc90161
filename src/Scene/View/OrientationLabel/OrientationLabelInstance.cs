/*
 * Places a text label on the face of a volume's surrounding box that the box interaction reports
 * as viewed, shows a face name chosen from the volume orientation and patient position, and fades
 * the label out once the face stops changing. Setup and Enable make the root object take the
 * surrounding box's world scale, rotation and position, so the root's local unit cube lines up
 * with the box. ChangeOrientationLabelPosition moves the label to one face of that cube, turns it
 * by the box parent's rotation, cancels the box's non-uniform scale and fills the text from
 * GetOrientationLabel. Update polls the face every frame and, on a change, repositions the label
 * and restarts a fade kept in _timer and _text_color.
 */
using UnityEngine;
using UnityEngine.UI;
using Diva.Volume;
using Diva.Compute;
using Diva.Scene.Interaction;
using Diva.Util;
using Diva.Utilities;

namespace Diva.Scene.View.OrientationLabel {

public class OrientationLabelInstance : VRFunction {
  private GameObject _orientation_label;
  private OrientationLabelScript _orientation_script;
  
  [Header("Orientation Specific")]
  public GameObject _oritentation_label_prefab;
  
  private Vector3 _orientation_label_scale = 0.01f * Vector3.one;
  /// <summary>
  /// Face the label currently sits on; Update compares each newly reported face against it, and
  /// starting at Front makes Setup place the first label on the front face.
  /// </summary>
  private BoxFace _box_face = BoxFace.Front;

  /// <summary>
  /// Fade length in seconds: after each face change the alpha falls linearly from 1 to 0 over this
  /// time.
  /// </summary>
  private float _delay_time = 2.0f;
  /// <summary>
  /// Seconds since the last face change; once it reaches _delay_time, Update stops touching the
  /// colour.
  /// </summary>
  private float _timer = 0.0f;
  /// <summary>
  /// Colour written to the label's material; only its alpha changes during a fade.
  /// </summary>
  private Color _text_color = Color.white;

  /// <summary>
  /// World values are copied before SetParent, which keeps world values by default, so the root
  /// ends up with the box's world pose and size while hanging under the box's parent; the ±0.5
  /// offsets in ChangeOrientationLabelPosition are in this root space.
  /// </summary>
  public override void Setup() {
    _root_gameobject.transform.localScale = _render_volume_info._surrounding_box.transform.lossyScale;  
    _root_gameobject.transform.rotation = _render_volume_info._surrounding_box.transform.rotation;  
    _root_gameobject.transform.position = _render_volume_info._surrounding_box.transform.position;  
    _root_gameobject.transform.SetParent(_render_volume_info._surrounding_box.parent);

    // The prefab's OrientationLabelScript supplies the Text that ChangeOrientationLabelPosition
    // and Update write to.
    _orientation_label = Instantiate(_oritentation_label_prefab);
    _orientation_label.name = "Orientation Label";
    _orientation_label.transform.SetParent(_root_gameobject.transform);
    _orientation_label.transform.localScale = _orientation_label_scale;
    _orientation_script = _orientation_label.GetComponent<OrientationLabelScript>();
    _orientation_script.transform.localPosition = new Vector3(0.0f, 0.0f, -0.5f);
    // Gives the label its pose, scale and text for the starting face; the local scale and position
    // set just above are replaced here.
    ChangeOrientationLabelPosition(_box_face);

    // With no volume orientation the whole root is hidden.
    _root_gameobject.SetActive(_render_volume_info._volume_orientation != ImageOrientation.None);
  }

  /// <summary>
  /// Re-applies the box's current world transform in the same order as Setup, so changes to the box
  /// since Setup are picked up; the label's own local pose is recomputed only on the next face
  /// change.
  /// </summary>
  public override void Enable() {
    _root_gameobject.transform.localScale = _render_volume_info._surrounding_box.transform.lossyScale;  
    _root_gameobject.transform.rotation = _render_volume_info._surrounding_box.transform.rotation;  
    _root_gameobject.transform.position = _render_volume_info._surrounding_box.transform.position;  
    _root_gameobject.transform.SetParent(_render_volume_info._surrounding_box.parent);
  }

  public override void Disable() {
  }

  public override void Reset() {
  }

  /// <summary>
  /// The label's local pose is built in three parts: position is the centre of the chosen face
  /// (±0.5 on one axis), rotation comes from four 90-degree bands of the box parent's Euler angle
  /// (x for Top, Bottom, Right and Left, z for Front and Back), and scale divides each label axis
  /// by the box's lossy scale on the root axis it lands on, so the root's non-uniform scale
  /// cancels. A box_face that matches no branch leaves position (1,1,1), identity rotation and unit
  /// scale.
  /// </summary>
  private void ChangeOrientationLabelPosition(BoxFace box_face) {
    Vector3 position = Vector3.one;
    Quaternion rotation = Quaternion.identity;
    Vector3 scale = Vector3.one;

    // Unity reports Euler angles in [0, 360), so the four bands below cover every value; the first
    // band wraps through 0 (315 to 360 and 0 to 45).
    Vector3 euler_angle = _render_volume_info._surrounding_box.parent.rotation.eulerAngles;
    // Example: lossy scale (2, 1, 4), Front face, z angle near 0 gives (0.5, 1, 1), times 0.002 is
    // (0.001, 0.002, 0.002); multiplied back by the root's 2 and 1 in x and y, the text is 0.002
    // by 0.002 in the world, undistorted.
    Vector3 lossy_scale = _render_volume_info._surrounding_box.lossyScale;

    if (box_face == BoxFace.Top) {
      position = new Vector3(0.0f, 0.5f, 0.0f);
      if ((euler_angle.x >= 315.0f && euler_angle.x <= 360.0f) ||
          (euler_angle.x >= 0.0f && euler_angle.x < 45.0f)) {
        // In the level band the x angle alone does not fix the roll, so the sign of the box
        // parent's right axis against world up picks one of two rotations that differ by 180
        // degrees about the label's z.
        if (Vector3.Dot(_render_volume_info._surrounding_box.parent.right, Vector3.up) > 0.0f) {
          // positive x
          rotation = Quaternion.Euler(90.0f, 0.0f, 270.0f);
          // A 270 or 90 degree roll turns the label's x onto the root's z and its y onto the
          // root's x, hence 1/z first and 1/x second.
          scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.x, 1.0f);
        } else {
          // negative x
          rotation = Quaternion.Euler(90.0f, 0.0f, 90.0f);
          scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.x, 1.0f);
        }
      } else if (euler_angle.x >= 45.0f && euler_angle.x < 135.0f) {
        // positive y
        rotation = Quaternion.Euler(90.0f, 0.0f, 180.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.z, 1.0f);
      } else if (euler_angle.x >= 135.0f && euler_angle.x < 225.0f) {
        // negative z
        rotation = Quaternion.Euler(90.0f, 0.0f, 0.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.z, 1.0f);
      } else if (euler_angle.x >= 225.0f && euler_angle.x < 315.0f) {
        // negative y
        rotation = Quaternion.Euler(90.0f, 0.0f, 0.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.z, 1.0f);
      }
    } else if (box_face == BoxFace.Bottom) {
      position = new Vector3(0.0f, -0.5f, 0.0f);
      if ((euler_angle.x >= 315.0f && euler_angle.x <= 360.0f) ||
          (euler_angle.x >= 0.0f && euler_angle.x < 45.0f)) {
        if (Vector3.Dot(_render_volume_info._surrounding_box.parent.right, Vector3.up) > 0.0f) {
          // positive x
          rotation = Quaternion.Euler(270.0f, 0.0f, 270.0f);
          scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.x, 1.0f);
        } else {
          // negative x
          rotation = Quaternion.Euler(270.0f, 0.0f, 90.0f);
          scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.x, 1.0f);
        }
      } else if (euler_angle.x >= 45.0f && euler_angle.x < 135.0f) {
        // positive y
        rotation = Quaternion.Euler(270.0f, 0.0f, 0.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.z, 1.0f);
      } else if (euler_angle.x >= 135.0f && euler_angle.x < 225.0f) {
        // negative z
        rotation = Quaternion.Euler(270.0f, 0.0f, 0.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.z, 1.0f);
      } else if (euler_angle.x >= 225.0f && euler_angle.x < 315.0f) {
        // negative y
        rotation = Quaternion.Euler(270.0f, 0.0f, 180.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.z, 1.0f);
      }
    } else if (box_face == BoxFace.Front) {
      position = new Vector3(0.0f, 0.0f, -0.5f);
      if ((euler_angle.z >= 315.0f && euler_angle.z <= 360.0f) ||
          (euler_angle.z >= 0.0f && euler_angle.z < 45.0f)) {
        // positive z
        rotation = Quaternion.Euler(0.0f, 0.0f, 0.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.y, 1.0f);
      } else if (euler_angle.z >= 45.0f && euler_angle.z < 135.0f) {
        // negative x
        rotation = Quaternion.Euler(0.0f, 0.0f, 270.0f);
        // Rolled by 270 degrees, the label's x runs along the root's y, so the y scale comes
        // first.
        scale = new Vector3(1.0f/lossy_scale.y, 1.0f/lossy_scale.x, 1.0f);
      } else if (euler_angle.z >= 135.0f && euler_angle.z < 225.0f) {
        // negative z
        rotation = Quaternion.Euler(0.0f, 0.0f, 180.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.y, 1.0f);
      } else if (euler_angle.z >= 225.0f && euler_angle.z < 315.0f) {
        // positive x
        rotation = Quaternion.Euler(0.0f, 0.0f, 90.0f);
        scale = new Vector3(1.0f/lossy_scale.y, 1.0f/lossy_scale.x, 1.0f);
      }
    } else if (box_face == BoxFace.Back) {
      position = new Vector3(0.0f, 0.0f, 0.5f);
      if ((euler_angle.z >= 315.0f && euler_angle.z <= 360.0f) ||
          (euler_angle.z >= 0.0f && euler_angle.z < 45.0f)) {
        // positive z
        rotation = Quaternion.Euler(0.0f, 180.0f, 0.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.y, 1.0f);
      } else if (euler_angle.z >= 45.0f && euler_angle.z < 135.0f) {
        // negative x
        rotation = Quaternion.Euler(0.0f, 180.0f, 90.0f);
        scale = new Vector3(1.0f/lossy_scale.y, 1.0f/lossy_scale.x, 1.0f);
      } else if (euler_angle.z >= 135.0f && euler_angle.z < 225.0f) {
        // negative z
        rotation = Quaternion.Euler(0.0f, 180.0f, 180.0f);
        scale = new Vector3(1.0f/lossy_scale.x, 1.0f/lossy_scale.y, 1.0f);
      } else if (euler_angle.z >= 225.0f && euler_angle.z < 315.0f) {
        // positive x
        rotation = Quaternion.Euler(0.0f, 180.0f, 270.0f);
        scale = new Vector3(1.0f/lossy_scale.y, 1.0f/lossy_scale.x, 1.0f);
      }
    } else if (box_face == BoxFace.Right) {
      position = new Vector3(0.5f, 0.0f, 0.0f);
      if ((euler_angle.x >= 315.0f && euler_angle.x <= 360.0f) ||
          (euler_angle.x >= 0.0f && euler_angle.x < 45.0f)) {
        if (Vector3.Dot(_render_volume_info._surrounding_box.parent.up, Vector3.up) > 0.0f) {
          // positive y
          rotation = Quaternion.Euler(0.0f, 270.0f, 0.0f);
          scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.y, 1.0f);
        } else {
          // negative y
          rotation = Quaternion.Euler(0.0f, 270.0f, 180.0f);
          scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.y, 1.0f);
        }
      } else if (euler_angle.x >= 45.0f && euler_angle.x < 135.0f) {
        // positive y
        rotation = Quaternion.Euler(0.0f, 270.0f, 90.0f);
        scale = new Vector3(1.0f/lossy_scale.y, 1.0f/lossy_scale.z, 1.0f);
      } else if (euler_angle.x >= 135.0f && euler_angle.x < 225.0f) {
        // negative z
        rotation = Quaternion.Euler(0.0f, 270.0f, 180.0f);
        scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.y, 1.0f);
      } else if (euler_angle.x >= 225.0f && euler_angle.x < 315.0f) {
        // negative y
        rotation = Quaternion.Euler(0.0f, 270.0f, 270.0f);
        scale = new Vector3(1.0f/lossy_scale.y, 1.0f/lossy_scale.z, 1.0f);
      }
    } else if (box_face == BoxFace.Left) {
      position = new Vector3(-0.5f, 0.0f, 0.0f);
      if ((euler_angle.x >= 315.0f && euler_angle.x <= 360.0f) ||
          (euler_angle.x >= 0.0f && euler_angle.x < 45.0f)) {
        if (Vector3.Dot(_render_volume_info._surrounding_box.parent.up, Vector3.up) > 0.0f) {
          // positive y
          rotation = Quaternion.Euler(0.0f, 90.0f, 0.0f);
          scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.y, 1.0f);
        } else {
          // negative y
          rotation = Quaternion.Euler(0.0f, 90.0f, 180.0f);
          scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.y, 1.0f);
        }
      } else if (euler_angle.x >= 45.0f && euler_angle.x < 135.0f) {
        // positive y
        rotation = Quaternion.Euler(0.0f, 90.0f, 270.0f);
        scale = new Vector3(1.0f/lossy_scale.y, 1.0f/lossy_scale.z, 1.0f);
      } else if (euler_angle.x >= 135.0f && euler_angle.x < 225.0f) {
        // negative z
        rotation = Quaternion.Euler(0.0f, 90.0f, 0.0f);
        scale = new Vector3(1.0f/lossy_scale.z, 1.0f/lossy_scale.y, 1.0f);
      } else if (euler_angle.x >= 225.0f && euler_angle.x < 315.0f) {
        // negative y
        rotation = Quaternion.Euler(0.0f, 90.0f, 90.0f);
        scale = new Vector3(1.0f/lossy_scale.y, 1.0f/lossy_scale.z, 1.0f);
      }
    }
    // All branches end here, so every face change rewrites position, rotation, scale and text
    // together.
    _orientation_script.transform.localPosition = position;
    _orientation_script.transform.localRotation = rotation;
    // The common factor 0.002 sets the label's final size once the box scale has been cancelled.
    _orientation_script.transform.localScale = scale * 0.002f;
    _orientation_script._text.text = GetOrientationLabel(box_face, _render_volume_info._volume_orientation, _render_volume_info._patient_position);
  }

  /// <summary>
  /// Returns a BoxFace name as a string for the face being labelled, choosing the table by the
  /// render info's volume orientation and the patient position. Both X orientations share one table
  /// and both Z orientations another; the Y table swaps Front with Back, Right with Left and Top
  /// with Bottom, so PositiveY with Front gives "Back". Orientation None shows the face's own name.
  /// </summary>
  private string GetOrientationLabel(BoxFace box_face, ImageOrientation image_orientation, PatientPosition patient_position) {
    if (_render_volume_info._volume_orientation == ImageOrientation.PositiveX) {
        // Compares the enum by its underlying value: only positions above 0 and up to
        // HandFirstLeft get a label, the rest fall through to the empty string.
        if (patient_position > 0 && patient_position <= PatientPosition.HandFirstLeft) {
        if (box_face == BoxFace.Front) return BoxFace.Right.ToString();
        if (box_face == BoxFace.Back) return BoxFace.Left.ToString();
        if (box_face == BoxFace.Right) return BoxFace.Back.ToString();
        if (box_face == BoxFace.Left) return BoxFace.Front.ToString();
        if (box_face == BoxFace.Top) return BoxFace.Bottom.ToString();
        if (box_face == BoxFace.Bottom) return BoxFace.Top.ToString();
      }
    } else if (_render_volume_info._volume_orientation == ImageOrientation.NegativeX) {
      if (patient_position > 0 && patient_position <= PatientPosition.HandFirstLeft) {
        if (box_face == BoxFace.Front) return BoxFace.Right.ToString();
        if (box_face == BoxFace.Back) return BoxFace.Left.ToString();
        if (box_face == BoxFace.Right) return BoxFace.Back.ToString();
        if (box_face == BoxFace.Left) return BoxFace.Front.ToString();
        if (box_face == BoxFace.Top) return BoxFace.Bottom.ToString();
        if (box_face == BoxFace.Bottom) return BoxFace.Top.ToString();
      }
    } else if (_render_volume_info._volume_orientation == ImageOrientation.PositiveY) {
      if (patient_position > 0 && patient_position <= PatientPosition.HandFirstLeft) {
        if (box_face == BoxFace.Front) return BoxFace.Back.ToString();
        if (box_face == BoxFace.Back) return BoxFace.Front.ToString();
        if (box_face == BoxFace.Right) return BoxFace.Left.ToString();
        if (box_face == BoxFace.Left) return BoxFace.Right.ToString();
        if (box_face == BoxFace.Top) return BoxFace.Bottom.ToString();
        if (box_face == BoxFace.Bottom) return BoxFace.Top.ToString();
      }
    } else if (_render_volume_info._volume_orientation == ImageOrientation.NegativeY) {
      if (patient_position > 0 && patient_position <= PatientPosition.HandFirstLeft) {
        if (box_face == BoxFace.Front) return BoxFace.Back.ToString();
        if (box_face == BoxFace.Back) return BoxFace.Front.ToString();
        if (box_face == BoxFace.Right) return BoxFace.Left.ToString();
        if (box_face == BoxFace.Left) return BoxFace.Right.ToString();
        if (box_face == BoxFace.Top) return BoxFace.Bottom.ToString();
        if (box_face == BoxFace.Bottom) return BoxFace.Top.ToString();
      }
    } else if (_render_volume_info._volume_orientation == ImageOrientation.PositiveZ) {
      // Z orientations list their positions explicitly; FeetFirstProne keeps Right and Left and
      // sends Top to Front, while the other three swap Right with Left and send Top to Back.
      switch (patient_position) {
        case PatientPosition.FeetFirstProne:
          if (box_face == BoxFace.Front) return BoxFace.Top.ToString();
          if (box_face == BoxFace.Back) return BoxFace.Bottom.ToString();
          if (box_face == BoxFace.Right) return BoxFace.Right.ToString();
          if (box_face == BoxFace.Left) return BoxFace.Left.ToString();
          if (box_face == BoxFace.Top) return BoxFace.Front.ToString();
          if (box_face == BoxFace.Bottom) return BoxFace.Back.ToString();
          break;
        case PatientPosition.HeadFirstProne:
        case PatientPosition.HeadFirstSupine:
        case PatientPosition.FeetFirstSupine:
          if (box_face == BoxFace.Front) return BoxFace.Top.ToString();
          if (box_face == BoxFace.Back) return BoxFace.Bottom.ToString();
          if (box_face == BoxFace.Right) return BoxFace.Left.ToString();
          if (box_face == BoxFace.Left) return BoxFace.Right.ToString();
          if (box_face == BoxFace.Top) return BoxFace.Back.ToString();
          if (box_face == BoxFace.Bottom) return BoxFace.Front.ToString();
          break;
      }
    } else if (_render_volume_info._volume_orientation == ImageOrientation.NegativeZ) {
      switch (patient_position) {
        case PatientPosition.FeetFirstProne:
          if (box_face == BoxFace.Front) return BoxFace.Top.ToString();
          if (box_face == BoxFace.Back) return BoxFace.Bottom.ToString();
          if (box_face == BoxFace.Right) return BoxFace.Right.ToString();
          if (box_face == BoxFace.Left) return BoxFace.Left.ToString();
          if (box_face == BoxFace.Top) return BoxFace.Front.ToString();
          if (box_face == BoxFace.Bottom) return BoxFace.Back.ToString();
          break;
        case PatientPosition.HeadFirstProne:
        case PatientPosition.HeadFirstSupine:
        case PatientPosition.FeetFirstSupine:
          if (box_face == BoxFace.Front) return BoxFace.Top.ToString();
          if (box_face == BoxFace.Back) return BoxFace.Bottom.ToString();
          if (box_face == BoxFace.Right) return BoxFace.Left.ToString();
          if (box_face == BoxFace.Left) return BoxFace.Right.ToString();
          if (box_face == BoxFace.Top) return BoxFace.Back.ToString();
          if (box_face == BoxFace.Bottom) return BoxFace.Front.ToString();
          break;
      }
    } else if (_render_volume_info._volume_orientation == ImageOrientation.None) {
      return box_face.ToString();
    }

    // Reached when no table covers the orientation, patient position or face.
    return "";
  }

  /// <summary>
  /// A new face moves and relabels the label and restarts the fade at full opacity; otherwise alpha
  /// is 1 − _timer/_delay_time until the delay passes, e.g. 0.5 s after a change alpha is 0.75.
  /// After that the colour is left alone, so the label stays faded until the face changes again.
  /// </summary>
  private void Update() {
    BoxFace box_face = _render_volume_info._box_interaction.GetViewingFace();

    if (_box_face != box_face) {
      _box_face = box_face;
      ChangeOrientationLabelPosition(_box_face);
      _timer = 0.0f;
      _text_color = Color.white;
      // OrientationLabelScript gives each label its own material, so setting the colour here
      // affects only this label.
      _orientation_script._text.material.SetColor(Constants.SHADER_ID_COLOR, _text_color);
    } else if (_timer < _delay_time) {
      _timer += Time.deltaTime;
      _text_color.a = 1.0f - _timer/_delay_time;
      _orientation_script._text.material.SetColor(Constants.SHADER_ID_COLOR, _text_color);
    }
  }
}
}
