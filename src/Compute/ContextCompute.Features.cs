/*
 * Builds the feature filter kernels and queues neighbourhood filters (minimum, maximum, mean,
 * Laplacian, gradient) on the OpenCL queue. Each public filter passes its family's 3x3x3 feature
 * type and 8-bit kernel slot to FeatureNeighbourhood. That method sets the kernel arguments,
 * enqueues the kernel and a read into the output buffer's pinned host array, and registers a
 * FeatureComputeJob. When ContextCompute.Update finds the job complete, SetFeatureComputed or,
 * with bricking, SetFeaturePacketComputed marks the feature and calls the host's callback.
 * BuildFeatureKernels has to have filled _feature_kernels before any filter runs.
 */
using System;
using System.Runtime.InteropServices;

using OpenCL;
using Diva.Events;
using Diva.Volume;

namespace Diva.Compute
{
    public partial class ContextCompute
    {
        /// <summary>
        /// Fills _feature_kernels from Kernels/features.cl: each filter's uint8 and uint16 kernels
        /// take two neighbouring slots, in KernelTypes order.
        /// </summary>
        private void BuildFeatureKernels()
        {
            // Fifteen names fill 30 slots. The order must match KernelTypes, since
            // FeatureNeighbourhood indexes by a KernelTypes value and adds 1 for the 16-bit
            // kernel.
            string[] names = { "pixelvalue", "gaussianblur", "valueminusblur", "minimum", "maximum", "mean", "laplace", "gradient", "stddev",
                               "median_3x3x3", "median_5x5x5", "median_7x7x7", "entropy_3x3x3", "entropy_5x5x5", "entropy_7x7x7" };
            for (int i = 0; i < names.Length; i++)
            {
                // For example, the fourth name, minimum (i = 3), fills slots 6 (uint8) and 7
                // (uint16).
                _feature_kernels[2 * i] = CreateKernel("features.cl", names[i] + "_uint8");
                _feature_kernels[2 * i + 1] = CreateKernel("features.cl", names[i] + "_uint16");
            }
        }

        //
        // Neighbourhood filters with one kernel per input bit depth; the size (3, 5 or 7) comes
        // from feature_type. Same flow as FeatureStandardDeviation.
        //
        public VolumeStatus FeatureMin(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            // feature_type must be one of this family's three sizes; MINIMUM_5x5x5, for example,
            // is one step above the base and gives a neighbourhood argument of 3.
            return FeatureNeighbourhood(volume_data, input_buffer, output_buffer, feature_type, FeatureType.MINIMUM_3x3x3, KernelTypes.MINIMUM_UINT8, bricking, host_callback);
        }

        public VolumeStatus FeatureMax(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            return FeatureNeighbourhood(volume_data, input_buffer, output_buffer, feature_type, FeatureType.MAXIMUM_3x3x3, KernelTypes.MAXIMUM_UINT8, bricking, host_callback);
        }

        public VolumeStatus FeatureMean(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            return FeatureNeighbourhood(volume_data, input_buffer, output_buffer, feature_type, FeatureType.MEAN_3x3x3, KernelTypes.MEAN_UINT8, bricking, host_callback);
        }

        public VolumeStatus FeatureLaplacian(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            return FeatureNeighbourhood(volume_data, input_buffer, output_buffer, feature_type, FeatureType.LAPLACE_3x3x3, KernelTypes.LAPLACE_UINT8, bricking, host_callback);
        }

        public VolumeStatus FeatureGradient(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            return FeatureNeighbourhood(volume_data, input_buffer, output_buffer, feature_type, FeatureType.GRADIENT_3x3x3, KernelTypes.GRADIENT_UINT8, bricking, host_callback);
        }

