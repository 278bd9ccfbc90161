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

        /// <summary>
        /// Places the root on the surrounding box, as OrientedLandmarksInstance does, so the
        /// rulers' local positions are the box's local positions.
        /// </summary>
        public override void Setup()
        {
            PlaceRootOnSurroundingBox();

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
        /// Shows the given length in the centre of the controller's widget.
        /// </summary>
        public void DisplayDistance(float distance)
        {
            Globals.GetControllerWidgetManager()?.SetCentreText(distance.ToString("F2"));
        }

        public void RemoveDistance()
        {
            Globals.GetControllerWidgetManager()?.SetCentreText("");
        }

        /// <summary>
        /// Adds the controller's position as the next point of the current ruler, starting one if
        /// none is in progress. Nothing happens while the controller is outside the volume.
        /// </summary>
        public void ConnectSegment()
        {
            if (_render_volume_info._box_interaction._controller_inside_volume)
            {
                if (_current_segment == null)
                {
                    _current_segment = NewSegment();
                }
                AddPoint(_current_segment, Diva.Utilities.Math.LocalToVolumePosition(_render_volume_info._box_interaction._controller_local_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth));
            }
        }

        /// <summary>
        /// Replaces all rulers with the given ones, one inner array of volume positions per ruler.
        /// </summary>
        public void LoadRuler(Vector3[][] volume_positions)
        {
            Reset();

            if (volume_positions == null)
            {
                Debug.LogError("No ruler content");
                return;
            }

            for (int i = 0; i < volume_positions.Length; ++i)
            {
                RulerSegment ruler_segment = NewSegment();
                for (int j = 0; j < volume_positions[i].Length; ++j)
                {
                    AddPoint(ruler_segment, volume_positions[i][j]);
                }
                _ruler_segments.Add(ruler_segment);
            }
        }

        /// <summary>
        /// Removes the last point of the current ruler, and the line that led to it.
        /// </summary>
        public void UndoSegment()
        {
            if (_current_segment == null || _current_segment._volume_positions.Count == 0)
            {
                return;
            }
            _current_segment._volume_positions.RemoveAt(_current_segment._volume_positions.Count - 1);

            int last_line = _current_segment._line_scripts.Count - 1;
            if (last_line >= 0)
            {
                _current_segment._length -= _current_segment._line_scripts[last_line]._line_length;
                Destroy(_current_segment._line_scripts[last_line].gameObject);
                _current_segment._line_scripts.RemoveAt(last_line);
            }
        }

        /// <summary>
        /// Drops the current ruler.
        /// </summary>
        public void CancelSegment()
        {
            if (_current_segment != null)
            {
                Destroy(_current_segment._root_go);
                _current_segment = null;
            }
        }

        /// <summary>
        /// Keeps the current ruler as a finished one; a ruler without a line is dropped.
        /// </summary>
        public void FinishSegment()
        {
            if (_current_segment != null && _current_segment._line_scripts.Count > 0)
            {
                _ruler_segments.Add(_current_segment);
                _current_segment = null;
            }
            CancelSegment();
        }

        /// <summary>
        /// Deletes the ruler that the given line belongs to.
        /// </summary>
        public void DeleteSegment(GameObject line_go)
        {
            LineScript line_script = line_go.GetComponent<LineScript>();
            if (line_script != null)
            {
                DeleteSegment(line_script._ruler_segment);
            }
        }

        /// <summary>
        /// Deletes the first finished ruler that has a point within 0.01 of the given volume
        /// position.
        /// </summary>
        public void DeleteSegment(Vector3 volume_position)
        {
            for (int i = 0; i < _ruler_segments.Count; ++i)
            {
                for (int j = 0; j < _ruler_segments[i]._volume_positions.Count; ++j)
                {
                    if (Vector3.Distance(_ruler_segments[i]._volume_positions[j], volume_position) < 0.01f)
                    {
                        DeleteSegment(_ruler_segments[i]);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The volume positions of the finished rulers, one inner array per ruler.
        /// </summary>
        public Vector3[][] GetRulerArray()
        {
            Vector3[][] ruler_array = new Vector3[_ruler_segments.Count][];
            for (int i = 0; i < _ruler_segments.Count; ++i)
            {
                ruler_array[i] = _ruler_segments[i]._volume_positions.ToArray();
            }
            return ruler_array;
        }

        public RulerSegment[] GetRulerSegments()
        {
            return _ruler_segments.ToArray();
        }

        private void DeleteSegment(RulerSegment ruler_segment)
        {
            // A line of the ruler in progress takes that ruler with it
            if (ruler_segment == _current_segment)
            {
                _current_segment = null;
            }
            _ruler_segments.Remove(ruler_segment);
            Destroy(ruler_segment._root_go);
        }

        /// <summary>
        /// An empty ruler with its root under the tool's root, which has the surrounding box's
        /// local space.
        /// </summary>
        private RulerSegment NewSegment()
        {
            RulerSegment ruler_segment = new RulerSegment();
            ruler_segment._volume_positions = new List<Vector3>();
            ruler_segment._line_scripts = new List<LineScript>();
            ruler_segment._root_go = new GameObject("Ruler " + (_ruler_segments.Count + 1));
            ruler_segment._root_go.transform.SetParent(_root_gameobject.transform);
            ruler_segment._root_go.transform.localScale = Vector3.one;
            ruler_segment._root_go.transform.rotation = _root_gameobject.transform.rotation;
            ruler_segment._root_go.transform.localPosition = Vector3.zero;
            return ruler_segment;
        }

        /// <summary>
        /// Appends the point to the ruler and, from its second point on, the line from the
        /// previous point: a two-vertex line mesh in the box's local space, with a collider
        /// around it.
        /// </summary>
        private void AddPoint(RulerSegment ruler_segment, Vector3 volume_position)
        {
            ruler_segment._volume_positions.Add(volume_position);
            int count = ruler_segment._volume_positions.Count;
            if (count < 2)
            {
                return;
            }

            Vector3 previous_position = ruler_segment._volume_positions[count - 2];
            Vector3 start_local_position = Diva.Utilities.Math.VolumeToLocalPosition(previous_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth);
            Vector3 end_local_position = Diva.Utilities.Math.VolumeToLocalPosition(volume_position, _render_volume_info._width, _render_volume_info._height, _render_volume_info._depth);

            GameObject line_go = new GameObject("Line " + (count - 1));
            line_go.transform.SetParent(ruler_segment._root_go.transform);
            line_go.transform.localScale = Vector3.one;
            line_go.transform.localRotation = Quaternion.identity;
            line_go.transform.localPosition = Vector3.zero;

            Mesh mesh = new Mesh();
            mesh.vertices = new Vector3[] { start_local_position, end_local_position };
            mesh.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0);
            line_go.AddComponent<MeshFilter>().mesh = mesh;

            BoxCollider box_collider = line_go.AddComponent<BoxCollider>();
            box_collider.center = 0.5f * (start_local_position + end_local_position);
            Vector3 extent = end_local_position - start_local_position;
            box_collider.size = new Vector3(Mathf.Abs(extent.x), Mathf.Abs(extent.y), Mathf.Abs(extent.z));

            LineScript line_script = line_go.AddComponent<LineScript>();
            line_script._mesh_renderer = line_go.AddComponent<MeshRenderer>();
            line_script._mesh_renderer.material = new Material(Shader.Find("Diva/Line"));
            line_script._collider = box_collider;
            line_script._ruler_segment = ruler_segment;
            line_script._line_length = Vector3.Distance(previous_position, volume_position);
            line_script._render_resource_handle = _render_volume_info._render_resource_handle;
            line_script.SetColor(Color.grey);

            ruler_segment._line_scripts.Add(line_script);
            ruler_segment._length += line_script._line_length;
        }
    } // End of RulerInstance class
} // End of Diva.Scene.Measure.Ruler namespace
