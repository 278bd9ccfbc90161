using Diva.Volume;
using UnityEngine;

namespace Diva.Events
{
    /// <summary>
    /// Raised by ContextScene when the volumetries change, with VolumetryInstance.GetVolumetryArray.
    /// </summary>
    public delegate void VolumetryPanelUpdateEventHandler(RenderResourceHandle render_resource_handle, Vector4[][] positions);
}
