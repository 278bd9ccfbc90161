/*
 * Keeps a set of oriented landmarks inside a rendered volume, each a voxel position, a rotation
 * relative to the surrounding box and an instantiated marker. Setup must run first: it loads the
 * marker prefab, creates the empty lists and the root objects that every other method uses.
 * Landmarks come from the controller pose or from arrays, and are deleted by GameObject or by
 * position. The lists _volume_positions, _local_rotations and _oriented_landmarks_scripts are kept
 * index-aligned, and markers are renumbered 1..n after each delete. Static quaternion log, exp,
 * conjugate and squad-style blending helpers sit alongside.
 */
using System.Collections.Generic;
using Diva.Utilities;
using Diva.Interface;
using Diva.Volume;
using UnityEngine;

namespace Diva.Scene.Measure.OrientedLandmarks
{
    /// <summary>
    /// Landmarks functionality implementation. The user can load/delete volume positions from the voxel volume.
    /// This process will also generate 3D spheres around the volume positions in world space.
    /// </summary>
    public class OrientedLandmarksInstance : VRFunction
    {
        // Oriented landmarks object (3D ball) scale
        private Vector3 _sphere_scale = (0.015f) * Vector3.one;

        [Header("Oriented Landmarks Specific")]
        public OrientedLandmarks _oriented_landmarks;
        public GameObject _sphere_prefab;

        private Quaternion GetQuaternionIntermediate(Quaternion q0, Quaternion q1, Quaternion q2)
        {
            // Computes the squad inner control point q1 * exp(-(log(q1⁻¹q0) + log(q1⁻¹q2)) / 4);
            // the conjugate equals the inverse only for unit quaternions. For q0 = q1 = q2 =
            // identity both logs are zero, the exponent is zero and the result is identity.
            Quaternion inv_q1 = GetConjugateQuaternion(q1);
            Quaternion L_q0 = GetLogQuaternion(inv_q1 * q0);
            Quaternion L_q2 = GetLogQuaternion(inv_q1 * q2);
            // Component-wise scaling by -0.25 of the summed logs; the w parts are zero because
            // GetLogQuaternion always zeroes w.
            Quaternion temp_q = new Quaternion(-0.25f * (L_q0.x + L_q2.x), -0.25f * (L_q0.y + L_q2.y), -0.25f * (L_q0.z + L_q2.z), -0.25f * (L_q0.w + L_q2.w));
            return q1 * GetExpQuaternion(temp_q);
        }

        public static Quaternion GetSlerpQuaternion(float t, Quaternion q0, Quaternion q1, Quaternion a0, Quaternion a1)
        {
            // k = 2t(1-t) is 0 at t = 0 and t = 1 and peaks at 0.5 for t = 0.5, so the result
            // equals q0 at the start and q1 at the end, with a0/a1 bending only the middle; e.g. t
            // = 0.25 gives k = 0.375.
            float k = 2.0f * t * (1.0f - t);
            Quaternion t0 = Quaternion.Slerp(q0, q1, t);
            Quaternion t2 = Quaternion.Slerp(a0, a1, t);
            return Quaternion.Slerp(t0, t2, k);
        }

        public static Quaternion GetExpQuaternion(Quaternion q)
        {
            Quaternion result_q = q;
            // The input w is ignored; xyz act as a rotation vector of length n and the result is
            // (sin n · xyz/n, cos n). For n = π/2, w = 0 and xyz are scaled by 1/(π/2) ≈ 0.637.
            float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
            float n_s = Mathf.Sin(n);
            result_q.w = Mathf.Cos(n);

            // Near-zero sin n leaves xyz unscaled, which for small n matches sin n / n ≈ 1 and
            // avoids dividing by zero.
            if (Mathf.Abs(n_s) > 0.0001)
            {
                float factor = n_s / n;

                result_q.x = factor * q.x;
                result_q.y = factor * q.y;
                result_q.z = factor * q.z;
            }

            return result_q;
        }

