using Diva.Events;
using Diva.Volume;

namespace Diva.Compute
{
    /// <summary>
    /// A voxel feature filter. Its callback gets the feature and the host's callback, which it
    /// calls on in turn. The input and output buffers belong to the caller.
    /// </summary>
    public class FeatureComputeJob : ComputeJob
    {
        public FeatureType _feature_type;
        public AsyncComputeFeatureJobEventCallback _feature_callback;
        public VolumeDataEventHandler _host_callback;

        public FeatureComputeJob(VolumeData volume_data, FeatureType feature_type, AsyncComputeFeatureJobEventCallback feature_callback, VolumeDataEventHandler host_callback)
            : base(volume_data, null)
        {
            _feature_type = feature_type;
            _feature_callback = feature_callback;
            _host_callback = host_callback;
        }

        public override void Terminate()
        {
            _feature_callback(_volume_data, _feature_type, _host_callback);
        }
    }
}
