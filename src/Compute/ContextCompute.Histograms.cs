/*
 * Computes per-channel 1D histograms, 2D joint histograms and histogram stretches of volume data
 * on the GPU through OpenCL, then turns the counts into log-normalized arrays stored on the
 * VolumeData. Each compute method picks a kernel from _histogram_kernels by channel count and bits
 * per sample, copies a zeroed host histogram into a device buffer, sets the kernel arguments,
 * enqueues a 3D range of one work item per voxel and then a blocking read back into the host
 * array. A job holding the device buffers and one of the Set...Computed methods as its callback is
 * added to _compute_jobs. Those callbacks fill the normalized arrays and set flags on the
 * VolumeData that the Get... methods check before copying results out.
 */
using System;
using System.Runtime.InteropServices;

using OpenCL;

using UnityEngine;

using Diva.Utilities;
using Diva.Events;
using Diva.Volume;

using Math = Diva.Utilities.Math;

namespace Diva.Compute {
    public partial class ContextCompute {

        /// <summary>
        /// The histogram argument is replaced with a new array of channels × 2^bits bins, e.g. 2
        /// channels at 16 bits gives 2 × 65536 = 131072 bins, and the caller sees it through ref.
        /// Returns UNSUPPORTED_FORMAT for channel counts outside 1 to 4, UNAVAILABLE when the
        /// kernel or the read cannot be enqueued, and SUCCESS otherwise.
        /// SetFeatureHistogramComputed is the job's callback.
        /// </summary>
        public VolumeStatus ComputeFeatureHistogram(VolumeData volume_data, ref uint[] histogram, ref ComputeBuffer compute_buffer) {

            // The sizes come from the compute buffer, not from volume_data. They are passed as
            // kernel arguments and also form the global work size.
            uint width = compute_buffer._size_x;
            uint height = compute_buffer._size_y;
            uint depth = compute_buffer._size_z;

            // For one or two channels, a bits-per-sample value other than 8 or 16 matches no inner
            // case and leaves this default kernel in place. Only a channel count outside 1 to 4
            // returns UNSUPPORTED_FORMAT.
            cl_kernel kernel = new cl_kernel();

            // The kernel index is the VolumeType value cast to int, so the order of
            // _histogram_kernels follows that enum. Three- and four-channel buffers ignore bits
            // per sample and always use the byte kernels.
            switch(compute_buffer._number_of_channels) {
                case 1:
                    switch(compute_buffer._bits_per_sample) {
                        case 8:
                            kernel = _histogram_kernels[(int)VolumeType.UNSIGNED_BYTE_VOLUME];
                            break;
                        case 16:
                            kernel = _histogram_kernels[(int)VolumeType.UNSIGNED_SHORT_VOLUME];
                            break;
                    }
                    break;
                case 2:
                    switch(compute_buffer._bits_per_sample) {
                        case 8:
                            kernel = _histogram_kernels[(int)VolumeType.RG_BYTE_VOLUME];
                            break;
                        case 16:
                            kernel = _histogram_kernels[(int)VolumeType.RG_SHORT_VOLUME];
                            break;
                    }
                    break;
                case 3:
                    kernel = _histogram_kernels[(int)VolumeType.RGB_BYTE_VOLUME];
                    break;
                case 4:
                    kernel = _histogram_kernels[(int)VolumeType.RGBA_BYTE_VOLUME];
                    break;
                default:
                    Debug.LogError("Error in selecting the histogram kernel.");
                    return VolumeStatus.UNSUPPORTED_FORMAT;
            }

            cl_context context = new cl_context();
            cl_command_queue queue = new cl_command_queue();
            // Every buffer and enqueue below uses the context and queue filled in here from the
            // shared _compute_context.
            _compute_context.GetContextAndQueue(ref context, ref queue);

            // Argument 0 is the address of whatever this handle pins, passed with size
            // IntPtr.Size, which is the form clSetKernelArg takes for a memory object.
            GCHandle compute_buffer_handle = compute_buffer._gc_handle;

            histogram = new uint[compute_buffer._number_of_channels * Math.PowerOf2(compute_buffer._bits_per_sample)];
            // Pinning keeps the address fixed while the buffer creation copies the zeroed array
            // from it and the blocking read later writes the counts back into it.
            GCHandle histogram_handle = GCHandle.Alloc(histogram, GCHandleType.Pinned);
            IntPtr histogram_pointer = histogram_handle.AddrOfPinnedObject();

            ErrorCode status;
            // CL_MEM_COPY_HOST_PTR copies the freshly allocated, all-zero array into the device
            // buffer when it is created, so the kernel starts counting from zero in every bin.
            cl_mem histogram_buffer = Wrapper.clCreateBuffer(context, cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR, sizeof(uint) * histogram.Length, histogram_pointer, out status);
            // The cl_mem handle is itself pinned because clSetKernelArg takes a pointer to the
            // handle value rather than the handle.
            GCHandle histogram_buffer_handle = GCHandle.Alloc(histogram_buffer, GCHandleType.Pinned);

            // Each uint is boxed and pinned to obtain an address, and each is passed with size 4
            // to match a 32-bit kernel parameter.
            GCHandle width_handle = GCHandle.Alloc(width, GCHandleType.Pinned);
            IntPtr width_pointer = width_handle.AddrOfPinnedObject();
            GCHandle height_handle = GCHandle.Alloc(height, GCHandleType.Pinned);
            IntPtr height_pointer = height_handle.AddrOfPinnedObject();
            GCHandle depth_handle = GCHandle.Alloc(depth, GCHandleType.Pinned);
            IntPtr depth_pointer = depth_handle.AddrOfPinnedObject();

            // The volume's pixel padding value becomes kernel argument 4, with a size of 4 bytes.
            GCHandle padding_handle = GCHandle.Alloc(volume_data._pixel_padding_value, GCHandleType.Pinned);
            IntPtr padding_pointer = padding_handle.AddrOfPinnedObject();

            /* Set the different arguments for the kernel */
            status  = Wrapper.clSetKernelArg(kernel, 0, IntPtr.Size, compute_buffer_handle.AddrOfPinnedObject());
            // The argument indices must match the kernel's parameter order: voxel buffer, width,
            // height, depth, padding value, histogram buffer.
            status |= Wrapper.clSetKernelArg(kernel, 1, 4, width_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 2, 4, height_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 3, 4, depth_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 4, 4, padding_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 5, IntPtr.Size, histogram_buffer_handle.AddrOfPinnedObject());

            // OpenCL copies argument values during clSetKernelArg, so these pins can be released
            // before the kernel is enqueued.
            histogram_buffer_handle.Free();
            width_handle.Free();
            height_handle.Free();
            depth_handle.Free();
            padding_handle.Free();

            cl_event[] exec_event = new cl_event[1];

            // The job is created before the enqueue so that each failure path below can call its
            // Cleanup.
            HistogramComputeJob compute_job = new HistogramComputeJob(volume_data, new AsyncComputeJobEventCallback(SetFeatureHistogramComputed), histogram_buffer);

            // The range has three dimensions {width, height, depth} and no local size, so the
            // runtime chooses the work-group size. The wait list is empty, and exec_event[0]
            // receives the kernel's event.
            status = Wrapper.clEnqueueNDRangeKernel(queue, kernel, 3, null, new size_t[] {width, height, depth}, null, 0, null, exec_event);

            // The histogram pin is released here because the read that would otherwise free it is
            // skipped.
            if(status != ErrorCode.Success) {
                Debug.LogError(status.ToString());
                histogram_handle.Free();
                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            // The job receives the kernel event here and the read event below, in the order they
            // were enqueued.
            compute_job.SetTerminationEvent(exec_event[0]);

            cl_event[] read_event_histograms = new cl_event[1];
            // Because the read is CL_BLOCKING, the counts are already in the histogram array when
            // the call returns, so the pin can be released on the next line.
            status = Wrapper.clEnqueueReadBuffer(queue, histogram_buffer, Wrapper.CL_BLOCKING, 0, sizeof(uint) * histogram.Length, histogram_pointer, 0, null, read_event_histograms);
            histogram_handle.Free();

            compute_job.SetTerminationEvent(read_event_histograms[0]);

            // The histogram pin was already freed above, so this failure path only cleans up the
            // job.
            if(status != ErrorCode.Success) {
                Debug.LogError(status.ToString());
                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            // The job is registered only after both the kernel and the read were enqueued
            // successfully.
            _compute_jobs.Add(compute_job);

            /* Check if all the commands have been completed */
            Wrapper.clFinish(queue);
            Wrapper.clFlush(queue);

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Finds the lowest and highest occupied bin of each channel, derives a stretch ratio from
        /// them, and zeroes the histogram. It then runs an equalization kernel given the ratio and
        /// minimum, and reads back both the compute buffer's device contents and the rebuilt
        /// histogram. The histogram must already hold channels × 2^bits counts, because it is
        /// indexed as i × power + j. feature_histogram selects which completion callback the job
        /// gets.
        /// </summary>
        private VolumeStatus StretchHistogram(VolumeData volume_data, ref uint[] histogram, ref ComputeBuffer compute_buffer, bool feature_histogram = false) {

            // The dimensions are converted to int here and serve both as 4-byte kernel arguments
            // and as the global work size.
            int width = (int) compute_buffer._size_x;
            int height = (int) compute_buffer._size_y;
            int depth = (int) compute_buffer._size_z;

            // Bins per channel, e.g. 256 for 8-bit samples and 65536 for 16-bit samples.
            uint power = Math.PowerOf2(compute_buffer._bits_per_sample);

            uint[] min_value = new uint[compute_buffer._number_of_channels];
            uint[] max_value = new uint[compute_buffer._number_of_channels];

            // Each channel's minimum is its first non-empty bin scanning upward. An empty channel
            // keeps the default of 0.
            for(int i = 0; i < compute_buffer._number_of_channels; i++) {
                for(uint j = 0; j < power; j++) {
                    if(histogram[i * power + j] > 0) {
                        min_value[i] = j;
                        break;
                    }
                }
            }

            // The downward scan stops before bin 0, so a channel whose only occupied bin is 0
            // keeps a maximum of 0.
            for(int i = 0; i < compute_buffer._number_of_channels; i++) {
                for(uint j = power - 1; j > 0; j--) {
                    if(histogram[i * power + j] > 0) {
                        max_value[i] = j;
                        break;
                    }
                }
            }

            float[] ratio = new float[compute_buffer._number_of_channels];

            // For example, with 8-bit samples, min 20 and max 220, ratio = 255 / 200 = 1.275. When
            // max is not above min, the ratio falls back to 1.
            for(int i = 0; i < compute_buffer._number_of_channels; i++) {
                ratio[i] = max_value[i] > min_value[i] ? Mathf.Abs((power - 1.0f) / (max_value[i] - min_value[i])) : 1.0f;
            }

            // The histogram is cleared so that the device copy made below starts at zero and the
            // kernel builds the stretched counts from scratch.
            for(int i = 0; i < histogram.Length; i++) {
                histogram[i] = 0;
            }

            cl_kernel kernel = new cl_kernel();

            // Fixed indices are used here: 12 and 13 for 8-bit data with one or two channels, 16
            // and 17 for 16-bit data with one or two channels, and 14 and 15 for three and four
            // channels.
            switch(compute_buffer._number_of_channels) {
                case 1:
                    switch(compute_buffer._bits_per_sample) {
                        case 8:
                            kernel = _histogram_kernels[12];
                            break;
                        case 16:
                            kernel = _histogram_kernels[16];
                            break;
                    }
                    break;
                case 2:
                    switch(compute_buffer._bits_per_sample) {
                        case 8:
                            kernel = _histogram_kernels[13];
                            break;
                        case 16:
                            kernel = _histogram_kernels[17];
                            break;
                    }
                    break;
                case 3:
                    kernel = _histogram_kernels[14];
                    break;
                case 4:
                    kernel = _histogram_kernels[15];
                    break;
                default:
                    Debug.LogError("Error in selecting the histogram equalization kernel.");
                    return VolumeStatus.UNSUPPORTED_FORMAT;
            }

            cl_context context = new cl_context();
            cl_command_queue queue = new cl_command_queue();
            _compute_context.GetContextAndQueue(ref context, ref queue);

            GCHandle compute_buffer_handle = compute_buffer._gc_handle;

            GCHandle histogram_handle = GCHandle.Alloc(histogram, GCHandleType.Pinned);
            IntPtr histogram_pointer = histogram_handle.AddrOfPinnedObject();

            ErrorCode status;
            cl_mem histogram_buffer = Wrapper.clCreateBuffer(context, cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR, sizeof(uint) * histogram.Length, histogram_pointer, out status);
            GCHandle histogram_buffer_handle = GCHandle.Alloc(histogram_buffer, GCHandleType.Pinned);

            // The ratio and minimum arrays are copied into device buffers when the buffers are
            // created, so their host pins can be released once the arguments are set.
            GCHandle ratio_handle = GCHandle.Alloc(ratio, GCHandleType.Pinned);
            IntPtr ratio_pointer = ratio_handle.AddrOfPinnedObject();
            cl_mem ratio_buffer = Wrapper.clCreateBuffer(context, cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR, sizeof(float) * ratio.Length, ratio_pointer, out status);
            GCHandle ratio_buffer_handle = GCHandle.Alloc(ratio_buffer, GCHandleType.Pinned);

            GCHandle min_value_handle = GCHandle.Alloc(min_value, GCHandleType.Pinned);
            IntPtr min_value_pointer = min_value_handle.AddrOfPinnedObject();
            cl_mem min_value_buffer = Wrapper.clCreateBuffer(context, cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR, sizeof(uint) * min_value.Length, min_value_pointer, out status);
            GCHandle min_value_buffer_handle = GCHandle.Alloc(min_value_buffer, GCHandleType.Pinned);

            GCHandle width_handle = GCHandle.Alloc(width, GCHandleType.Pinned);
            IntPtr width_pointer = width_handle.AddrOfPinnedObject();
            GCHandle height_handle = GCHandle.Alloc(height, GCHandleType.Pinned);
            IntPtr height_pointer = height_handle.AddrOfPinnedObject();
            GCHandle depth_handle = GCHandle.Alloc(depth, GCHandleType.Pinned);
            IntPtr depth_pointer = depth_handle.AddrOfPinnedObject();

            /* Set the different arguments for the kernel */
            status  = Wrapper.clSetKernelArg(kernel, 0, IntPtr.Size, compute_buffer_handle.AddrOfPinnedObject());
            // The argument indices must match the kernel's parameter order: voxel buffer, width,
            // height, depth, ratio buffer, minimum buffer, histogram buffer.
            status |= Wrapper.clSetKernelArg(kernel, 1, 4, width_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 2, 4, height_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 3, 4, depth_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 4, IntPtr.Size, ratio_buffer_handle.AddrOfPinnedObject());
            status |= Wrapper.clSetKernelArg(kernel, 5, IntPtr.Size, min_value_buffer_handle.AddrOfPinnedObject());
            status |= Wrapper.clSetKernelArg(kernel, 6, IntPtr.Size, histogram_buffer_handle.AddrOfPinnedObject());

            // All of these values were copied by clSetKernelArg or at buffer creation, so
            // releasing them does not affect the enqueued work.
            histogram_buffer_handle.Free();
            ratio_buffer_handle.Free();
            min_value_buffer_handle.Free();
            ratio_handle.Free();
            min_value_handle.Free();
            width_handle.Free();
            height_handle.Free();
            depth_handle.Free();

            cl_event[] exec_event = new cl_event[1];

            // A false flag gives the job SetHistogramStrechComputed as its callback and a true
            // flag gives it SetFeatureHistogramStrechComputed. Both jobs own the same three device
            // buffers.
            HistogramStretchJob stretch_job = null;

            if(!feature_histogram) {
                stretch_job = new HistogramStretchJob(volume_data, new AsyncComputeJobEventCallback(SetHistogramStrechComputed), histogram_buffer, ratio_buffer, min_value_buffer);
            } 
            else if(feature_histogram == true) {
                stretch_job = new HistogramStretchJob(volume_data, new AsyncComputeJobEventCallback(SetFeatureHistogramStrechComputed), histogram_buffer, ratio_buffer, min_value_buffer);
            }
            
            // The range is the same one-work-item-per-voxel 3D range used in
            // ComputeFeatureHistogram.
            status = Wrapper.clEnqueueNDRangeKernel(queue, kernel, 3, null, new size_t[] {width, height, depth}, null, 0, null, exec_event);

            if(status != ErrorCode.Success) {
                Debug.LogError(status.ToString());
                histogram_handle.Free();
                stretch_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            stretch_job.SetTerminationEvent(exec_event[0]);

            cl_event[] read_event_outputs = new cl_event[1];

            // A blocking read copies compute_buffer.Size() bytes of the device voxel buffer into
            // the buffer's host array before the histogram is read.
            status = Wrapper.clEnqueueReadBuffer(queue, compute_buffer._cl_buffer, Wrapper.CL_BLOCKING, 0, compute_buffer.Size(), compute_buffer._pointer_array, 0, null, read_event_outputs);

            if(status != ErrorCode.Success) {
                Debug.LogError(status.ToString());
                histogram_handle.Free();
                stretch_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            stretch_job.SetTerminationEvent(read_event_outputs[0]);

            // This blocking read fills the host histogram, which is then unpinned. The
            // read_event_outputs array is reused for this read's event.
            status = Wrapper.clEnqueueReadBuffer(queue, histogram_buffer, Wrapper.CL_BLOCKING, 0, sizeof(uint) * histogram.Length, histogram_pointer, 0, null, read_event_outputs);
            histogram_handle.Free();

            if(status != ErrorCode.Success) {
                Debug.LogError(status.ToString());
                stretch_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            // The job is registered only after the kernel and both reads were enqueued
            // successfully.
            _compute_jobs.Add(stretch_job);

            /* Check if all the commands have been completed */
            Wrapper.clFlush(queue);
            // clFinish blocks until every command in the queue has completed before SUCCESS is
            // returned.
            Wrapper.clFinish(queue);

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Reduces the histogram to 256 bins per channel and stores, for each bin, ln(count) /
        /// ln(voxel count) in _normalized_log_histograms. For example, a 64³ volume has 262144
        /// voxels, so normalize ≈ 12.48, and a bin of 1000 maps to about 6.91 / 12.48 ≈ 0.55. An
        /// empty bin gives negative infinity, since Mathf.Log(0) is negative infinity.
        /// </summary>
        private void SetHistogramComputed(VolumeData volume_data) {

            uint num_channels = volume_data._number_of_channels;

            // Dividing by the log of the voxel count maps a bin that holds every voxel to exactly
            // 1.
            float normalize = Mathf.Log(volume_data._width * volume_data._height * volume_data._depth);

            // This path runs only when the array length matches channels × 2^bits. Any other
            // length takes the fallback path below.
            if(volume_data._histograms.Length == (volume_data._number_of_channels * Math.PowerOf2(volume_data._bits_per_sample))) {
                if(volume_data._bits_per_sample == 16) {
                    // Each run of 256 consecutive fine bins is summed into one coarse bin through
                    // i / 256. With two 16-bit channels, fine bins 0 to 255 go to coarse bin 0,
                    // and channel 1's bins from 65536 onward land at coarse bin 256 and up.
                    uint[] aggregate_bins = new uint[256 * num_channels];
                    for(int i = 0; i < 256 * num_channels; i++) {
                        aggregate_bins[i] = 0;
                    }
                    for(int i = 0; i < volume_data._histograms.Length; i++) {
                        aggregate_bins[i / 256] += volume_data._histograms[i];
                    }

                    // When the length already equals 256 × channels, the raw counts are used in
                    // place of the sums.
                    if(volume_data._histograms.Length == 256 * num_channels) {
                        aggregate_bins = volume_data._histograms;
                    }
                        
                    for(int i = 0; i < 256 * num_channels; i++) {
                        volume_data._normalized_log_histograms[i] = Mathf.Log(aggregate_bins[i]) / normalize;
                    }
                }
                else {
                    // With 8-bit samples the array already holds 256 bins per channel, so each bin
                    // is converted directly.
                    for(int i = 0; i < 256 * num_channels; i++) {
                        volume_data._normalized_log_histograms[i] = Mathf.Log(volume_data._histograms[i]) / normalize;
                    }
                }
            }
            else {
                // With any other length, only the first 256 bins are converted, into the first 256
                // output slots.
                for(int i = 0; i < 256; i++) {
                    volume_data._normalized_log_histograms[i] = Mathf.Log(volume_data._histograms[i]) / normalize;
                }
            }

            // This flag is what IsHistogramComputed, checked in GetNormalizedLogHistogram, reports
            // on.
            volume_data.SetHistogramComputed();
        }

        /// <summary>
        /// Applies the same reduction and log normalization as SetHistogramComputed, reading
        /// _feature_histogram and writing _normalized_log_feature_histogram.
        /// ComputeFeatureHistogram uses it as the job's callback.
        /// </summary>
        private void SetFeatureHistogramComputed(VolumeData volume_data) {

            uint num_channels = volume_data._number_of_channels;

            float normalize = Mathf.Log(volume_data._width * volume_data._height * volume_data._depth);

            if(volume_data._feature_histogram.Length == (volume_data._number_of_channels * Math.PowerOf2(volume_data._bits_per_sample))) {
                if(volume_data._bits_per_sample == 16) {
                    uint[] aggregate_bins = new uint[256 * num_channels];
                    for(int i = 0; i < 256 * num_channels; i++) {
                        aggregate_bins[i] = 0;
                    }
                    for(int i = 0; i < volume_data._feature_histogram.Length; i++) {
                        aggregate_bins[i / 256] += volume_data._feature_histogram[i];
                    }

                    if(volume_data._feature_histogram.Length == 256 * num_channels) {
                        aggregate_bins = volume_data._feature_histogram;
                    }

                    for(int i = 0; i < 256 * num_channels; i++) {
                        volume_data._normalized_log_feature_histogram[i] = Mathf.Log(aggregate_bins[i]) / normalize;
                    }
                }
                else {
                    for(int i = 0; i < 256 * num_channels; i++) {
                        volume_data._normalized_log_feature_histogram[i] = Mathf.Log(volume_data._feature_histogram[i]) / normalize;
                    }
                }
            }
            else {
                for(int i = 0; i < 256; i++) {
                    volume_data._normalized_log_feature_histogram[i] = Mathf.Log(volume_data._feature_histogram[i]) / normalize;
                }
            }

            // The feature path sets the same flag as the plain histogram path, so
            // IsHistogramComputed does not distinguish between them.
            volume_data.SetHistogramComputed();
        }

        /// <summary>
        /// Copies 256 normalized log values for one channel into the caller's array. channel must
        /// be 0 to 3 and the array exactly 256 long, otherwise INVALID_PARAMETER is returned. The
        /// plain histogram is read at offset 256 × channel, e.g. channel 2 copies elements 512 to
        /// 767.
        /// </summary>
        public VolumeStatus GetNormalizedLogHistogram(VolumeData volume_data, uint channel, ref float[] histogram, bool feature_histogram = false) {

            if(channel > 3) {
                return VolumeStatus.INVALID_PARAMETER;
            }

            if(histogram.Length != 256) {
                return VolumeStatus.INVALID_PARAMETER;
            }

            // Returns UNAVAILABLE until a completion callback has set the histogram flag.
            if(!volume_data.IsHistogramComputed()) {
                return VolumeStatus.UNAVAILABLE;
            }

            if(!feature_histogram) {
                Array.Copy(volume_data._normalized_log_histograms, 256 * channel, histogram, 0, 256);
            }
            else if(feature_histogram == true) {
                // The feature histogram is always read from offset 0, whatever channel was
                // requested.
                Array.Copy(volume_data._normalized_log_feature_histogram, 0, histogram, 0, 256);
            }
            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Applies the same reduction and log normalization as SetHistogramComputed after a
        /// stretch. StretchHistogram uses it as the callback when feature_histogram is false.
        /// </summary>
        private void SetHistogramStrechComputed(VolumeData volume_data) {

            uint num_channels = volume_data._number_of_channels;

            float normalize = Mathf.Log(volume_data._width * volume_data._height * volume_data._depth);

            if(volume_data._histograms.Length == (volume_data._number_of_channels * Math.PowerOf2(volume_data._bits_per_sample))) {
                if(volume_data._bits_per_sample == 16) {
                    uint[] aggregate_bins = new uint[256 * num_channels];
                    for(int i = 0; i < 256 * num_channels; i++) {
                        aggregate_bins[i] = 0;
                    }
                    for(int i = 0; i < volume_data._histograms.Length; i++) {
                        aggregate_bins[i / 256] += volume_data._histograms[i];
                    }

                    if(volume_data._histograms.Length == 256 * num_channels) {
                        aggregate_bins = volume_data._histograms;
                    }

                    for(int i = 0; i < 256 * num_channels; i++) {
                        volume_data._normalized_log_histograms[i] = Mathf.Log(aggregate_bins[i]) / normalize;
                    }
                }
                else {
                    for(int i = 0; i < 256 * num_channels; i++) {
                        volume_data._normalized_log_histograms[i] = Mathf.Log(volume_data._histograms[i]) / normalize;
                    }
                }
            }
            else {
                for(int i = 0; i < 256; i++) {
                    volume_data._normalized_log_histograms[i] = Mathf.Log(volume_data._histograms[i]) / normalize;
                }
            }

            // Completion is recorded through SetHistogramStretchComputed rather than
            // SetHistogramComputed.
            volume_data.SetHistogramStretchComputed();
        }

        /// <summary>
        /// The feature-histogram counterpart of SetHistogramStrechComputed, used by
        /// StretchHistogram when feature_histogram is true.
        /// </summary>
        private void SetFeatureHistogramStrechComputed(VolumeData volume_data) {

            uint num_channels = volume_data._number_of_channels;

            float normalize = Mathf.Log(volume_data._width * volume_data._height * volume_data._depth);

            if(volume_data._feature_histogram.Length == (volume_data._number_of_channels * Math.PowerOf2(volume_data._bits_per_sample))) {
                if(volume_data._bits_per_sample == 16) {
                    uint[] aggregate_bins = new uint[256 * num_channels];
                    for(int i = 0; i < 256 * num_channels; i++) {
                        aggregate_bins[i] = 0;
                    }
                    for(int i = 0; i < volume_data._feature_histogram.Length; i++) {
                        aggregate_bins[i / 256] += volume_data._feature_histogram[i];
                    }

                    if(volume_data._feature_histogram.Length == 256 * num_channels) {
                        aggregate_bins = volume_data._feature_histogram;
                    }

                    for(int i = 0; i < 256 * num_channels; i++) {
                        volume_data._normalized_log_feature_histogram[i] = Mathf.Log(aggregate_bins[i]) / normalize;
                    }
                }
                else {
                    for(int i = 0; i < 256 * num_channels; i++) {
                        volume_data._normalized_log_feature_histogram[i] = Mathf.Log(volume_data._feature_histogram[i]) / normalize;
                    }
                }
            }
            else {
                for(int i = 0; i < 256; i++) {
                    volume_data._normalized_log_feature_histogram[i] = Mathf.Log(volume_data._feature_histogram[i]) / normalize;
                }
            }
            // Completion is recorded through SetHistogramStretchComputed, the same call the
            // non-feature stretch callback makes.
            volume_data.SetHistogramStretchComputed();
        }

        /// <summary>
        /// Builds a joint histogram of two voxel buffers into volume_data._histogram_2d, with
        /// SetHistogram2DComputed as the job's callback. The work size comes from volume_data's
        /// dimensions rather than from either buffer, and only first_buffer's bit depth selects the
        /// kernel.
        /// </summary>
        public VolumeStatus ComputeHistogram2D(VolumeData volume_data, ComputeBuffer first_buffer, ComputeBuffer second_buffer) {

            uint width = volume_data._width;
            uint height = volume_data._height;
            uint depth = volume_data._depth;

            cl_kernel kernel = new cl_kernel();

            // Index 18 serves 8-bit data and index 19 serves 16-bit data. Any other depth returns
            // before any OpenCL object is created.
            switch(first_buffer._bits_per_sample) {
                case 8:
                    kernel = _histogram_kernels[18];
                    break;
                case 16:
                    kernel = _histogram_kernels[19];
                    break;
                default:
                    Debug.LogError("Error in selecting the histogram kernel.");
                    return VolumeStatus.UNSUPPORTED_FORMAT;
            }

            ErrorCode status = ErrorCode.Success;

            cl_context context = new cl_context();
            cl_command_queue queue = new cl_command_queue();
            _compute_context.GetContextAndQueue(ref context, ref queue);

            GCHandle compute_buffer_handle = first_buffer._gc_handle;
            // The first buffer becomes kernel argument 0 and the second becomes argument 1.
            GCHandle filter_buffer_handle = second_buffer._gc_handle;

            // The existing array is cleared in place, so _histogram_2d keeps its identity and is
            // both the zero source for the device buffer and the target of the read.
            for(int i = 0; i < volume_data._histogram_2d.Length; i++) {
                volume_data._histogram_2d[i] = 0;
            }

            GCHandle histogram_handle = GCHandle.Alloc(volume_data._histogram_2d, GCHandleType.Pinned);
            IntPtr histogram_pointer = histogram_handle.AddrOfPinnedObject();

            cl_mem histogram_buffer = Wrapper.clCreateBuffer(context, cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR, sizeof(uint) * volume_data._histogram_2d.Length, histogram_pointer, out status);
            GCHandle histogram_buffer_handle = GCHandle.Alloc(histogram_buffer, GCHandleType.Pinned);

            GCHandle width_handle = GCHandle.Alloc(width, GCHandleType.Pinned);
            IntPtr width_pointer = width_handle.AddrOfPinnedObject();
            GCHandle height_handle = GCHandle.Alloc(height, GCHandleType.Pinned);
            IntPtr height_pointer = height_handle.AddrOfPinnedObject();
            GCHandle depth_handle = GCHandle.Alloc(depth, GCHandleType.Pinned);
            IntPtr depth_pointer = depth_handle.AddrOfPinnedObject();

            /* Set the different arguments for the kernel */
            status =  Wrapper.clSetKernelArg(kernel, 0, IntPtr.Size, compute_buffer_handle.AddrOfPinnedObject());
            status |= Wrapper.clSetKernelArg(kernel, 1, IntPtr.Size, filter_buffer_handle.AddrOfPinnedObject());
            status |= Wrapper.clSetKernelArg(kernel, 2, 4, width_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 3, 4, height_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 4, 4, depth_pointer);
            status |= Wrapper.clSetKernelArg(kernel, 5, IntPtr.Size, histogram_buffer_handle.AddrOfPinnedObject());

            histogram_buffer_handle.Free();
            width_handle.Free();
            height_handle.Free();
            depth_handle.Free();

            cl_event[] exec_event = new cl_event[1];
            HistogramComputeJob compute_job = new HistogramComputeJob(volume_data, new AsyncComputeJobEventCallback(SetHistogram2DComputed), histogram_buffer);

            status = Wrapper.clEnqueueNDRangeKernel(queue, kernel, 3, null, new size_t[] {width, height, depth}, null, 0, null, exec_event);

            if(status != ErrorCode.Success) {
                Debug.LogError(status.ToString());
                histogram_handle.Free();
                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            compute_job.SetTerminationEvent(exec_event[0]);

            cl_event[] read_event = new cl_event[1];
            // Because the read is blocking, _histogram_2d holds the new counts when it returns,
            // before the pin is released.
            status = Wrapper.clEnqueueReadBuffer(queue, histogram_buffer, Wrapper.CL_BLOCKING, 0, sizeof(uint) * volume_data._histogram_2d.Length, histogram_pointer, 0, null, read_event);
            histogram_handle.Free();

            compute_job.SetTerminationEvent(read_event[0]);

            if(status != ErrorCode.Success) {
                Debug.LogError(status.ToString());
                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            _compute_jobs.Add(compute_job);

            /* Check if all the commands have been completed */
            Wrapper.clFinish(queue);
            Wrapper.clFlush(queue);

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Normalizes the 2D counts by the log of the largest bin rather than the voxel count, so
        /// the fullest bin maps to 1. For example, with a maximum of 5000, normalize ≈ 8.52, and a
        /// bin of 100 maps to 4.61 / 8.52 ≈ 0.54.
        /// </summary>
        private void SetHistogram2DComputed(VolumeData volume_data) {

            uint max_count = 0;
            float normalize;

            for(int i = 0; i < volume_data._histogram_2d.Length; i++) {
                max_count = max_count > volume_data._histogram_2d[i] ? max_count : volume_data._histogram_2d[i];
            }

            normalize = Mathf.Log(max_count);

            float temp = 0.0f;

            for(int i = 0; i < volume_data._histogram_2d.Length; i++) {
                temp = Mathf.Log(volume_data._histogram_2d[i]) / normalize;
                // An empty bin gives Mathf.Log(0) = negative infinity, which stays negative
                // infinity after the division and is stored as 0.
                temp = Single.IsNegativeInfinity(temp) ? 0.0f : temp;
                volume_data._normalized_log_histogram_2d [i] = temp;
            }

            volume_data.SetHistogram2DComputed();
        }

        /// <summary>
        /// Copies the first 65536 (256 × 256) raw counts out of _histogram_2d. Returns
        /// INVALID_PARAMETER for an array of any other length and UNAVAILABLE until the 2D flag is
        /// set.
        /// </summary>
        public VolumeStatus GetHistogram2D(VolumeData volume_data, ref int[] histogram) {

            if(histogram.Length != 65536) {
                return VolumeStatus.INVALID_PARAMETER;
            }

            if(!volume_data.IsHistogram2DComputed()) {
                return VolumeStatus.UNAVAILABLE;
            }

            Array.Copy(volume_data._histogram_2d, histogram, 65536);

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Copies TRANSFER_FUNCTION_WIDTH × TRANSFER_FUNCTION_HEIGHT normalized values, so that
        /// product must not exceed the length of either array. Only the array length is validated
        /// before the copy.
        /// </summary>
        public VolumeStatus GetNormalizedLogHistogram2D(VolumeData volume_data, ref float[] histogram) {

            if(histogram.Length != 65536) {
                Debug.Log(VolumeStatus.INVALID_PARAMETER);
                return VolumeStatus.INVALID_PARAMETER;
            }

            Array.Copy(volume_data._normalized_log_histogram_2d, histogram, Constants.TRANSFER_FUNCTION_WIDTH * Constants.TRANSFER_FUNCTION_HEIGHT);

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Marks the feature type as computed before invoking the host callback, so the callback
        /// already sees the flag. A null callback is skipped.
        /// </summary>
        private void SetFeatureComputed(VolumeData volume_data, FeatureType feature_type, VolumeDataEventHandler host_callback) {
            volume_data.SetFeatureComputed(feature_type);
            if(host_callback != null) {
                host_callback(volume_data);
            }
        }

        /// <summary>
        /// The packet is appended and _number_of_feature_packets is incremented before the
        /// callback runs, so the callback sees both.
        /// </summary>
        private void SetFeaturePacketComputed(VolumeData volume_data, FeatureType feature_type, VolumeDataEventHandler host_callback) {
            AppendFeaturePacket(volume_data, feature_type);
            volume_data.SetFeatureComputed(feature_type);

            // The count goes up by one on each call, alongside the one packet that
            // AppendFeaturePacket added.
            volume_data._number_of_feature_packets = volume_data._number_of_feature_packets + 1;

            if(host_callback != null) {
                host_callback(volume_data);
            }
        }
    }
}