        public static Quaternion GetConjugateQuaternion(Quaternion q)
        {
            // Negating xyz reverses the rotation axis, which inverts a unit quaternion.
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        public static Quaternion GetLogQuaternion(Quaternion q)
        {
            // Maps a unit quaternion (sin θ · u, cos θ) to (θ · u, 0); e.g. 90° about z, (0, 0,
            // 0.7071, 0.7071), gives θ = π/4 and z = 0.7071 × 1.1107 ≈ 0.785.
            Quaternion result_q = q;
            result_q.w = 0.0f;

            // When |w| is 1 or more, Acos would be out of range, so xyz pass through unchanged
            // with w zeroed; identity therefore maps to the zero quaternion.
            if (Mathf.Abs(q.w) < 1.0f)
            {
                float theta = Mathf.Acos(q.w);
                float s = Mathf.Sin(theta);

                if (Mathf.Abs(s) > 0.0001)
                {
                    float factor = theta / s;
                    result_q.x = q.x * factor;
                    result_q.y = q.y * factor;
                    result_q.z = q.z * factor;
                }
            }

            return result_q;
        }

        public OrientedLandmarks GetOrientedLandmarks()
        {
            return _oriented_landmarks;
        }

        public Vector3[] GetOrientedLandmarksPositionsArray()
        {
            // ToArray returns a copy, so callers cannot change the stored list through it.
            return _oriented_landmarks._volume_positions.ToArray();
        }

        public Quaternion[] GetOrientedLandmarksRotationsArray()
        {
            return _oriented_landmarks._local_rotations.ToArray();
        }

        public override void Setup()
        {
            // Every later Instantiate uses this prefab, so the resource path must exist.
            _sphere_prefab = Resources.Load("Diva/Scene/VR/Measure/OrientedLandmarks/Oriented Landmarks Sphere", typeof(GameObject)) as GameObject;

            _oriented_landmarks = new OrientedLandmarks();

            // Update volume box
            _root_gameobject.transform.localScale = _render_volume_info._surrounding_box.transform.lossyScale;
            _root_gameobject.transform.rotation = _render_volume_info._surrounding_box.transform.rotation;
            _root_gameobject.transform.position = _render_volume_info._surrounding_box.transform.position;
            // The root takes the box's world scale, rotation and position before being parented to
            // the box's parent; SetParent keeps world placement by default, so the root sits on
            // the box as its sibling.
            _root_gameobject.transform.SetParent(_render_volume_info._surrounding_box.parent);

            _oriented_landmarks._oriented_landmarks_scripts = new List<OrientedLandmarksScript>();
            _oriented_landmarks._volume_positions = new List<Vector3>();
            _oriented_landmarks._local_rotations = new List<Quaternion>();
            // Every marker is parented under this child, so its transform defines the frame for
            // their local positions.
            _oriented_landmarks._root_go = new GameObject("Label 0");
            _oriented_landmarks._root_go.transform.SetParent(_root_gameobject.transform);
            _oriented_landmarks._root_go.transform.localScale = Vector3.one;
            _oriented_landmarks._root_go.transform.rotation = Quaternion.identity;
            _oriented_landmarks._root_go.transform.localPosition = Vector3.zero;
        }

        public override void Enable()
        {
            // Icons are set only when a controller widget manager exists; East and West are
            // blanked, North shows close and South shows plus.
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.East, IconCache.GetIcon("empty"), Color.clear);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.West, IconCache.GetIcon("empty"), Color.clear);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.North, IconCache.GetIcon("close"), Color.red);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.South, IconCache.GetIcon("plus"), Color.white);

            // Colliders are re-enabled here because Disable turned them off.
            for (int i = 0; i < _oriented_landmarks._oriented_landmarks_scripts.Count; ++i)
            {
                _oriented_landmarks._oriented_landmarks_scripts[i]._collider.enabled = true;
            }
        }

        public override void Disable()
        {
            base.Disable();

            for (int i = 0; i < _oriented_landmarks._oriented_landmarks_scripts.Count; ++i)
            {
                _oriented_landmarks._oriented_landmarks_scripts[i]._collider.enabled = false;
            }
        }

        public override void Reset()
        {
            // Delete the landmarks
            for (int i = 0; i < _oriented_landmarks._oriented_landmarks_scripts.Count; ++i)
            {
                // Destroy is deferred to the end of the frame, but the lists below are cleared at
                // once; the root objects survive, so Setup need not run again.
                Object.Destroy(_oriented_landmarks._oriented_landmarks_scripts[i].gameObject);
            }

            _oriented_landmarks._volume_positions.Clear();
            _oriented_landmarks._local_rotations.Clear();
            _oriented_landmarks._oriented_landmarks_scripts.Clear();
        }

        public void LoadOrientedLandmarks(Vector3[] volume_positions, Quaternion[] local_rotations)
        {
            // Reset runs first, so a load replaces the current set instead of adding to it; a null
            // array leaves the set empty after logging an error.
            Reset();

            if (volume_positions == null || local_rotations == null)
            {
                Debug.LogError("No oriented landmarks content");
                return;
            }

            // Draw the landmarks (3D balls)
            for (int i = 0; i < volume_positions.Length; ++i)
            {
                // The loop runs over volume_positions and indexes local_rotations with the same i,
                // so the rotations array must be at least as long or an IndexOutOfRangeException
                // stops the load partway.
                Vector3 local_position = Utilities.Math.VolumeToLocalPosition(volume_positions[i], _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth);

                // Add the voxel position to the internal list
                _oriented_landmarks._volume_positions.Add(volume_positions[i]);
                _oriented_landmarks._local_rotations.Add(local_rotations[i]);

                // Instantiate a new ball and save it
                GameObject go_sphere = Object.Instantiate(_sphere_prefab);
                // The count is read after the add, so numbering is 1-based: the first marker is
                // "Oriented Landmark 1".
                go_sphere.name = "Oriented Landmark " + _oriented_landmarks._volume_positions.Count;

                OrientedLandmarksScript oriented_landmarks_script = go_sphere.GetComponent<OrientedLandmarksScript>();
                oriented_landmarks_script._render_resource_handle = _render_volume_info._render_resource_handle;
                oriented_landmarks_script._surrounding_box = _render_volume_info._surrounding_box.transform;
                oriented_landmarks_script._volume_box_collider = _render_volume_info._surrounding_box.parent.GetComponent<BoxCollider>();

                // Set the internal values
                oriented_landmarks_script._renderer_go = go_sphere;
                oriented_landmarks_script._oriented_landmarks_number = _oriented_landmarks._volume_positions.Count;
                oriented_landmarks_script._local_position = local_position;
                oriented_landmarks_script._local_rotation = local_rotations[i];
                // LABEL_COLORS[1] is also the script's initial colour, so this fade causes no
                // visible change until a collision colour is set.
                oriented_landmarks_script.SetColor(Constants.LABEL_COLORS[1]);
                oriented_landmarks_script._collider.enabled = true;

                _oriented_landmarks._oriented_landmarks_scripts.Add(oriented_landmarks_script);

                // Modify the UI text
                GameObject text_go = go_sphere.GetComponent<SphereCameraLook2>()._text.gameObject;
                text_go.GetComponent<UnityEngine.UI.Text>().text = oriented_landmarks_script._oriented_landmarks_number.ToString();

                // Set the parent and transformation properties
                go_sphere.transform.SetParent(_oriented_landmarks._root_go.transform);
                // Accessing material on each child renderer before enabling emission affects that
                // renderer's own material rather than the prefab asset.
                MeshRenderer[] mesh_renderers = go_sphere.GetComponentsInChildren<MeshRenderer>();
                for(int j = 0; j < mesh_renderers.Length; ++j)
                {
                    mesh_renderers[j].material.EnableKeyword("_EMISSION");
                }
                // This initial scale is replaced on the marker's next Update by the
                // box-compensated scale.
                go_sphere.transform.localScale = _sphere_scale;
                go_sphere.transform.localPosition = local_position;
                // Child index 1 carries the orientation; the script's Update resets only the
                // root's local rotation, so this rotation persists.
                go_sphere.transform.GetChild(1).transform.localRotation = local_rotations[i];

                ControllerWidgetManager controller_widget_manager = Globals.GetControllerWidgetManager();
                // Without a controller widget manager only the centre-count text is skipped; the
                // marker is already fully created.
                if (Object.ReferenceEquals(controller_widget_manager, null)) continue;
                controller_widget_manager.SetCentreText(_oriented_landmarks._volume_positions.Count.ToString());
            }
        }

        public void AddOrientedLandmark()
        {
            // Position comes from the box interaction in box-local coordinates, the same frame
            // markers use under the root.
            Vector3 local_position = _render_volume_info._box_interaction._controller_local_position;
            // Rotation is the master controller's world rotation expressed in the box's frame, so
            // a controller turned exactly like the box gives identity.
            Quaternion quaternion = Quaternion.Inverse(_render_volume_info._surrounding_box.transform.rotation) * Globals.GetMasterController().transform.rotation;

            // Check if the controller is inside the volume
            if (_render_volume_info._box_interaction._controller_inside_volume)
            {
                // Nothing is added unless the controller is inside the volume; the position is
                // converted to the voxel coordinates that LoadOrientedLandmarks accepts and
                // GetOrientedLandmarksPositionsArray returns.
                Vector3 volume_position = Diva.Utilities.Math.LocalToVolumePosition(local_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth);

                // Add the voxel position to the internal list
                _oriented_landmarks._volume_positions.Add(volume_position);
                _oriented_landmarks._local_rotations.Add(quaternion);

                // Instantiate a new ball and save it
                GameObject go_sphere = Object.Instantiate(_sphere_prefab);
                go_sphere.name = "Oriented Landmarks " + _oriented_landmarks._volume_positions.Count;

                OrientedLandmarksScript oriented_landmarks_script = go_sphere.GetComponent<OrientedLandmarksScript>();
                oriented_landmarks_script._render_resource_handle = _render_volume_info._render_resource_handle;
                oriented_landmarks_script._surrounding_box = _render_volume_info._surrounding_box.transform;
                oriented_landmarks_script._volume_box_collider = _render_volume_info._surrounding_box.parent.GetComponent<BoxCollider>();

                // Set the internal values
                oriented_landmarks_script._renderer_go = go_sphere;
                oriented_landmarks_script._oriented_landmarks_number = _oriented_landmarks._volume_positions.Count;
                // The marker uses the controller's box-local position directly rather than
                // converting the voxel position back.
                oriented_landmarks_script._local_position = local_position;
                oriented_landmarks_script._local_rotation = quaternion;
                oriented_landmarks_script.SetColor(Constants.LABEL_COLORS[1]);
                oriented_landmarks_script._collider.enabled = true;

                _oriented_landmarks._oriented_landmarks_scripts.Add(oriented_landmarks_script);

                // Modify the UI text
                GameObject text_go = go_sphere.GetComponent<SphereCameraLook2>()._text.gameObject;
                text_go.GetComponent<UnityEngine.UI.Text>().text = oriented_landmarks_script._oriented_landmarks_number.ToString();

                // Set the parent and transformation properties
                go_sphere.transform.SetParent(_oriented_landmarks._root_go.transform);
                MeshRenderer[] mesh_renderers = go_sphere.GetComponentsInChildren<MeshRenderer>();
                for (int j = 0; j < mesh_renderers.Length; ++j)
                {
                    mesh_renderers[j].material.EnableKeyword("_EMISSION");
                }
                go_sphere.transform.localScale = _sphere_scale;
                go_sphere.transform.localPosition = local_position;
                go_sphere.transform.GetChild(1).transform.localRotation = quaternion;

                ControllerWidgetManager controller_widget_manager = Globals.GetControllerWidgetManager();
                if (!Object.ReferenceEquals(controller_widget_manager, null))
                    controller_widget_manager.SetCentreText(_oriented_landmarks._volume_positions.Count.ToString());
            }
        }

        /// <summary>
        /// Delete the oriented landmark given its GameObject.
        /// </summary>
        /// <param name="oriented_landmarks_go">The oriented landmark GameObject.</param>
        public void DeleteOrientedLandmarks(GameObject oriented_landmarks_go)
        {
            // Convert the child.gameObject into a OrientedLandmarksScript and delete it
            OrientedLandmarksScript oriented_landmark_script = oriented_landmarks_go.GetComponent<OrientedLandmarksScript>();

            if (oriented_landmark_script != null)
            {
                // The rotation and the position are removed by the script's index.
                int script_index = _oriented_landmarks._oriented_landmarks_scripts.IndexOf(oriented_landmark_script);
                // The script's index is used for all three lists, relying on them staying aligned;
                // the rotation is removed only when the index is within range.
                if (script_index >= 0 && script_index < _oriented_landmarks._local_rotations.Count)
                    _oriented_landmarks._local_rotations.RemoveAt(script_index);

                _oriented_landmarks._volume_positions.RemoveAt(script_index);
                _oriented_landmarks._oriented_landmarks_scripts.Remove(oriented_landmark_script);
                // After removal UpdateOrientedLandmarksID renumbers the rest, e.g. deleting marker
                // 2 of 4 turns markers 3 and 4 into 2 and 3.
                Object.Destroy(oriented_landmark_script.gameObject);
                UpdateOrientedLandmarksID();
            }

            // The centre count is refreshed even when the object carried no landmark script.
            Globals.GetControllerWidgetManager()?.SetCentreText(_oriented_landmarks._volume_positions.Count.ToString());
        }

        public void DeleteOrientedLandmarks(Vector3 position)
        {
            for (int i = 0; i < _oriented_landmarks._volume_positions.Count; ++i)
            {
                // Distance is in voxel units; the break means at most one landmark, the first
                // within 0.01, is removed per call.
                if (Vector3.Distance(_oriented_landmarks._volume_positions[i], position) < 0.01f)
                {
                    OrientedLandmarksScript oriented_landmarks_script = _oriented_landmarks._oriented_landmarks_scripts[i];
                    if (i < _oriented_landmarks._local_rotations.Count)
                        _oriented_landmarks._local_rotations.RemoveAt(i);

                    _oriented_landmarks._volume_positions.RemoveAt(i);
                    _oriented_landmarks._oriented_landmarks_scripts.Remove(oriented_landmarks_script);

                    // The count is written after the list shrinks, so it shows the remaining
                    // total.
                    Globals.GetControllerWidgetManager()?.SetCentreText(_oriented_landmarks._volume_positions.Count.ToString());

                    Object.Destroy(oriented_landmarks_script.gameObject);
                    UpdateOrientedLandmarksID();
                    break;
                }
            }
        }

        public void UpdateOrientedLandmarksID()
        {
            // The loop bound comes from the positions list while scripts are indexed, so both
            // lists must be the same length; numbers follow list order starting at 1.
            for (int i = 0; i < _oriented_landmarks._volume_positions.Count; ++i)
            {
                OrientedLandmarksScript oriented_landmark_script = _oriented_landmarks._oriented_landmarks_scripts[i];
                oriented_landmark_script._oriented_landmarks_number = i + 1;

                // Modify the UI text
                GameObject text_go = oriented_landmark_script.GetComponent<SphereCameraLook2>()._text.gameObject;
                text_go.GetComponent<UnityEngine.UI.Text>().text = oriented_landmark_script._oriented_landmarks_number.ToString();
            }
        }
    } // End of OrientedLandmarksInstance class
} // End of Diva.Scene.Measure.OrientedLandmarks namespace
