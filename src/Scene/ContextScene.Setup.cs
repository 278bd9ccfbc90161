using Diva.Events;
using Diva.Scene.Measure;
using Diva.Scene.View;

namespace Diva.Scene
{
    /// <summary>
    /// The scene's state: its volumes by handle id, the managers and the panel events.
    /// </summary>
    public partial class ContextScene<T> where T : Diva.Volume.Volume
    {
        // Indexed by RenderResourceHandle._system_id; null where no volume is
        public RenderVolumeList<T> _render_volumes;
        public ViewManager _view_manager;
        public MeasureManager _measure_manager;

        public event PositionsPanelUpdateEventHandler OnRulerPanelUpdate;
        public event PositionsPanelUpdateEventHandler OnCounterPanelUpdate;
        public event PositionsPanelUpdateEventHandler OnSelectorPanelUpdate;
        public event OrientedLandmarksPanelUpdateEventHandler OnOrientedLandmarksPanelUpdate;
        public event VolumetryPanelUpdateEventHandler OnVolumetryPanelUpdate;
        public event WidgetPanelUpdateEventHandler OnUpdateWidgetPanelData;

        public ContextScene()
        {
            _render_volumes = new RenderVolumeList<T>();
            _view_manager = new ViewManager();
            _measure_manager = new MeasureManager();
        }
    }
}
