using Diva.Volume;
using UnityEngine;

namespace Diva.Scene
{
    /// <summary>
    /// What a controller touches: the touched object (null when none) and the volume the
    /// controller is in or touches (null when none). The controller script keeps both up to date.
    /// </summary>
    public class CollisionParameters
    {
        public GameObject _colliding_object;
        public RenderResourceHandle _render_resource_handle;

        public RenderResourceHandle GetRenderResourceHandle()
        {
            return _render_resource_handle;
        }
    }
}
