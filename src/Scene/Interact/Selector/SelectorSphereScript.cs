using UnityEngine;

namespace Diva.Scene.Interact.Selector
{
    /// <summary>
    /// Selector sphere script component implementation.
    /// Handles the 3D sphere of one selected region, coloured by its label.
    /// </summary>
    public class SelectorSphereScript : MonoBehaviour, IVRInteractable
    {
        public MeshRenderer _mesh_renderer;

        // Index into Constants.LABEL_COLORS
        public uint _label;
        public Collider _collider;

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
    } // End of SelectorSphereScript class
} // End of Diva.Scene.Interact.Selector namespace
