using OpenCL;
using Diva.Volume;

namespace Diva.Compute
{
    /// <summary>
    /// An intensity projection; owns the volume sampler and the device projection buffer.
    /// </summary>
    public class ProjectionComputeJob : ComputeJob
    {
        public ProjectionComputeJob(VolumeData volume_data, AsyncComputeJobEventCallback callback, cl_sampler sampler, cl_mem projection_buffer)
            : base(volume_data, callback)
        {
            _samplers.Add(sampler);
            _buffers.Add(projection_buffer);
        }
    }
}
