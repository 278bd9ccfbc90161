using Diva.Volume;
using UnityEngine;

namespace Diva.Scene.Measure.Ruler
{
    /// <summary>
    /// Line script component implementation.
    /// One line of a ruler between two points in the surrounding box's local space; the controller
    /// touching it highlights it and shows its length.
    /// </summary>
    public class LineScript : MonoBehaviour
    {
        public MeshRenderer _mesh_renderer;
        public Collider _collider;
        public RulerSegment _ruler_segment;
        // Length in voxels
        public float _line_length;
        public RenderResourceHandle _render_resource_handle;

        public void SetColor(Color color)
        {
            _mesh_renderer.material.SetColor(Constants.SHADER_ID_COLOR, color);
        }
    } // End of LineScript class
} // End of Diva.Scene.Measure.Ruler namespace
