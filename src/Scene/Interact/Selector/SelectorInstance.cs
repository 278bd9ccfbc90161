using System.Collections.Generic;
using Diva.Interface;
using UnityEngine;

namespace Diva.Scene.Interact.Selector
{
    /// <summary>
    /// Selector functionality implementation. The user selects regions of the volume with spheres
    /// placed at the controller, one Selection per label; each label has its colour from
    /// Constants.LABEL_COLORS. Positions are kept in volume coordinates.
    /// </summary>
    public class SelectorInstance : VRFunction
    {
        [Header("Selector Specific")]
        // One entry per label, at the label's index, so the arrays below keep the labels
        public List<Selection> _selections;
        public GameObject _sphere_prefab;
        // The label that new spheres get
        public uint _current_label = 1;
        // The radii (in voxels) that ToggleSize cycles through, and the current one
        public uint[] _sizes = { 4, 8, 16, 32 };
        public int _current_size_index = 0;

        /// <summary>
        /// Places the root on the surrounding box, as OrientedLandmarksInstance does, so the
        /// spheres' local positions are the box's local positions, and makes a root per label.
        /// </summary>
        public override void Setup()
        {
            _sphere_prefab = Resources.Load("Diva/Scene/VR/Interact/Selector/Selector Sphere", typeof(GameObject)) as GameObject;

            PlaceRootOnSurroundingBox();

            _selections = new List<Selection>();
            for (uint label = 0; label < Constants.LABEL_COLORS.Length; ++label)
            {
                Selection selection = new Selection();
                selection._label = label;
                selection._volume_positions = new List<Vector3>();
                selection._sizes = new List<uint>();
                selection._selector_sphere_scripts = new List<SelectorSphereScript>();
                selection._root_go = new GameObject("Label " + label);
                selection._root_go.transform.SetParent(_root_gameobject.transform);
                selection._root_go.transform.localScale = Vector3.one;
                selection._root_go.transform.localRotation = Quaternion.identity;
                selection._root_go.transform.localPosition = Vector3.zero;
                _selections.Add(selection);
            }
        }

