using System.Runtime.InteropServices;

using OpenCL;
using Diva.Volume;

namespace Diva.Compute
{
    /// <summary>
    /// An intensity projection; owns the volume sampler, the device projection buffer and the pin
    /// of the host projection array that the result is read into.
    /// </summary>
    public class ProjectionComputeJob : ComputeJob
    {
        public GCHandle _projection_handle;

        public ProjectionComputeJob(VolumeData volume_data, AsyncComputeJobEventCallback callback, cl_sampler sampler, cl_mem projection_buffer)
            : base(volume_data, callback)
        {
            _samplers.Add(sampler);
            _buffers.Add(projection_buffer);
        }

        /// <summary>
        /// The read has completed: unpins the projection array, then runs the callback.
        /// </summary>
        public override void Terminate()
        {
            _projection_handle.Free();
            base.Terminate();
        }
    }
}