        /// <summary>
        /// Queues the filter of kernel slot kernel_uint8 (its 16-bit kernel in the next slot) and
        /// a read-back of the result. feature_3x3x3 is the family's first size: the next two are
        /// 5x5x5 and 7x7x7, and the kernel gets 1, 3 or 5 as its neighbourhood argument.
        /// </summary>
        private VolumeStatus FeatureNeighbourhood(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, FeatureType feature_3x3x3, KernelTypes kernel_uint8, bool bricking, VolumeDataEventHandler host_callback)
        {
            // dim_x, dim_y, dim_z, neighbours and the 8-bit-output flag, the kernel's arguments 2 to 6
            uint brick_size = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
            // With bricking, each axis covers a brick plus KERNEL_OFFSET voxels of margin on both
            // sides, so a 64-voxel brick with an offset of 2 gives 68. Without it, the whole input
            // buffer is covered.
            uint[] arguments = bricking ? new uint[] { brick_size, brick_size, brick_size, 0, 0 } : new uint[] { input_buffer._size_x, input_buffer._size_y, input_buffer._size_z, 0, 0 };
            // The offset from the family's base is doubled plus one, giving 3x3x3 → 1, 5x5x5 → 3
            // and 7x7x7 → 5. This relies on the three sizes being consecutive FeatureType values.
            arguments[3] = 1 + 2 * (uint)(feature_type - feature_3x3x3);
            arguments[4] = output_buffer._bits_per_sample == 8 ? 1u : 0u;

            cl_kernel kernel = new cl_kernel();
            // Only 8- and 16-bit input selects a kernel, the 16-bit one from the slot after
            // kernel_uint8.
            switch (input_buffer._bits_per_sample)
            {
                case 8:
                    kernel = _feature_kernels[(int)kernel_uint8];
                    break;
                case 16:
                    kernel = _feature_kernels[(int)kernel_uint8 + 1];
                    break;
            }

            cl_context context = new cl_context();
            cl_command_queue queue = new cl_command_queue();
            _compute_context.GetContextAndQueue(ref context, ref queue);

            // clSetKernelArg copies each value when it is set, so the arguments array needs its
            // pin only for these calls. Buffers are passed by the address of their pinned cl_mem
            // handle.
            GCHandle arguments_pin_handle = GCHandle.Alloc(arguments, GCHandleType.Pinned);
            ErrorCode err = Wrapper.clSetKernelArg(kernel, 0, IntPtr.Size, input_buffer._gc_handle.AddrOfPinnedObject());
            err |= Wrapper.clSetKernelArg(kernel, 1, IntPtr.Size, output_buffer._gc_handle.AddrOfPinnedObject());
            for (int i = 0; i < arguments.Length; i++)
            {
                err |= Wrapper.clSetKernelArg(kernel, (uint)(2 + i), sizeof(uint), Marshal.UnsafeAddrOfPinnedArrayElement(arguments, i));
            }
            arguments_pin_handle.Free();

            cl_event[] event_kernel_executed = new cl_event[1];
            cl_event[] event_data_read_to_pinned_host = new cl_event[1];

            // With bricking, the callback appends the result as a packet and counts it; otherwise
            // it only marks the feature. The job exists before enqueueing so that each failure
            // path can release what it holds.
            FeatureComputeJob job = new FeatureComputeJob(volume_data, feature_type, bricking ? new AsyncComputeFeatureJobEventCallback(SetFeaturePacketComputed) : new AsyncComputeFeatureJobEventCallback(SetFeatureComputed), host_callback);

            // The global size is the first three arguments, and no local size is given.
            err = Wrapper.clEnqueueNDRangeKernel(queue, kernel, 3, null, new size_t[3] { arguments[0], arguments[1], arguments[2] }, null, 0, null, event_kernel_executed);
            if (err != ErrorCode.Success)
            {
                UnityEngine.Debug.LogError(err.ToString());
                // The job is never added to _compute_jobs on failure, so its callback never runs.
                job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }
            job.SetTerminationEvent(event_kernel_executed[0]);

            // The read is non-blocking and waits on the kernel's event. Size() bytes reach the
            // output's host array only once the job completes, which is why the result is
            // delivered through the callback.
            err = Wrapper.clEnqueueReadBuffer(queue, output_buffer._cl_buffer, OpenCL.Bool.False, 0, output_buffer.Size(), output_buffer._pointer_array, 1, event_kernel_executed, event_data_read_to_pinned_host);
            if (err != ErrorCode.Success)
            {
                UnityEngine.Debug.LogError(err.ToString());
                job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            // Both events are recorded, so IsComplete waits for the read as well as the kernel.
            job.SetTerminationEvent(event_data_read_to_pinned_host[0]);
            _compute_jobs.Add(job);

            // The flush submits the commands without waiting, and SUCCESS means only that they
            // were queued.
            Wrapper.clFlush(queue);

            return VolumeStatus.SUCCESS;
        }
    }
}
