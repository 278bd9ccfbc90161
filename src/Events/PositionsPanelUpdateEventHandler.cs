using Diva.Volume;
using UnityEngine;

namespace Diva.Events
{
    /// <summary>
    /// Raised by ContextScene when a tool's positions change (ruler, counter, selector): one inner
    /// array per ruler, label or selection.
    /// </summary>
    public delegate void PositionsPanelUpdateEventHandler(RenderResourceHandle render_resource_handle, Vector3[][] positions);
}
