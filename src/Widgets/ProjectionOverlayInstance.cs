using UnityEngine;

namespace Diva.Widgets
{
    /// <summary>
    /// The projection overlay shown in front of the camera while the projections tool is active.
    /// _projection is the renderer whose material shows the projection texture.
    /// </summary>
    public class ProjectionOverlayInstance : MonoBehaviour
    {
        public Renderer _projection;
    }
}
