using System;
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
        // One entry per label, in the order the labels were first used
        public List<Count> _counts;
        public GameObject _sphere_prefab;
        // The label that new counts get
        public uint _current_label = 1;

        /// <summary>
        /// Places the root on the surrounding box, as OrientedLandmarksInstance does, so the
        /// counts' local positions are the box's local positions.
        /// </summary>
        public override void Setup()
        {
            _root_gameobject.transform.localScale = _render_volume_info._surrounding_box.transform.lossyScale;
            _root_gameobject.transform.rotation = _render_volume_info._surrounding_box.transform.rotation;
            _root_gameobject.transform.position = _render_volume_info._surrounding_box.transform.position;
            _root_gameobject.transform.SetParent(_render_volume_info._surrounding_box.parent);

            _counts = new List<Count>();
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
        /// Destroys every count and every label root.
        /// </summary>
        public override void Reset()
        {
            for (int i = 0; i < _counts.Count; ++i)
            {
                Destroy(_counts[i]._root_go);
            }
            _counts.Clear();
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
            throw new NotImplementedException();
        }

        /// <summary>
        /// The volume positions of the counts, one inner array per label.
        /// </summary>
        public Vector3[][] GetCounterArray()
        {
            throw new NotImplementedException();
        }

        public void DeleteCount(GameObject count_go)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the count of the given label (colour index) at the given volume position.
        /// </summary>
        public void DeleteCount(int color_index, Vector3 volume_position)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds a count of the current label at the controller's position, when it is inside the
        /// volume.
        /// </summary>
        public void AddCount()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Replaces all counts with the given ones, in the shape GetCounterArray returns.
        /// </summary>
        public void LoadCounts(Vector3[][] volume_positions)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Moves to the next label, the one that new counts get.
        /// </summary>
        public void ToggleLabel()
        {
            throw new NotImplementedException();
        }
    } // End of CounterInstance class
} // End of Diva.Scene.Measure.Counter namespace
