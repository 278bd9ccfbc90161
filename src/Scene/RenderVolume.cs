using Diva.Scene.Interact;
using Diva.Scene.Measure;
using Diva.Scene.View;

namespace Diva.Scene
{
    /// <summary>
    /// One volume in the scene with its tools, grouped as the widget menu groups them.
    /// </summary>
    public class RenderVolume<T> where T : Diva.Volume.Volume
    {
        public T _volume;
        public RenderVolumeInfo _render_volume_info;
        public ViewInstance _view_instance;
        public MeasureInstance _measure_instance;
        public InteractInstance _interact_instance;
    }
}
