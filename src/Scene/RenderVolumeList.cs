using System.Collections.Generic;

namespace Diva.Scene
{
    /// <summary>
    /// The scene's volumes indexed by RenderResourceHandle._system_id. Reading an id that holds no
    /// volume gives null instead of throwing, so the null checks in ContextScene see unknown handles.
    /// </summary>
    public class RenderVolumeList<T> where T : Diva.Volume.Volume
    {
        private List<RenderVolume<T>> _render_volumes = new List<RenderVolume<T>>();

        /// <summary>
        /// Setting an id beyond the end grows the list with null entries.
        /// </summary>
        public RenderVolume<T> this[int system_id]
        {
            get
            {
                if (system_id < 0 || system_id >= _render_volumes.Count)
                {
                    return null;
                }
                return _render_volumes[system_id];
            }
            set
            {
                while (_render_volumes.Count <= system_id)
                {
                    _render_volumes.Add(null);
                }
                _render_volumes[system_id] = value;
            }
        }

        /// <summary>
        /// Number of ids in use or freed, so the next free id is Count.
        /// </summary>
        public int Count
        {
            get { return _render_volumes.Count; }
        }
    }
}
