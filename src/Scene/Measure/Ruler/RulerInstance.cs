using System;
using System.Collections.Generic;
using Diva.Interface;
using UnityEngine;

namespace Diva.Scene.Measure.Ruler
{
    /// <summary>
    /// Ruler functionality implementation. The user places points with the controller inside the
    /// volume; consecutive points are joined by lines and a finished ruler is kept as a
    /// RulerSegment. Positions are kept in volume coordinates.
    /// </summary>
    public class RulerInstance : VRFunction
    {
        [Header("Ruler Specific")]
        // Finished rulers
        public List<RulerSegment> _ruler_segments;
        // The ruler being built, null when none
        public RulerSegment _current_segment;
        // The text that shows the touched line's length
        public GameObject _distance_text_go;

        /// <summary>
        /// Places the root on the surrounding box, as OrientedLandmarksInstance does, so the
        /// rulers' local positions are the box's local positions.
        /// </summary>
        public override void Setup()
        {
            _root_gameobject.transform.localScale = _render_volume_info._surrounding_box.transform.lossyScale;
            _root_gameobject.transform.rotation = _render_volume_info._surrounding_box.transform.rotation;
            _root_gameobject.transform.position = _render_volume_info._surrounding_box.transform.position;
            _root_gameobject.transform.SetParent(_render_volume_info._surrounding_box.parent);

            _ruler_segments = new List<RulerSegment>();
            _current_segment = null;
        }

        public override void Enable()
        {
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.North, IconCache.GetIcon("close"), Color.red);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.South, IconCache.GetIcon("connect"), Color.white);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.East, IconCache.GetIcon("finish"), Color.white);
            Globals.GetControllerWidgetManager()?.SetIcon(ControllerIcon.West, IconCache.GetIcon("undo"), Color.white);

            SetCollidersEnabled(true);
        }

        public override void Disable()
        {
            base.Disable();

            SetCollidersEnabled(false);
        }

        /// <summary>
        /// Destroys every ruler, the one in progress too.
        /// </summary>
        public override void Reset()
        {
            for (int i = 0; i < _ruler_segments.Count; ++i)
            {
                Destroy(_ruler_segments[i]._root_go);
            }
            _ruler_segments.Clear();

            if (_current_segment != null)
            {
                Destroy(_current_segment._root_go);
                _current_segment = null;
            }
        }

        private void SetCollidersEnabled(bool enabled)
        {
            for (int i = 0; i < _ruler_segments.Count; ++i)
            {
                for (int j = 0; j < _ruler_segments[i]._line_scripts.Count; ++j)
                {
                    _ruler_segments[i]._line_scripts[j]._collider.enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Shows the given length next to the controller.
        /// </summary>
        public void DisplayDistance(float distance)
        {
            throw new NotImplementedException();
        }

        public void RemoveDistance()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds the controller's position as the next point of the current ruler, starting one if
        /// none is in progress.
        /// </summary>
        public void ConnectSegment()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Replaces all rulers with the given ones, one inner array of volume positions per ruler.
        /// </summary>
        public void LoadRuler(Vector3[][] volume_positions)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Removes the last point of the current ruler.
        /// </summary>
        public void UndoSegment()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Drops the current ruler.
        /// </summary>
        public void CancelSegment()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Keeps the current ruler as a finished one.
        /// </summary>
        public void FinishSegment()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the ruler that the given line belongs to.
        /// </summary>
        public void DeleteSegment(GameObject line_go)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the ruler that has a point at the given volume position.
        /// </summary>
        public void DeleteSegment(Vector3 volume_position)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The volume positions of the finished rulers, one inner array per ruler.
        /// </summary>
        public Vector3[][] GetRulerArray()
        {
            throw new NotImplementedException();
        }

        public RulerSegment[] GetRulerSegments()
        {
            throw new NotImplementedException();
        }
    } // End of RulerInstance class
} // End of Diva.Scene.Measure.Ruler namespace
