using UnityEngine;

namespace Diva.Scene.Interact.Selector
{
    /// <summary>
    /// Selector sphere script component implementation.
    /// Handles the 3D sphere of one selected region, coloured by its label.
    /// </summary>
    public class SelectorSphereScript : MonoBehaviour
    {
        public MeshRenderer _mesh_renderer;

        // Index into Constants.LABEL_COLORS
        public uint _label;
        public Collider _collider;

        public void SetColor(Color color)
        {
            _mesh_renderer.material.SetColor(Constants.SHADER_ID_COLOR, color);
        }
    } // End of SelectorSphereScript class
} // End of Diva.Scene.Interact.Selector namespace
