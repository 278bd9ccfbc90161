/*
 * Runs GPU intensity projections of a volume through OpenCL and returns the finished 256 by 256
 * result. ComputeIntensityProjection checks the parameters and picks a kernel from the table that
 * BuildProjectionKernels fills. It creates the volume's 3D image and transfer-function image array
 * when they are missing, keeping both on the VolumeData for reuse. It then sets fourteen kernel
 * arguments and queues the kernel, followed by a non-blocking read into the volume's pinned
 * projection array. The read's event goes to a ProjectionComputeJob in _compute_jobs, whose
 * callback SetProjectionComputed sets the volume's flag; GetProjection copies the array out only
 * once that flag is set.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenCL;
using System;
using Diva.Util;
using Diva.Volume;

namespace Diva.Compute
{
    //
    // There is one ContextCompute instance that will 
    // - Hold the OpenCL context and queue
    // - Keep track of the compute jobs that are currently running
    //   (one job is a tupple: OpenCL event and callback).
    //
    public partial class ContextCompute {

        /// <summary>
        /// Source of the OpenCL context and command queue that every upload, kernel launch and read
        /// in this class goes through, via GetContextAndQueue.
        /// </summary>
        OpenCLContext _compute_context;

        // This holds all the possible different projection kernel programs for the different enum values.
        OpenCL.cl_kernel[,,] _projection_kernels;
        /// <summary>
        /// Inclusive index ranges that a projection shape must fall in before it is used as the
        /// middle index of _projection_kernels.
        /// </summary>
        int _projection_kind_min_value, _projection_kind_max_value;
        /// <summary>
        /// Inclusive index ranges for the projection type, the last index of _projection_kernels.
        /// </summary>
        int _projection_type_min_value , _projection_type_max_value;

        /// <summary>
        /// Jobs whose OpenCL work is still pending; ComputeIntensityProjection appends one only
        /// after both the kernel and the read-back were queued.
        /// </summary>
        System.Collections.Generic.List<ComputeJob> _compute_jobs;

        //
        // Main public functions: ComputeIntensityProjection, GetProjection
        // These are the main functions that are used to compute the intensity projection and get the projection data.
        //
        public VolumeStatus ComputeIntensityProjection(VolumeData volume_data, ProjectionParameters p)
        {
            // Convert enums to indexes
            int kind = (int)p.shape;
            // The casts make the enum values the direct array indices, so the same layout must
            // hold as in BuildProjectionKernels.
            int type = (int)p.type;
            // Make sure enum values are valid indices.
            if ( kind < _projection_kind_min_value || kind > _projection_kind_max_value) {
                // Rejecting out-of-range values here keeps the later three-index kernel lookup
                // inside the array bounds.
                return VolumeStatus.INVALID_PARAMETER;
            }
            if (type < _projection_type_min_value || type > _projection_type_max_value)
            {
                return VolumeStatus.INVALID_PARAMETER;
            }
            // Give a preliminary error under nonsense parameter settings.
            if(p.min > p.max)
            {
                // Equal min and max pass; only a reversed range is refused.
                return VolumeStatus.INVALID_PARAMETER;
            }

            // Kept as floats because they are passed to the kernel as 4-byte float arguments;
            // their product, 65536, is also the global work size, and GetProjection assumes the
            // same 256 by 256 grid.
            float projection_width = 256f;
            float projection_height = 256f;

            // Get the kernel
            int transfer_function = 0;
            if(p.use_transfer_functions)
            {
                transfer_function = 1;
            }
            // The first index is 0 for the plain kernel and 1 for the transfer-function variant,
            // matching the "_tf" kernels built in BuildProjectionKernels.
            OpenCL.cl_kernel kernel = _projection_kernels[transfer_function, kind, type];

            //=========================================================
            // Upload volume data
            //================================================
            OpenCL.ErrorCode status;
            cl_context context = new cl_context();
            cl_command_queue command_queue = new cl_command_queue();
            _compute_context.GetContextAndQueue(ref context, ref command_queue);

            // Builds the 3D image only on the first call for this volume; later calls return
            // Success without uploading again.
            status = GenerateVolumeComputeImage(volume_data, context, volume_data._image_data);
            if(status != OpenCL.ErrorCode.Success)
            {
                return VolumeStatus.COMPUTE_VOLUME_ALLOCATION_FAILED;
            }

            // Setup kernel function arguments
            GCHandle data_ptr_handle = volume_data._volume_compute_buffer._gc_handle;
            // Argument 0 is a pointer-sized value read from the object that the volume's compute
            // buffer keeps pinned.
            System.IntPtr data_ptr = data_ptr_handle.AddrOfPinnedObject();

            // The 1u argument asks for normalized coordinates; samples outside the volume clamp to
            // the edge and are filtered linearly.
            OpenCL.cl_sampler sampler = OpenCL.Wrapper.clCreateSampler(
                context,
                1u,
                cl_addressing_mode.CL_ADDRESS_CLAMP_TO_EDGE,
                cl_filter_mode.CL_FILTER_LINEAR,
                out status
                );

            // The sampler is pinned so its handle can be passed by address; clSetKernelArg copies
            // argument values at call time, which is why these handles can be freed right after
            // the arguments are set.
            GCHandle sampler_handle = GCHandle.Alloc(sampler, GCHandleType.Pinned);
            System.IntPtr sampler_ptr = sampler_handle.AddrOfPinnedObject();

            GCHandle origin_handle;
            System.IntPtr origin_ptr;
            // Each vector is passed as four floats (16 bytes) with w set to 0.
            AllocVector4(new Vector4(p.origin_x, p.origin_y, p.origin_z, 0.0f), out origin_handle, out origin_ptr);

            GCHandle direction_handle;
            System.IntPtr direction_ptr;
            AllocVector4(new Vector4(p.direction_x, p.direction_y, p.direction_z, 0.0f), out direction_handle, out direction_ptr);

            GCHandle up_handle;
            System.IntPtr up_ptr;
            AllocVector4(new Vector4(p.up_x, p.up_y, p.up_z, 0.0f), out up_handle, out up_ptr);

            GCHandle right_handle;
            System.IntPtr right_ptr;
            AllocVector4(new Vector4(p.right_x, p.right_y, p.right_z, 0.0f), out right_handle, out right_ptr);

            GCHandle view_size_handle;
            System.IntPtr view_size_ptr;
            // Half of the volume scale times the requested scale on each axis; for example a
            // volume scale of 2 with p.scale_x of 1 gives 1.0.
            AllocVector4(new Vector4(
                volume_data._scale_x * p.scale_x / 2.0f,
                volume_data._scale_y * p.scale_y / 2.0f,
                volume_data._scale_z * p.scale_z / 2.0f,
                0.0f
                ),
                out view_size_handle, out view_size_ptr);

            uint number_of_channels = volume_data._number_of_channels;

            OpenCL.cl_mem transfer_function_texture = new OpenCL.cl_mem();
            OpenCL.cl_sampler transfer_function_sampler = new OpenCL.cl_sampler();
            // Reuses the transfer-function image cached on the volume, or creates a zero-filled
            // one; a negative result means the image or its sampler could not be created.
            int result = GenerateTransferFunctionBuffers(volume_data, context, ref transfer_function_texture, ref transfer_function_sampler);
            if(result < 0)
            {
                Debug.LogError("Could not generate transfer function textures");

                // Nothing but the pinned argument handles and the new sampler exists yet, so only
                // those are released on this path.
                sampler_handle.Free();
                origin_handle.Free();
                direction_handle.Free();
                up_handle.Free();
                right_handle.Free();
                view_size_handle.Free();
                OpenCL.Wrapper.clReleaseSampler(sampler);
                
                return VolumeStatus.UNAVAILABLE;
            }
            
            // Pinning a float boxes it, so the pinned address is of a copy of p.min taken here.
            GCHandle min_handle = GCHandle.Alloc(p.min, GCHandleType.Pinned);
            System.IntPtr min_ptr = min_handle.AddrOfPinnedObject();
            GCHandle max_handle = GCHandle.Alloc(p.max, GCHandleType.Pinned);
            System.IntPtr max_ptr = max_handle.AddrOfPinnedObject();

            GCHandle tf_handle = GCHandle.Alloc(transfer_function_texture, GCHandleType.Pinned);
            System.IntPtr tf_ptr = tf_handle.AddrOfPinnedObject();

            GCHandle tf_sampler_handle = GCHandle.Alloc(transfer_function_sampler, GCHandleType.Pinned);
            System.IntPtr tf_sampler_ptr = tf_sampler_handle.AddrOfPinnedObject();
                       
            // The projection array stays pinned across the asynchronous read-back, so this handle
            // is not freed with the others but passed to the job.
            GCHandle interactive_projection_handle = GCHandle.Alloc(volume_data._interactive_projection, GCHandleType.Pinned);
            System.IntPtr interactive_projection_ptr = interactive_projection_handle.AddrOfPinnedObject();

            // The device buffer starts as a copy of the current projection array and is written by
            // the kernel, then read back by the host.
            OpenCL.cl_mem cl_projection_buffer = OpenCL.Wrapper.clCreateBuffer(
                context,
                OpenCL.cl_mem_flags.COPY_HOSTPTR |
                OpenCL.cl_mem_flags.HOST_READ_ONLY |
                 OpenCL.cl_mem_flags.WRITE_ONLY,
                sizeof(float) * volume_data._interactive_projection.Length,
                interactive_projection_ptr,
                out status);
            
            // Pinning the buffer handle lets its value be passed by address as the last kernel
            // argument.
            GCHandle cl_projection_buffer_handle = GCHandle.Alloc(cl_projection_buffer, GCHandleType.Pinned);

            GCHandle pw_handle = GCHandle.Alloc(projection_width, GCHandleType.Pinned);
            System.IntPtr proj_w_ptr = pw_handle.AddrOfPinnedObject();
            GCHandle ph_handle = GCHandle.Alloc(projection_height, GCHandleType.Pinned);
            System.IntPtr proj_h_ptr = ph_handle.AddrOfPinnedObject();

            // Success is 0, so OR-ing the results leaves a nonzero status if any call fails,
            // although the combined value need not equal any single error code.
            status  = OpenCL.Wrapper.clSetKernelArg(kernel, 0, System.IntPtr.Size, data_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 1, System.IntPtr.Size, sampler_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 2, 16, origin_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 3, 16, direction_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 4, 16, up_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 5, 16, right_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 6, 16, view_size_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 7, 4, min_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 8, 4, max_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 9, System.IntPtr.Size, tf_ptr);
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 10, System.IntPtr.Size, tf_sampler_ptr);
            // Float sizes are 4 bytes; handle-type arguments such as images, samplers and buffers
            // use the pointer size.
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 11, 4, pw_handle.AddrOfPinnedObject());
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 12, 4, ph_handle.AddrOfPinnedObject());
            status |= OpenCL.Wrapper.clSetKernelArg(kernel, 13, System.IntPtr.Size, cl_projection_buffer_handle.AddrOfPinnedObject());
            
            // Free some parameters.
            sampler_handle.Free();
            origin_handle.Free();
            direction_handle.Free();
            up_handle.Free();
            right_handle.Free();
            view_size_handle.Free();
            
            // Free minimum and maximum
            min_handle.Free();
            max_handle.Free();
            
            // Free transfer function handle's
            tf_handle.Free();
            tf_sampler_handle.Free();

            pw_handle.Free();
            ph_handle.Free();
            cl_projection_buffer_handle.Free();
            
            // On failure here the job does not exist yet, so the projection handle, sampler and
            // device buffer are released directly.
            if(status != OpenCL.ErrorCode.Success)
            {
                interactive_projection_handle.Free();
                OpenCL.Wrapper.clReleaseSampler(sampler);
                OpenCL.Wrapper.clReleaseMemObject(cl_projection_buffer);
                Debug.LogError("Could not set kernel arguments!");
                return VolumeStatus.INVALID_PARAMETER;
            }

            
            // Actual runs
            cl_event[] h_event = new cl_event[1];
            cl_event[] h_dependency = new cl_event[1];

            // The job receives the sampler and device buffer, so later failure paths call
            // job.Cleanup instead of releasing them here.
            ProjectionComputeJob job = new ProjectionComputeJob(
                volume_data,
                new AsyncComputeJobEventCallback(SetProjectionComputed),
                sampler,
                cl_projection_buffer);
            // The read below goes into the pinned projection array, which the job unpins when it ends.
            job._projection_handle = interactive_projection_handle;
            // Resets the accumulated status so the earlier argument results do not mix into the
            // launch checks below.
            status = ErrorCode.Success;

            if(p.use_transfer_functions)
            {
                // The transfer-function array is pinned only for this write, which is blocking, so
                // the handle can be freed as soon as the call returns.
                GCHandle tf_data_handle = GCHandle.Alloc(p._tf_array, GCHandleType.Pinned);

                // Writes 256 texels for each channel layer; 4096 bytes is 256 RGBA float texels
                // (256 × 4 × 4), the pitch used when the image was created.
                status |= OpenCL.Wrapper.clEnqueueWriteImage(
                    command_queue,
                    transfer_function_texture,
                    1, //blocking
                    new size_t[]{ 0, 0, 0 },
                    new size_t[]{ 256, number_of_channels, 1 },
                    4096,
                    4096,
                    tf_data_handle.AddrOfPinnedObject(),
                    0, null, null
                    );

                tf_data_handle.Free();
            }

            // One-dimensional launch of 65536 work items with a work-group size of 1 and no wait
            // list; h_event receives the kernel's completion event.
            status |= OpenCL.Wrapper.clEnqueueNDRangeKernel(
                command_queue,
                kernel,
                1,
                null,
                new OpenCL.size_t[]{ (uint)(projection_width * projection_height) },
                new OpenCL.size_t[]{ 1 },
                0,
                null,
                h_event
                );

            // Any error from the optional transfer-function write or from the launch lands here,
            // since both were OR-ed into status.
            if(status != OpenCL.ErrorCode.Success)
            {
                Debug.LogError(status);
                Debug.LogError("Could not push projection computation job.");
                interactive_projection_handle.Free();
                job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }
            // The job is first tied to the kernel's event, so it has an event even if queueing the
            // read fails.
            job.SetTerminationEvent(h_event[0]);

            // Non-blocking read of the whole result into the pinned projection array; it waits on
            // the kernel event and reports its own event in h_dependency.
            status = OpenCL.Wrapper.clEnqueueReadBuffer(
                command_queue,
                cl_projection_buffer,
                Bool.False,
                0,
                sizeof(float) * volume_data._interactive_projection.Length,
                interactive_projection_ptr,
                1,
                h_event,
                h_dependency
                );
            if(status != OpenCL.ErrorCode.Success)
            {
                Debug.LogError("Could not push projection computation job.");
                interactive_projection_handle.Free();
                job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }
            // Clearing the flag before the job is stored makes GetProjection return UNAVAILABLE
            // until the job's callback sets it again.
            volume_data.UnsetProjectionComputed();
            // Retied to the read's event, which finishes only after the kernel because the read
            // waits on it.
            job.SetTerminationEvent(h_dependency[0]);
            _compute_jobs.Add(job);

            // Submits the queued commands to the device without waiting for them, so the method
            // returns before the projection exists.
            OpenCL.Wrapper.clFlush(command_queue);
            
            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Copies the latest finished projection into the caller's array; it never waits for a
        /// pending computation.
        /// </summary>
        public VolumeStatus GetProjection(VolumeData volume_data, ref float[] projection)
        {
            int projection_width = 256;
            int projection_height = 256;
            // Four floats for each of the 256 × 256 positions, 262144 floats in all.
            int projection_buffer_size = projection_width * projection_height * 4;

            // The caller must supply an array of exactly this length; it is not resized.
            if (projection.Length != projection_buffer_size)
            {
                return VolumeStatus.INVALID_PARAMETER;
            }

            if (!volume_data.IsProjectionComputed())
            {
                return VolumeStatus.UNAVAILABLE;
            }

            System.Array.Copy(volume_data._interactive_projection, projection, projection_buffer_size);
            return VolumeStatus.SUCCESS;            
        }

        /// <summary>
        /// Callback given to each projection job; it only sets the volume's computed flag that
        /// GetProjection checks.
        /// </summary>
        private void SetProjectionComputed(VolumeData volume_data)
        {
            volume_data.SetProjectionComputed();
        }

        /// <summary>
        /// Pins a boxed copy of the vector; the caller must free the returned handle, which the
        /// projection method does after setting kernel arguments.
        /// </summary>
        private void AllocVector4(Vector4 v, out GCHandle pinned_v, out System.IntPtr pointer)
        {
            pinned_v = GCHandle.Alloc(v, GCHandleType.Pinned);
            pointer = pinned_v.AddrOfPinnedObject();
        }

        // Gets the OpenCL context.
        public OpenCL.cl_context GetContext()
        {
            cl_context context = new cl_context();
            cl_command_queue queue = new cl_command_queue();

            // A nonzero return is only logged, and the context, possibly still the empty default,
            // is returned anyway.
            if (_compute_context.GetContextAndQueue(ref context, ref queue) != 0)
            {
                Debug.Log("Error in OpenCL context retrieval");
            }           
            return context;
        }

        /// <summary>
        /// Releases the image and its sampler and clears the caller's reference; a null image is a
        /// no-op.
        /// </summary>
        private void DeleteImageBuffer(ref ComputeImage compute_image)
        {
            if(compute_image != null)
            {
                OpenCL.Wrapper.clReleaseMemObject(compute_image._cl_image);
                OpenCL.Wrapper.clReleaseSampler(compute_image._cl_sampler);
                compute_image = null;
            }
        }

        /// <summary>
        /// Creates the volume's 3D OpenCL image and stores it on the volume only when none exists
        /// yet; unsupported bit depths return ImageFormatNotSupported.
        /// </summary>
        private OpenCL.ErrorCode GenerateVolumeComputeImage(VolumeData volume_data, cl_context context, byte[] bricks)
        {
            OpenCL.ErrorCode status = ErrorCode.Success;

            if (volume_data._volume_compute_buffer == null)
            {
                // Determine the image format
                cl_channel_order channel_order = cl_channel_order.CL_R;
                cl_channel_type channel_type = cl_channel_type.CL_UNORM_INT8;
                uint num_channels_actual = volume_data._number_of_channels;

                switch(volume_data._bits_per_sample)
                {
                    case 8:
                    channel_type = cl_channel_type.CL_UNORM_INT8;

                    switch (volume_data._number_of_channels)
                    {
                        case 1:
                        channel_order = cl_channel_order.CL_R;
                        break;
                        // pocl has no CL_RG image format: 2 channels are padded to RGBA as 3 are.
                        case 2:
                        case 3:
                        channel_order = cl_channel_order.CL_RGBA;
                        num_channels_actual = 4;
                        break;
                        case 4:
                        channel_order = cl_channel_order.CL_RGBA;
                        num_channels_actual = 4;
                        break;
                    }
                    break;
                    // 16-bit data maps to CL_UNORM_INT16, which the kernel reads as normalized
                    // values.
                    case 16:
                    channel_type = cl_channel_type.CL_UNORM_INT16;

                    switch (volume_data._number_of_channels)
                    {
                        case 1:
                            channel_order = cl_channel_order.CL_R;
                        break;
                        case 2:
                            // pocl has no CL_RG image format: padded to RGBA as 8-bit data is.
                            channel_order = cl_channel_order.CL_RGBA;
                            num_channels_actual = 4;
                        break;
                    }
                    break;
                    default:
                        // Image format not supported
                        return OpenCL.ErrorCode.ImageFormatNotSupported;
                }

                OpenCL.cl_image_format format = new OpenCL.cl_image_format();
                format.image_channel_order = channel_order;
                format.image_channel_data_type = channel_type;

                OpenCL.cl_image_desc description = new OpenCL.cl_image_desc();
                description.image_type = cl_mem_object_type.CL_MEM_OBJECT_IMAGE3D;
                description.image_width = volume_data._width;
                description.image_height = volume_data._height;
                description.image_depth = volume_data._depth;
                description.image_array_size = 1;
                // Bytes per row; for example a width of 100 with 3 channels at 8 bits gives 100 ×
                // 4 × 1 = 400 bytes.
                description.image_row_pitch = volume_data._width * num_channels_actual * (uint)(volume_data._bits_per_sample/8);
                // One slice holds every row of the image, so it is the row pitch times the height.
                description.image_slice_pitch = (uint)description.image_row_pitch * volume_data._height;
                description.num_mip_levels = 0;
                description.num_samples = 0;
                description.buffer = new OpenCL.cl_mem();
                description.buffer.mem = System.IntPtr.Zero;

                if(status == OpenCL.ErrorCode.Success)
                {

                    // The image buffer gets the raw image data along with the descriptor and
                    // format; status reports whether its creation succeeded.
                    volume_data._volume_compute_buffer = new ComputeImageBuffer(
                        volume_data._width, volume_data._height, volume_data._depth,
                        volume_data._number_of_channels, volume_data._bits_per_sample,
                        volume_data._image_data,
                        description,
                        format,
                        context,
                        ref status
                        );
            
                }
            }
            return status;
        }

        /// <summary>
        /// Returns 0 with the cached or new transfer-function image and sampler in the ref
        /// parameters, or -1 if creation fails, in which case nothing is cached.
        /// </summary>
        private int GenerateTransferFunctionBuffers(VolumeData volume_data, cl_context context, ref OpenCL.cl_mem image, ref OpenCL.cl_sampler sampler)
        {
            ComputeImage compute_image;

            if(volume_data._tf_textures_buffer != null)
            {
                compute_image = volume_data._tf_textures_buffer;
                image = compute_image._cl_image;
                sampler = compute_image._cl_sampler;
                return 0;
            }
            else
            {
                // Retrieve generate new transfer function buffers.Determine the image format
                compute_image = new ComputeImage();

                cl_channel_order channel_order = cl_channel_order.CL_RGBA;
                cl_channel_type channel_type = cl_channel_type.CL_FLOAT;
                
                OpenCL.cl_image_format format = new OpenCL.cl_image_format();
                format.image_channel_order = channel_order;
                format.image_channel_data_type = channel_type;

                OpenCL.cl_image_desc description = new OpenCL.cl_image_desc();
                // A 1D image array: one 256-texel RGBA float row per volume channel, filled later
                // by the projection method when transfer functions are used.
                description.image_type = cl_mem_object_type.CL_MEM_OBJECT_IMAGE1D_ARRAY;
                description.image_width = 256;
                description.image_height = 1;
                description.image_depth = 0;
                description.image_array_size = volume_data._number_of_channels;
                // 256 texels × 4 floats × 4 bytes = 4096 bytes, the same pitch used by the later
                // write.
                description.image_row_pitch = 256 * 4 * sizeof(float);
                description.image_slice_pitch = 256 * 4 * sizeof(float);
                description.num_mip_levels = 0;
                description.num_samples = 0;
                description.buffer = new OpenCL.cl_mem();
                description.buffer.mem = System.IntPtr.Zero;

                // A new float array is zeroed, so the image starts with every texel at 0 until
                // real data is written.
                float[] data = new float[volume_data._number_of_channels * 4 * 256];

                GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);

                OpenCL.ErrorCode status;

                OpenCL.cl_mem cl_image = OpenCL.Wrapper.clCreateImage(
                    context,
                    cl_mem_flags.COPY_HOSTPTR |
                    cl_mem_flags.READ_ONLY |
                    cl_mem_flags.HOST_WRITE_ONLY,
                    ref format,
                    ref description,
                    h.AddrOfPinnedObject(),
                    out status
                );
                // COPY_HOSTPTR copies the data during clCreateImage, so the pin can be dropped
                // right after the call.
                h.Free();

                if(status != OpenCL.ErrorCode.Success)
                {
                    Debug.Log(status);
                    return -1;
                }

                // Generate a contained image sampler, of linear type.
                OpenCL.cl_sampler cl_sampler = OpenCL.Wrapper.clCreateSampler(
                    context,
                    1u,
                    cl_addressing_mode.CL_ADDRESS_CLAMP_TO_EDGE,
                    cl_filter_mode.CL_FILTER_LINEAR,
                    out status
                );
                
                if(status != OpenCL.ErrorCode.Success)
                {
                    // The image is released so a failed sampler does not leave an image that is
                    // never cached.
                    OpenCL.Wrapper.clReleaseMemObject(cl_image);
                    return -1;
                }
                
                image = cl_image;
                sampler = cl_sampler;

                compute_image._cl_image = cl_image;
                compute_image._cl_sampler = cl_sampler;

                // Caching on the volume makes later calls take the early-return branch and reuse
                // the same image and sampler.
                volume_data._tf_textures_buffer = compute_image;

                return 0;
            }
        }

        /// <summary>
        /// Fills _projection_kernels[0 without, 1 with transfer functions, shape, type] from
        /// Kernels/projection.cl.
        /// </summary>
        private void BuildProjectionKernels()
        {
            // Enum.GetValues visits every defined shape and type, so each pair gets both a plain
            // kernel and a "_tf" kernel.
            foreach (ProjectionShape shape in Enum.GetValues(typeof(ProjectionShape)))
            {
                foreach (ProjectionType type in Enum.GetValues(typeof(ProjectionType)))
                {
                    // e.g. projection_planar_max, and projection_planar_max_tf with transfer functions
                    string name = ("projection_" + shape + "_" + type).ToLower();
                    // The enum values serve directly as indices here, the same layout
                    // ComputeIntensityProjection uses for its lookup.
                    _projection_kernels[0, (int)shape, (int)type] = CreateKernel("projection.cl", name);
                    _projection_kernels[1, (int)shape, (int)type] = CreateKernel("projection.cl", name + "_tf");
                }
            }
        }
    }
}