        public override void Enable()
        {
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.North, IconCache.GetIcon("close"), Color.red);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.South, IconCache.GetIcon("plus"), Color.white);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.East, IconCache.GetIcon("tag"), Constants.LABEL_COLORS[_current_label]);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.West, IconCache.GetIcon("size"), Color.white);

            SetCollidersEnabled(true);
        }

        public override void Disable()
        {
            base.Disable();

            SetCollidersEnabled(false);
        }

        /// <summary>
        /// Destroys every sphere; the label roots stay.
        /// </summary>
        public override void Reset()
        {
            for (int i = 0; i < _selections.Count; ++i)
            {
                for (int j = 0; j < _selections[i]._selector_sphere_scripts.Count; ++j)
                {
                    Destroy(_selections[i]._selector_sphere_scripts[j].gameObject);
                }
                _selections[i]._volume_positions.Clear();
                _selections[i]._sizes.Clear();
                _selections[i]._selector_sphere_scripts.Clear();
            }
        }

        private void SetCollidersEnabled(bool enabled)
        {
            for (int i = 0; i < _selections.Count; ++i)
            {
                for (int j = 0; j < _selections[i]._selector_sphere_scripts.Count; ++j)
                {
                    _selections[i]._selector_sphere_scripts[j]._collider.enabled = enabled;
                }
            }
        }

        public Selection[] GetSelectorArray()
        {
            return _selections.ToArray();
        }

        /// <summary>
        /// The voxel count of each Selection, in the order of GetSelectorArray: the voxels of the
        /// volume whose centre (x + 0.5, y + 0.5, z + 0.5) lies in one of its spheres, each once.
        /// </summary>
        public long[] GetSelectorVoxelCount()
        {
            long[] voxel_counts = new long[_selections.Count];
            for (int i = 0; i < _selections.Count; ++i)
            {
                HashSet<long> voxels = new HashSet<long>();
                for (int j = 0; j < _selections[i]._volume_positions.Count; ++j)
                {
                    Vector3 centre = _selections[i]._volume_positions[j];
                    float radius = _selections[i]._sizes[j];
                    for (int z = Mathf.Max(0, (int)(centre.z - radius)); z < Mathf.Min((int)_render_volume_info._depth, (int)(centre.z + radius) + 1); ++z)
                    {
                        for (int y = Mathf.Max(0, (int)(centre.y - radius)); y < Mathf.Min((int)_render_volume_info._height, (int)(centre.y + radius) + 1); ++y)
                        {
                            for (int x = Mathf.Max(0, (int)(centre.x - radius)); x < Mathf.Min((int)_render_volume_info._width, (int)(centre.x + radius) + 1); ++x)
                            {
                                if (Vector3.Distance(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f), centre) <= radius)
                                {
                                    voxels.Add(((long)z * _render_volume_info._height + y) * _render_volume_info._width + x);
                                }
                            }
                        }
                    }
                }
                voxel_counts[i] = voxels.Count;
            }
            return voxel_counts;
        }

        public bool SelectionsExist()
        {
            for (int i = 0; i < _selections.Count; ++i)
            {
                if (_selections[i]._volume_positions.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public void DeleteSelection(GameObject selector_go)
        {
            SelectorSphereScript selector_sphere_script = selector_go.GetComponent<SelectorSphereScript>();

            if (selector_sphere_script != null)
            {
                Selection selection = _selections[(int)selector_sphere_script._label];
                int index = selection._selector_sphere_scripts.IndexOf(selector_sphere_script);
                selection._volume_positions.RemoveAt(index);
                selection._sizes.RemoveAt(index);
                selection._selector_sphere_scripts.RemoveAt(index);
                Destroy(selector_go);
            }
        }

        /// <summary>
        /// Adds a sphere of the current label and size at the controller's position, when it is
        /// inside the volume.
        /// </summary>
        public void AddSelection()
        {
            // Check if the controller is inside the volume
            if (_render_volume_info._box_interaction._controller_inside_volume)
            {
                Vector3 volume_position = Diva.Utilities.Math.LocalToVolumePosition(_render_volume_info._box_interaction._controller_local_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth);
                AddSphere(_current_label, volume_position, _sizes[_current_size_index]);
            }
        }

        /// <summary>
        /// A sphere of the given radius (voxels) centred on the volume position, under its label's
        /// root; its unit mesh is scaled to the radius on each axis of the box.
        /// </summary>
        private void AddSphere(uint label, Vector3 volume_position, uint size)
        {
            Selection selection = _selections[(int)label];

            GameObject go_sphere = Instantiate(_sphere_prefab);
            go_sphere.name = "Selection " + (selection._volume_positions.Count + 1);

            SelectorSphereScript selector_sphere_script = go_sphere.GetComponent<SelectorSphereScript>();
            selector_sphere_script._label = label;
            selector_sphere_script.SetColor(Constants.LABEL_COLORS[label]);

            go_sphere.transform.SetParent(selection._root_go.transform);
            go_sphere.transform.localRotation = Quaternion.identity;
            go_sphere.transform.localScale = new Vector3(2.0f * size / _render_volume_info._width, 2.0f * size / _render_volume_info._height, 2.0f * size / _render_volume_info._depth);
            go_sphere.transform.localPosition = Diva.Utilities.Math.VolumeToLocalPosition(volume_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth);

            selection._volume_positions.Add(volume_position);
            selection._sizes.Add(size);
            selection._selector_sphere_scripts.Add(selector_sphere_script);
        }

        /// <summary>
        /// The sphere centres (volume positions), one inner array per Selection.
        /// </summary>
        public Vector3[][] GetSelectedVoxels()
        {
            Vector3[][] volume_positions = new Vector3[_selections.Count][];
            for (int i = 0; i < _selections.Count; ++i)
            {
                volume_positions[i] = _selections[i]._volume_positions.ToArray();
            }
            return volume_positions;
        }

        /// <summary>
        /// The sphere radii, in the shape of GetSelectedVoxels.
        /// </summary>
        public uint[][] GetSelectorSizes()
        {
            uint[][] sizes = new uint[_selections.Count][];
            for (int i = 0; i < _selections.Count; ++i)
            {
                sizes[i] = _selections[i]._sizes.ToArray();
            }
            return sizes;
        }

        /// <summary>
        /// Replaces all selections with the given ones; the arrays have the shapes of
        /// GetSelectedVoxels and GetSelectorSizes, the outer index being the label.
        /// </summary>
        public void LoadSelections(Vector3[][] volume_positions, uint[][] selection_sizes)
        {
            Reset();

            if (volume_positions == null || selection_sizes == null)
            {
                Debug.LogError("No selector content");
                return;
            }

            for (int i = 0; i < volume_positions.Length; ++i)
            {
                for (int j = 0; j < volume_positions[i].Length; ++j)
                {
                    AddSphere((uint)i, volume_positions[i][j], selection_sizes[i][j]);
                }
            }
        }

        /// <summary>
        /// Moves to the next label, the one that new spheres get, and shows its colour.
        /// </summary>
        public void ToggleLabel()
        {
            _current_label = (_current_label + 1) % (uint)Constants.LABEL_COLORS.Length;
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.East, IconCache.GetIcon("tag"), Constants.LABEL_COLORS[_current_label]);
        }

        /// <summary>
        /// Moves to the next sphere radius in _sizes.
        /// </summary>
        public void ToggleSize()
        {
            _current_size_index = (_current_size_index + 1) % _sizes.Length;
        }
    } // End of SelectorInstance class
} // End of Diva.Scene.Interact.Selector namespace
