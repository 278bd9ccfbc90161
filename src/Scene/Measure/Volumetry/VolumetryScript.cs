using System;
using Diva.Volume;
using UnityEngine;

namespace Diva.Scene.Measure.Volumetry
{
    /// <summary>
    /// Volumetry script component implementation.
    /// Handles the 3D sphere that represents one point of a volumetry, coloured by its label.
    /// </summary>
    public class VolumetryScript : MonoBehaviour, IVRInteractable
    {
        public MeshRenderer _mesh_renderer;

        public uint _label;
        public Volumetry _volumetry;
        public Collider _collider;
        public Transform _surrounding_box;
        public GameObject _renderer_go;
        public Vector3 _local_position;
        public Color _original_color;
        public RenderResourceHandle _render_resource_handle;

        public void SetColor(Color color)
        {
            throw new NotImplementedException();
        }

        public void SetCollisionColor()
        {
            throw new NotImplementedException();
        }

        public void UnsetCollisionColor()
        {
            throw new NotImplementedException();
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
    } // End of VolumetryScript class
} // End of Diva.Scene.Measure.Volumetry namespace
