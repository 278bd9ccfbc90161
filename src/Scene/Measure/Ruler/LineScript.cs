using Diva.Volume;
using UnityEngine;

namespace Diva.Scene.Measure.Ruler
{
    /// <summary>
    /// Line script component implementation.
    /// One line of a ruler between two points in the surrounding box's local space; the controller
    /// touching it highlights it and shows its length.
    /// </summary>
    public class LineScript : MonoBehaviour, IVRInteractable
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

        void IVRInteractable.OnControllerEnter(CollisionParameters collision_parameters) { }

        void IVRInteractable.OnControllerStay(CollisionParameters collision_parameters) { }

        void IVRInteractable.OnControllerExit(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerDownAndCollision(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerStayAndCollision(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerUpAndCollision(CollisionParameters collision_parameters) { }

        void IVRInteractable.LaserEnter(CollisionParameters collision_parameters) { }

        void IVRInteractable.LaserStay(CollisionParameters collision_parameters) { }

        void IVRInteractable.LaserExit(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerDownAndLaser(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerStayAndLaser(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerUpAndLaser(CollisionParameters collision_parameters) { }

        void IVRInteractable.OnLaserPointerMenuClicked(CollisionParameters collision_parameters) { }
    } // End of LineScript class
} // End of Diva.Scene.Measure.Ruler namespace
