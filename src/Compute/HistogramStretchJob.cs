using OpenCL;
using Diva.Volume;

namespace Diva.Compute
{
    /// <summary>
    /// A stretched histogram count; owns the histogram, ratio and lower-bound buffers.
    /// </summary>
    public class HistogramStretchJob : ComputeJob
    {
        public HistogramStretchJob(VolumeData volume_data, AsyncComputeJobEventCallback callback, cl_mem histogram_buffer, cl_mem ratio_buffer, cl_mem min_value_buffer)
            : base(volume_data, callback)
        {
            _buffers.Add(histogram_buffer);
            _buffers.Add(ratio_buffer);
            _buffers.Add(min_value_buffer);
        }
    }
}
