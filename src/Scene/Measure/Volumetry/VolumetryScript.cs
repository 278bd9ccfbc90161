using UnityEngine;

namespace Diva.Scene.Measure.Volumetry
{
    /// <summary>
    /// Volumetry script component implementation.
    /// Handles the 3D sphere that represents one point of a volumetry, coloured by its label.
    /// </summary>
    public class VolumetryScript : MonoBehaviour
    {
        // Volumetry point (3D ball) scale
        private Vector3 sphere_scale = (0.015f) * Vector3.one;

        public MeshRenderer _mesh_renderer;

        public Volumetry _volumetry;
        public Collider _collider;
        public Transform _surrounding_box;
        public Color _original_color;

        public void SetColor(Color color)
        {
            _original_color = color;
            _mesh_renderer.material.SetColor(Constants.SHADER_ID_COLOR, color);
        }

        /// <summary>
        /// Darkens the point as CountScript does, by half white, without the fade.
        /// </summary>
        public void SetCollisionColor()
        {
            _mesh_renderer.material.SetColor(Constants.SHADER_ID_COLOR, _original_color - 0.5f * Color.white);
        }

        public void UnsetCollisionColor()
        {
            _mesh_renderer.material.SetColor(Constants.SHADER_ID_COLOR, _original_color);
        }

        void Update()
        {
            // Scale of the game object depending on the scale of the surrounding box
            this.transform.localScale = new Vector3(sphere_scale.x / _surrounding_box.lossyScale.x,
                                                    sphere_scale.y / _surrounding_box.lossyScale.y,
                                                    sphere_scale.z / _surrounding_box.lossyScale.z);
        }
    } // End of VolumetryScript class
} // End of Diva.Scene.Measure.Volumetry namespace
