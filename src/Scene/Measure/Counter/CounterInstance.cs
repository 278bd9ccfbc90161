using System.Collections.Generic;
using Diva.Interface;
using UnityEngine;

namespace Diva.Scene.Measure.Counter
{
    /// <summary>
    /// Counter functionality implementation. The user adds counts (3D balls) at the controller's
    /// position inside the volume, grouped by label; each label has its colour from
    /// Constants.LABEL_COLORS and its own root object. Positions are kept in volume coordinates.
    /// </summary>
    public class CounterInstance : VRFunction
    {
        // Count object (3D ball) scale
        private Vector3 _sphere_scale = (0.015f) * Vector3.one;

        [Header("Counter Specific")]
        // One entry per label, indexed by label
        public List<Count> _counts;
        public GameObject _sphere_prefab;
        // The label that new counts get
        public uint _current_label = 1;

        /// <summary>
        /// Places the root on the surrounding box, as OrientedLandmarksInstance does, so the
        /// counts' local positions are the box's local positions, and creates a root per label.
        /// </summary>
        public override void Setup()
        {
            _sphere_prefab = Resources.Load("Diva/Scene/VR/Measure/Counter/Count Sphere", typeof(GameObject)) as GameObject;

            PlaceRootOnSurroundingBox();

            _counts = new List<Count>();
            for (uint i = 0; i < Constants.LABEL_COLORS.Length; ++i)
            {
                Count count = new Count();
                count._label = i;
                count._volume_positions = new List<Vector3>();
                count._count_scripts = new List<CountScript>();
                count._root_go = new GameObject("Label " + i);
                count._root_go.transform.SetParent(_root_gameobject.transform);
                count._root_go.transform.localScale = Vector3.one;
                count._root_go.transform.rotation = _root_gameobject.transform.rotation;
                count._root_go.transform.localPosition = Vector3.zero;
                _counts.Add(count);
            }
        }

