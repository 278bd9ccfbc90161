using System;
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
        // One entry per label, in the order the labels were first used
        public List<Selection> _selections;
        public GameObject _sphere_prefab;
        // The label that new spheres get
        public uint _current_label = 1;
        // The radii (in voxels) that ToggleSize cycles through, and the current one
        public uint[] _sizes = { 4, 8, 16, 32 };
        public int _current_size_index = 0;

        /// <summary>
        /// Places the root on the surrounding box, as OrientedLandmarksInstance does, so the
        /// spheres' local positions are the box's local positions.
        /// </summary>
        public override void Setup()
        {
            _root_gameobject.transform.localScale = _render_volume_info._surrounding_box.transform.lossyScale;
            _root_gameobject.transform.rotation = _render_volume_info._surrounding_box.transform.rotation;
            _root_gameobject.transform.position = _render_volume_info._surrounding_box.transform.position;
            _root_gameobject.transform.SetParent(_render_volume_info._surrounding_box.parent);

            _selections = new List<Selection>();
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
        /// Destroys every sphere and every label root.
        /// </summary>
        public override void Reset()
        {
            for (int i = 0; i < _selections.Count; ++i)
            {
                Destroy(_selections[i]._root_go);
            }
            _selections.Clear();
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
            throw new NotImplementedException();
        }

        /// <summary>
        /// The voxel count of each Selection, in the order of GetSelectorArray.
        /// </summary>
        public long[] GetSelectorVoxelCount()
        {
            throw new NotImplementedException();
        }

        public bool SelectionsExist()
        {
            throw new NotImplementedException();
        }

        public void DeleteSelection(GameObject selector_go)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds a sphere of the current label and size at the controller's position, when it is
        /// inside the volume.
        /// </summary>
        public void AddSelection()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The sphere centres (volume positions), one inner array per Selection.
        /// </summary>
        public Vector3[][] GetSelectedVoxels()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The sphere radii, in the shape of GetSelectedVoxels.
        /// </summary>
        public uint[][] GetSelectorSizes()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Replaces all selections with the given ones; the arrays have the shapes of
        /// GetSelectedVoxels and GetSelectorSizes.
        /// </summary>
        public void LoadSelections(Vector3[][] volume_positions, uint[][] selection_sizes)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Moves to the next label, the one that new spheres get.
        /// </summary>
        public void ToggleLabel()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Moves to the next sphere radius in _sizes.
        /// </summary>
        public void ToggleSize()
        {
            throw new NotImplementedException();
        }
    } // End of SelectorInstance class
} // End of Diva.Scene.Interact.Selector namespace
