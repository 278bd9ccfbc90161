/*
 * Resets one measure tool of a volume by calling Reset on that tool through the volume's
 * MeasureInstance; the other tools are left alone.
 */
namespace Diva.Scene.Measure
{
    /// <summary>
    /// Scene-wide operations on the measure tools of a volume.
    /// </summary>
    public class MeasureManager
    {
        public void ResetRuler<T>(RenderVolume<T> render_volume) where T : Diva.Volume.Volume
        {
            render_volume._measure_instance._ruler_instance.Reset();
        }

        public void ResetCounter<T>(RenderVolume<T> render_volume) where T : Diva.Volume.Volume
        {
            render_volume._measure_instance._counter_instance.Reset();
        }

        public void ResetOrientedLandmarks<T>(RenderVolume<T> render_volume) where T : Diva.Volume.Volume
        {
            render_volume._measure_instance._oriented_landmarks_instance.Reset();
        }

        public void ResetVolumetry<T>(RenderVolume<T> render_volume) where T : Diva.Volume.Volume
        {
            // The volumetry Reset keeps _current_label, so points placed afterwards still get the
            // label chosen before.
            render_volume._measure_instance._volumetry_instance.Reset();
        }
    }
}