        public override void Enable()
        {
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.North, IconCache.GetIcon("close"), Color.red);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.South, IconCache.GetIcon("plus"), Color.white);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.East, IconCache.GetIcon("tag"), Constants.LABEL_COLORS[_current_label]);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.West, IconCache.GetIcon("empty"), Color.clear);

            SetCollidersEnabled(true);
        }

        public override void Disable()
        {
            base.Disable();

            SetCollidersEnabled(false);
        }

        /// <summary>
        /// Destroys every count; the label roots stay.
        /// </summary>
        public override void Reset()
        {
            for (int i = 0; i < _counts.Count; ++i)
            {
                for (int j = 0; j < _counts[i]._count_scripts.Count; ++j)
                {
                    Destroy(_counts[i]._count_scripts[j].gameObject);
                }
                _counts[i]._volume_positions.Clear();
                _counts[i]._count_scripts.Clear();
            }
        }

        private void SetCollidersEnabled(bool enabled)
        {
            for (int i = 0; i < _counts.Count; ++i)
            {
                for (int j = 0; j < _counts[i]._count_scripts.Count; ++j)
                {
                    _counts[i]._count_scripts[j]._collider.enabled = enabled;
                }
            }
        }

        public Count[] GetCountArray()
        {
            return _counts.ToArray();
        }

        /// <summary>
        /// The volume positions of the counts, one inner array per label.
        /// </summary>
        public Vector3[][] GetCounterArray()
        {
            Vector3[][] counter_array = new Vector3[_counts.Count][];
            for (int i = 0; i < _counts.Count; ++i)
            {
                counter_array[i] = _counts[i]._volume_positions.ToArray();
            }
            return counter_array;
        }

        public void DeleteCount(GameObject count_go)
        {
            CountScript count_script = count_go.GetComponent<CountScript>();
            if (count_script != null)
            {
                DeleteCount(count_script._count, count_script._count._count_scripts.IndexOf(count_script));
            }
        }

        /// <summary>
        /// Deletes the first count of the given label (colour index) within 0.01 of the given
        /// volume position.
        /// </summary>
        public void DeleteCount(int color_index, Vector3 volume_position)
        {
            Count count = _counts[color_index];
            for (int i = 0; i < count._volume_positions.Count; ++i)
            {
                if (Vector3.Distance(count._volume_positions[i], volume_position) < 0.01f)
                {
                    DeleteCount(count, i);
                    break;
                }
            }
        }

        /// <summary>
        /// Adds a count of the current label at the controller's position, when it is inside the
        /// volume.
        /// </summary>
        public void AddCount()
        {
            if (_render_volume_info._box_interaction._controller_inside_volume)
            {
                AddCount(_counts[(int)_current_label], Diva.Utilities.Math.LocalToVolumePosition(_render_volume_info._box_interaction._controller_local_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth));
            }
        }

        /// <summary>
        /// Replaces all counts with the given ones, in the shape GetCounterArray returns.
        /// </summary>
        public void LoadCounts(Vector3[][] volume_positions)
        {
            Reset();

            if (volume_positions == null)
            {
                Debug.LogError("No counter content");
                return;
            }

            for (int i = 0; i < volume_positions.Length; ++i)
            {
                for (int j = 0; j < volume_positions[i].Length; ++j)
                {
                    AddCount(_counts[i], volume_positions[i][j]);
                }
            }
        }

        /// <summary>
        /// Moves to the next label, the one that new counts get, and shows its colour on the
        /// controller.
        /// </summary>
        public void ToggleLabel()
        {
            _current_label = (_current_label + 1) % (uint)Constants.LABEL_COLORS.Length;
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.East, IconCache.GetIcon("tag"), Constants.LABEL_COLORS[_current_label]);
        }

        /// <summary>
        /// A new ball under the label's root, numbered after the label's last count.
        /// </summary>
        private void AddCount(Count count, Vector3 volume_position)
        {
            Vector3 local_position = Diva.Utilities.Math.VolumeToLocalPosition(volume_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth);

            count._volume_positions.Add(volume_position);

            GameObject go_sphere = Object.Instantiate(_sphere_prefab);
            go_sphere.name = "Count " + count._volume_positions.Count;

            CountScript count_script = go_sphere.GetComponent<CountScript>();
            count_script._render_resource_handle = _render_volume_info._render_resource_handle;
            count_script._surrounding_box = _render_volume_info._surrounding_box.transform;
            count_script._volume_box_collider = _render_volume_info._surrounding_box.parent.GetComponent<BoxCollider>();
            count_script._renderer_go = go_sphere;
            count_script._count_number = count._volume_positions.Count;
            count_script._label = count._label;
            count_script._count = count;
            count_script._local_position = local_position;
            count_script.SetColor(Constants.LABEL_COLORS[count._label]);
            // SetColor starts no fade, so the ball gets its label's colour here
            count_script._mesh_renderer.material.SetColor(Constants.SHADER_ID_COLOR, Constants.LABEL_COLORS[count._label]);
            count_script._collider.enabled = true;
            go_sphere.transform.GetChild(0).GetComponent<UnityEngine.UI.Text>().text = count_script._count_number.ToString();

            count._count_scripts.Add(count_script);

            go_sphere.transform.SetParent(count._root_go.transform);
            go_sphere.transform.localScale = _sphere_scale;
            go_sphere.transform.localPosition = local_position;
        }

        /// <summary>
        /// Removes the label's count at index and numbers the rest 1..N again.
        /// </summary>
        private void DeleteCount(Count count, int index)
        {
            Destroy(count._count_scripts[index].gameObject);
            count._volume_positions.RemoveAt(index);
            count._count_scripts.RemoveAt(index);

            for (int i = 0; i < count._count_scripts.Count; ++i)
            {
                count._count_scripts[i]._count_number = i + 1;
                count._count_scripts[i].transform.GetChild(0).GetComponent<UnityEngine.UI.Text>().text = (i + 1).ToString();
            }
        }
    } // End of CounterInstance class
} // End of Diva.Scene.Measure.Counter namespace
