namespace Diva.Scene.View
{
    /// <summary>
    /// Scene-wide operations on the view tools of a volume.
    /// </summary>
    public class ViewManager
    {
        public void ResetProjections<T>(RenderVolume<T> render_volume) where T : Diva.Volume.Volume
        {
            render_volume._view_instance._projections_instance.Reset();
        }
    }
}
