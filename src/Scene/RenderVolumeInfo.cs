using Diva.Scene.Interaction;
using Diva.Volume;
using UnityEngine;

namespace Diva.Scene
{
    /// <summary>
    /// What a tool needs to know about its volume in the scene. _surrounding_box is the box scaled
    /// by the voxel sizes (local -0.5..0.5), a child of the object that carries the BoxCollider and
    /// _box_interaction. _width/_height/_depth are the volume's voxel counts.
    /// </summary>
    public class RenderVolumeInfo
    {
        public Transform _surrounding_box;
        public uint _width;
        public uint _height;
        public uint _depth;
        public RenderResourceHandle _render_resource_handle;
        public ImageOrientation _volume_orientation;
        public PatientPosition _patient_position;
        public BoxInteraction _box_interaction;
    }
}
