using Diva.Volume;
using UnityEngine;

namespace Diva.Events
{
    /// <summary>
    /// Raised by ContextScene when the oriented landmarks change: volume positions and local
    /// rotations, paired by index.
    /// </summary>
    public delegate void OrientedLandmarksPanelUpdateEventHandler(RenderResourceHandle render_resource_handle, Vector3[] positions, Quaternion[] rotations);
}
