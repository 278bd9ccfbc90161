using Diva.Volume;

namespace Diva.Events
{
    /// <summary>
    /// The host's callback of a compute call: receives the volume whose result is ready.
    /// </summary>
    public delegate void VolumeDataEventHandler(VolumeData volume_data);

    /// <summary>
    /// Completion callback of a feature job: the volume, the feature computed and the host's
    /// callback to call on.
    /// </summary>
    public delegate void AsyncComputeFeatureJobEventCallback(VolumeData volume_data, FeatureType feature_type, VolumeDataEventHandler host_callback);

    /// <summary>
    /// Completion callback of a frame loading job.
    /// </summary>
    public delegate void AsyncLoadFrameEventCallback(Diva.Volume.Volume volume, uint frame, bool is_film);

    /// <summary>
    /// ContextCompute.OnLoadFrame: a frame of a film has been loaded.
    /// </summary>
    public delegate void LoadFrameEventHandler(Diva.Volume.Volume volume, uint frame);

    /// <summary>
    /// ContextCompute.OnLoadVolume: a volume has been loaded.
    /// </summary>
    public delegate void LoadVolumeEventHandler(Diva.Volume.Volume volume);
}
