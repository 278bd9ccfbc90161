using System;

using OpenCL;
using Diva.Events;
using Diva.Volume;

namespace Diva.Compute
{
    public partial class ContextCompute
    {
        /// <summary>
        /// Fills _feature_kernels from the feature kernel sources.
        /// </summary>
        private void BuildFeatureKernels()
        {
        }

        //
        // Neighbourhood filters with one kernel per input bit depth; the size (3, 5 or 7) comes
        // from feature_type. Same flow as FeatureStandardDeviation.
        //
        public VolumeStatus FeatureMin(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            throw new NotImplementedException();
        }

        public VolumeStatus FeatureMax(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            throw new NotImplementedException();
        }

        public VolumeStatus FeatureMean(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            throw new NotImplementedException();
        }

        public VolumeStatus FeatureLaplacian(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            throw new NotImplementedException();
        }

        public VolumeStatus FeatureGradient(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            throw new NotImplementedException();
        }
    }
}
