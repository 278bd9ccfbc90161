using Diva.Scene.Measure.Counter;
using Diva.Scene.Measure.OrientedLandmarks;
using Diva.Scene.Measure.Ruler;
using Diva.Scene.Measure.Volumetry;

namespace Diva.Scene.Measure
{
    /// <summary>
    /// The measure tools of one volume and the state of its measure button.
    /// </summary>
    public class MeasureInstance
    {
        public bool _measure_button_enabled;
        public RulerInstance _ruler_instance;
        public CounterInstance _counter_instance;
        public OrientedLandmarksInstance _oriented_landmarks_instance;
        public VolumetryInstance _volumetry_instance;
    }
}
