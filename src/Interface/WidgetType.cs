namespace Diva.Interface
{
    /// <summary>
    /// Every widget (tool or panel) that can be picked from the widget menu. IconCache maps each
    /// one to its icon.
    /// </summary>
    public enum WidgetType
    {
        BasicClipper,
        Clipper,
        DesktopClipper,
        Spline,
        Tagger,
        Counter,
        Ruler,
        Selector,
        Sampler,
        BasicSampler,
        Cropper,
        Flashlight,
        Grids,
        Information,
        Profiler,
        Projections,
        Scaler,
        OrientationLabel,
        ScreenCapture,
        TransferFunction2F,
        Reset,
        Annotations,
        Player,
        Filters,
        Viewer2D,
        VoxelLearning,
        Parameters,
        Channel1,
        Channel2,
        Channel3,
        Channel4,
        Summary,
        Volumetry,
        OrientedLandmarks
    }
}
