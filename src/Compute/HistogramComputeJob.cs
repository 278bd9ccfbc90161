using OpenCL;
using Diva.Volume;

namespace Diva.Compute
{
    /// <summary>
    /// A histogram count; owns the device histogram buffer.
    /// </summary>
    public class HistogramComputeJob : ComputeJob
    {
        public HistogramComputeJob(VolumeData volume_data, AsyncComputeJobEventCallback callback, cl_mem histogram_buffer)
            : base(volume_data, callback)
        {
            _buffers.Add(histogram_buffer);
        }
    }
}
