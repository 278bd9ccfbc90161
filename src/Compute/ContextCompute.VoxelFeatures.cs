/*
 * Computes per-voxel image features with OpenCL and then exports or samples the results.
 * ComputeFeature sends each FeatureType to a handler. The handler picks an 8- or 16-bit kernel and
 * sets its arguments. It enqueues the kernel over the whole volume or one padded brick, queues a
 * non-blocking read of the output, and adds a FeatureComputeJob that carries the callback to
 * _compute_jobs. AppendFeature samples a finished feature volume at given voxel positions into a
 * list that starts with labels, and ClearVoxelFeatures resets that list. The two TIFF writers
 * store a feature volume or a brick as a multi-page file, one page per slice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using UnityEngine;
using UnityEngine.UI;

using OpenCL;
using Diva.Events;
using Diva.Volume;
using Diva.Utils;
using LibTiff;
using Wrapper = OpenCL.Wrapper;

namespace Diva.Compute
{
    public partial class ContextCompute
    {
        /// <summary>
        /// Every case passes bricking as false, so each handler covers the whole input buffer and
        /// finishes through SetFeatureComputed. The three window sizes of each filter share one
        /// handler, which reads the size from the feature value. The VolumeStatus that each handler
        /// returns is not passed on, because this method returns nothing.
        /// </summary>
        public void ComputeFeature(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature, VolumeDataEventHandler host_callback)
        {
            switch (feature)
            {
                case FeatureType.PIXEL_VALUE:
                    // PIXEL_VALUE has no window size, so its handler is not given the feature
                    // value.
                    FeaturePixelValue(volume_data, input_buffer, output_buffer, false, host_callback);
                    break;
                case FeatureType.MINIMUM_3x3x3:
                    FeatureMin(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MINIMUM_5x5x5:
                    FeatureMin(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MINIMUM_7x7x7:
                    FeatureMin(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MAXIMUM_3x3x3:
                    FeatureMax(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MAXIMUM_5x5x5:
                    FeatureMax(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MAXIMUM_7x7x7:
                    FeatureMax(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MEAN_3x3x3:
                    FeatureMean(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MEAN_5x5x5:
                    FeatureMean(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MEAN_7x7x7:
                    FeatureMean(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.STDDEV_3x3x3:
                    FeatureStandardDeviation(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.STDDEV_5x5x5:
                    FeatureStandardDeviation(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.STDDEV_7x7x7:
                    FeatureStandardDeviation(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.LAPLACE_3x3x3:
                    FeatureLaplacian(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.LAPLACE_5x5x5:
                    FeatureLaplacian(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.LAPLACE_7x7x7:
                    FeatureLaplacian(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.GRADIENT_3x3x3:
                    FeatureGradient(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.GRADIENT_5x5x5:
                    FeatureGradient(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.GRADIENT_7x7x7:
                    FeatureGradient(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.VALUE_M_BLUR_3x3x3:
                    FeatureValueMinusBlur(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.VALUE_M_BLUR_5x5x5:
                    FeatureValueMinusBlur(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.VALUE_M_BLUR_7x7x7:
                    FeatureValueMinusBlur(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.GAUSSIAN_3x3x3:
                    FeatureGaussianBlur(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.GAUSSIAN_5x5x5:
                    FeatureGaussianBlur(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.GAUSSIAN_7x7x7:
                    FeatureGaussianBlur(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MEDIAN_3x3x3:
                    FeatureMedian(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MEDIAN_5x5x5:
                    FeatureMedian(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.MEDIAN_7x7x7:
                    FeatureMedian(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.ENTROPY_3x3x3:
                    FeatureEntropy(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.ENTROPY_5x5x5:
                    FeatureEntropy(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                case FeatureType.ENTROPY_7x7x7:
                    FeatureEntropy(volume_data, input_buffer, output_buffer, feature, false, host_callback);
                    break;
                default:
                    // For a type with no case, no work is queued, and both buffers are deleted
                    // only when an output buffer was supplied.
                    if (output_buffer != null)
                    {
                        input_buffer.Delete();
                        input_buffer = null;
                        output_buffer.Delete();
                        output_buffer = null;
                    }
                    break;
            }
        }


        /// <summary>
        /// Each call appends one array, parallel to voxels, that holds the current _feature value
        /// at each listed voxel. The first call after the list is null creates the list with labels
        /// as entry 0. The list then reads labels followed by one array per call, in call order.
        /// Labels passed on later calls are not stored.
        /// </summary>
        public void AppendFeature(VolumeData volume_data, FeatureType feature, byte[] labels, Vector3[] voxels)
        {
            if(volume_data._voxel_features_list == null)
            {
                volume_data._voxel_features_list = new List<byte[]>();
                // The list stores labels by reference, unlike the per-call arrays built below.
                volume_data._voxel_features_list.Add(labels);
            }

            // we don't want to capture the reference to feature data
            byte[] voxel_features = new byte[voxels.Length];

            // An entry whose voxel falls outside the volume keeps the array's default value of 0.
            for(int index = 0; index < voxel_features.Length; index++)
            {
                // The casts truncate toward zero, so 2.7 reads voxel 2, and -0.5 becomes 0 and
                // passes the bounds check.
                int x = (int)voxels[index].x;
                int y = (int)voxels[index].y;
                int z = (int)voxels[index].z;

                // The read happens only when all three coordinates lie within [0, size) on their
                // own axis.
                if ((x >= 0 && x < volume_data._width) &&
                    (y >= 0 && y < volume_data._height) &&
                    (z >= 0 && z < volume_data._depth))
                {
                    // The index is row-major with x fastest. In a 100×50 volume, voxel (3, 2, 1)
                    // maps to 3 + 2·100 + 1·5000 = 5203.
                    voxel_features[index] = volume_data._feature[x + y * volume_data._width + z * volume_data._width * volume_data._height];
                }
            }

            volume_data._voxel_features_list.Add(voxel_features);
        }

        /// <summary>
        /// The list is set back to null, not just emptied, so the next AppendFeature builds a fresh
        /// list and stores its labels as entry 0 again.
        /// </summary>
        public void ClearVoxelFeatures(VolumeData volume_data)
        {
            if(volume_data._voxel_features_list != null)
            {
                // Clearing before dropping the reference also empties the list for any other
                // holder of the same list.
                volume_data._voxel_features_list.Clear();
                volume_data._voxel_features_list = null;
            }
        }


        /// <summary>
        /// Writes _feature as an 8-bit, one-sample-per-pixel TIFF with one directory per z slice.
        /// For each slice the file is reopened in libtiff's append mode, the tags are set, height
        /// scanlines are written and the file is closed. A file that already has the same name
        /// therefore gains pages instead of being replaced.
        /// </summary>
        public void SaveFeatureTIFF(VolumeData volume_data, FeatureType feature)
        {
            // variables used by LIBTIFF
            UInt32Field width_field = new UInt32Field
            {
                value = volume_data._width
            };

            UInt32Field height_field = new UInt32Field
            {
                value = volume_data._height
            };

            UInt32Field depth_field = new UInt32Field
            {
                value = volume_data._depth
            };

            UInt16Field bits_per_sample_field = new UInt16Field
            {
                value = 8
            };

            UInt16Field sample_per_pixel = new UInt16Field
            {
                value = 1
            };

            // construct a tiff file name
            string file_name = volume_data._file_path.Substring(0, volume_data._file_path.Length - 4)
                                + " " + feature.ToString() + ".tif";

            // The last four characters of _file_path are cut off as the extension, so the path
            // needs at least four characters; "scan.raw" with MEAN_3x3x3 gives "scan
            // MEAN_3x3x3.tif". One row buffer of width bytes is reused for every scanline.
            byte[] voxels_per_row = new byte[volume_data._width];

            // write all bitmap slices into a tiff file
            for (int k = 0; k < volume_data._depth; k++)
            {
                // Append mode adds a new directory on each pass, so the pages build up in z order,
                // from slice 0 to depth - 1.
                TIFFFile tiff_file = LibTiff.Wrapper.TIFFOpen(file_name, "a");

                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.IMAGEWIDTH,  width_field);
                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.IMAGELENGTH, height_field);
                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.IMAGEDEPTH,  depth_field);
                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.BITSPERSAMPLE, bits_per_sample_field);
                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.SAMPLESPERPIXEL, sample_per_pixel);

                for (int i = 0; i < volume_data._height; i++)
                {
                    // Row i of slice k starts at k·width·height + i·width. For a 100×50 volume,
                    // slice 2 row 3 starts at 10000 + 300 = 10300. Both arrays hold bytes, so
                    // BlockCopy's byte offsets equal element indices.
                    Buffer.BlockCopy(volume_data._feature, (int)(k * volume_data._width * volume_data._height + i * volume_data._width),
                                     voxels_per_row, 0, (int)(volume_data._width));

                    // The copied row is written as scanline i of the current page.
                    LibTiff.Wrapper.TIFFWriteScanline(tiff_file, voxels_per_row, i);
                }

                // Writing the directory before closing completes this slice's page, and the next
                // pass appends the following slice's page.
                LibTiff.Wrapper.TIFFWriteDirectory(tiff_file);
                LibTiff.Wrapper.TIFFClose(tiff_file);
            }
        }


        /// <summary>
        /// Exports pages slice by slice like SaveFeatureTIFF, but reads _brick_feature_data, a cube
        /// whose side is the brick size plus KERNEL_OFFSET on each side. The name has no directory
        /// part, so brick 5 with MEAN_3x3x3 goes to brick_5_MEAN_3x3x3.tif relative to the working
        /// directory.
        /// </summary>
        public void SaveFeaturePacketTIFF(VolumeData volume_data, FeatureType feature)
        {
            // A brick size of 64 with an offset of 3 gives a side of 70. The side serves as the
            // row length, the row count and the slice count.
            int length = (int)(volume_data._brick_info._brick_size + 2 * Constants.KERNEL_OFFSET);
            
            // variables used by LIBTIFF
            UInt32Field width_field = new UInt32Field
            {
                value = (uint)length
            };

            UInt32Field height_field = new UInt32Field
            {
                value = (uint)length
            };

            UInt32Field depth_field = new UInt32Field
            {
                value = (uint)length
            };

            UInt16Field bits_per_sample_field = new UInt16Field
            {
                value = 8
            };

            UInt16Field sample_per_pixel = new UInt16Field
            {
                value = 1
            };

            // construct a tiff file name
            string file_name = string.Format("brick_{0}_{1}.tif", volume_data._brick_data_index, feature.ToString());

            byte[] voxels_per_row = new byte[length];

            // write all bitmap slices into a tiff file
            for (int k = 0; k < length; k++)
            {
                TIFFFile tiff_file = LibTiff.Wrapper.TIFFOpen(file_name, "a");

                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.IMAGEWIDTH, width_field);
                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.IMAGELENGTH, height_field);
                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.IMAGEDEPTH, depth_field);
                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.BITSPERSAMPLE, bits_per_sample_field);
                LibTiff.Wrapper.TIFFSetField(tiff_file, TiffTag.SAMPLESPERPIXEL, sample_per_pixel);

                for (int i = 0; i < length; i++)
                {
                    // Same offset arithmetic with the cube side: for a side of 70, slice 1 row 2
                    // starts at 4900 + 140 = 5040.
                    Buffer.BlockCopy(volume_data._brick_feature_data, k * length * length + i * length,
                        voxels_per_row, 0, length);

                    LibTiff.Wrapper.TIFFWriteScanline(tiff_file, voxels_per_row, i);
                }

                LibTiff.Wrapper.TIFFWriteDirectory(tiff_file);
                LibTiff.Wrapper.TIFFClose(tiff_file);
            }
        }

        /// <summary>
        /// Enqueues the pixel-value kernel over every voxel and returns as soon as the work is
        /// flushed, before any result exists. The output reaches output_buffer._pointer_array
        /// through a non-blocking read, and the registered job carries the callback chosen by
        /// bricking. If either enqueue fails, it logs the error, calls Cleanup on the job and
        /// returns UNAVAILABLE.
        /// </summary>
        public VolumeStatus FeaturePixelValue(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, bool bricking, VolumeDataEventHandler host_callback)
        {
            // feature dim
            uint dim_x, dim_y, dim_z;

            // Without bricking, the grid uses the input buffer's own size. With bricking it is the
            // padded brick cube, the brick side plus KERNEL_OFFSET on both sides in every axis,
            // for example 64 + 2·3 = 70.
            if (!bricking)
            {
                dim_x = input_buffer._size_x;
                dim_y = input_buffer._size_y;
                dim_z = input_buffer._size_z;
            }
            else
            {
                dim_x = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
                dim_y = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
                dim_z = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
            }

            // feature_count
            int feature_count = output_buffer._bits_per_sample == 8 ? 1 : 0;

            // The kernel is chosen by the input's bit depth. feature_count, computed above, is 1
            // only for an 8-bit output and 0 otherwise, and is passed as argument 5.
            cl_kernel kernel = new cl_kernel();

            switch (input_buffer._bits_per_sample)
            {
                case 8:
                    // _feature_kernels is indexed by KernelType, with one kernel per input bit
                    // depth.
                    kernel = _feature_kernels[(int)KernelType.PIXELVALUE_UINT8];
                    break;
                case 16:
                    kernel = _feature_kernels[(int)KernelType.PIXELVALUE_UINT16];
                    break;
            }

            ErrorCode error;
            cl_context compute_context = new cl_context();
            cl_command_queue command_queue = new cl_command_queue();

            // Fills in the context and queue from _compute_context; both enqueues below go to this
            // one queue, so they run in the order queued.
            _compute_context.GetContextAndQueue(ref compute_context, ref command_queue);

            // set kernel parameters

            // input buffer
            GCHandle input_gc_handle = input_buffer._gc_handle;

            // output buffer
            GCHandle output_gc_handle = output_buffer._gc_handle;

            // dim_x
            GCHandle dim_x_gc_handle = GCHandle.Alloc(dim_x, GCHandleType.Pinned);
            // Scalars are pinned so clSetKernelArg can read them by address. OpenCL copies an
            // argument's value during that call, so these handles can be freed as soon as all
            // arguments are set.
            IntPtr dim_x_ptr = dim_x_gc_handle.AddrOfPinnedObject();
            
            // dim_y
            GCHandle dim_y_gc_handle = GCHandle.Alloc(dim_y, GCHandleType.Pinned);
            IntPtr dim_y_ptr = dim_y_gc_handle.AddrOfPinnedObject();

            // dim_z
            GCHandle dim_z_gc_handle = GCHandle.Alloc(dim_z, GCHandleType.Pinned);
            IntPtr dim_z_ptr = dim_z_gc_handle.AddrOfPinnedObject();

            // feature_count
            GCHandle feature_count_gc_handle = GCHandle.Alloc(feature_count, GCHandleType.Pinned);
            IntPtr feature_count_ptr = feature_count_gc_handle.AddrOfPinnedObject();

            // Buffer arguments pass the address from each ComputeBuffer's own handle, with pointer
            // size. Those handles belong to the buffers and are not freed here, unlike the scalar
            // handles.
            error = Wrapper.clSetKernelArg(kernel, 0u, IntPtr.Size, input_gc_handle.AddrOfPinnedObject());
            error |= Wrapper.clSetKernelArg(kernel, 1u, IntPtr.Size, output_gc_handle.AddrOfPinnedObject());
            // The dims are uint but are sent with sizeof(int); both are four bytes.
            error |= Wrapper.clSetKernelArg(kernel, 2u, sizeof(int), dim_x_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 3u, sizeof(int), dim_y_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 4u, sizeof(int), dim_z_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 5u, sizeof(int), feature_count_ptr);

            dim_x_gc_handle.Free();
            dim_y_gc_handle.Free();
            dim_z_gc_handle.Free();
            feature_count_gc_handle.Free();

            // Each new event comes back through element 0 of a one-element array.
            cl_event[] event_kernel_executed = new cl_event[1];
            cl_event[] read_output_buffer_event = new cl_event[1];

            // The cast gives the conditional operator a delegate type, because two bare method
            // groups have no natural type. Bricked runs finish through SetFeaturePacketComputed
            // and whole-volume runs through SetFeatureComputed.
            FeatureComputeJob compute_job = new FeatureComputeJob(volume_data, 
                FeatureType.PIXEL_VALUE, 
                bricking ? SetFeaturePacketComputed : (AsyncComputeFeatureJobEventCallback)SetFeatureComputed, 
                host_callback);

            // queue main kernel
            error = Wrapper.clEnqueueNDRangeKernel(command_queue, kernel, 3, null, new size_t[] { dim_x, dim_y, dim_z }, null, 0, null, event_kernel_executed);
            // The kernel runs once per voxel over a dim_x × dim_y × dim_z grid with no offset, and
            // the local size is left to the implementation. Its event is what the read waits on.
            if (error != ErrorCode.CL_SUCCESS)
            {
                // The error code is logged by name before the job is cleaned up.
                Debug.LogError(error.ToString());

                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }
            compute_job.SetTerminationEvent(event_kernel_executed[0]);
            
            // queue reading feature buffers immediately after the main kernel
            error = Wrapper.clEnqueueReadBuffer(command_queue, output_buffer._cl_buffer, 
                Bool.False,
                0, output_buffer.Size(), output_buffer._pointer_array, 1, event_kernel_executed, read_output_buffer_event);

            // The read waits on exactly one event, the kernel's, and copies output_buffer.Size()
            // bytes from offset 0 into _pointer_array. Bool.False makes the call return without
            // waiting.
            if (error != ErrorCode.CL_SUCCESS)
            {
                Debug.LogError(error.ToString());

                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            // The job ends on the read's event, after the kernel's. Because the read is
            // non-blocking, _pointer_array only holds the result once this event completes.
            compute_job.SetTerminationEvent(read_output_buffer_event[0]);

            // The job is registered only after both commands are queued, so a failed enqueue never
            // leaves it in _compute_jobs.
            _compute_jobs.Add(compute_job);

            // The flush submits the queued kernel and read without waiting for them, so SUCCESS
            // means the work is queued, not finished.
            Wrapper.clFlush(command_queue);

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Follows the same flow as FeaturePixelValue and adds a window side of 3, 5 or 7, a device
        /// buffer of integer weights and the sum of those weights. The weight table comes from
        /// feature_type; the caller does not pass weights.
        /// </summary>
        public VolumeStatus FeatureGaussianBlur(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            // feature dim
            uint dim_x, dim_y, dim_z;

            // Grid dims are worked out as in FeaturePixelValue: the input's own size, or the
            // padded brick side in every axis.
            if(!bricking)
            {
                dim_x = input_buffer._size_x;
                dim_y = input_buffer._size_y;
                dim_z = input_buffer._size_z;
            }
            else
            {
                dim_x = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
                dim_y = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
                dim_z = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
            }

            // feature_count
            int feature_count = output_buffer._bits_per_sample == 8 ? 1 : 0;

            cl_kernel kernel = new cl_kernel();
            
            switch(input_buffer._bits_per_sample)
            {
                case 8:
                    // 8-bit and 16-bit inputs use separate kernels. The output depth reaches the
                    // kernel only through feature_count.
                    kernel = _feature_kernels[(int)KernelType.GAUSSIANBLUR_UINT8];
                    break;
                case 16:
                    kernel = _feature_kernels[(int)KernelType.GAUSSIANBLUR_UINT16];
                    break;
            }

            // kernel dim and pointer
            uint kernel_dim = 0;
            int[] kernel_ptr = null;

            // The window side and the weight table are chosen together from the feature type, so
            // kernel_dim always matches the table sent with it.
            switch (feature_type)
            {
                case FeatureType.GAUSSIAN_3x3x3:
                    kernel_dim = 3;
                    kernel_ptr = _gaussian_kernel_3x3x3;
                    break;
                case FeatureType.GAUSSIAN_5x5x5:
                    kernel_dim = 5;
                    kernel_ptr = _gaussian_kernel_5x5x5;
                    break;
                case FeatureType.GAUSSIAN_7x7x7:
                    kernel_dim = 7;
                    kernel_ptr = _gaussian_kernel_7x7x7;
                    break;
            }

            ErrorCode error;
            cl_context compute_context = new cl_context();
            cl_command_queue command_queue = new cl_command_queue();

            _compute_context.GetContextAndQueue(ref compute_context, ref command_queue);

            // set kernel parameters

            // input buffer
            GCHandle input_gc_handle = input_buffer._gc_handle;

            // output buffer
            GCHandle output_gc_handle = output_buffer._gc_handle;

            // dim_x
            GCHandle dim_x_gc_handle = GCHandle.Alloc(dim_x, GCHandleType.Pinned);
            IntPtr dim_x_ptr = dim_x_gc_handle.AddrOfPinnedObject();
            
            // dim_y
            GCHandle dim_y_gc_handle = GCHandle.Alloc(dim_y, GCHandleType.Pinned);
            IntPtr dim_y_ptr = dim_y_gc_handle.AddrOfPinnedObject();

            // dim_z
            GCHandle dim_z_gc_handle = GCHandle.Alloc(dim_z, GCHandleType.Pinned);
            IntPtr dim_z_ptr = dim_z_gc_handle.AddrOfPinnedObject();

            // feature_count
            GCHandle feature_count_gc_handle = GCHandle.Alloc(feature_count, GCHandleType.Pinned);
            IntPtr feature_count_ptr = feature_count_gc_handle.AddrOfPinnedObject();

            // kernel and kernel_size
            int kernel_size = 0;
            // kernel_size is the sum of all the integer weights and is passed as argument 6.
            // Weights of 1, 2 and 1, for example, would sum to 4.
            for (int i = 0; i < kernel_ptr.Length; i++)
                kernel_size += kernel_ptr[i];

            // create a cl_buffer and write data to it directly
            GCHandle kernel_ptr_gc_handle = GCHandle.Alloc(kernel_ptr, GCHandleType.Pinned);
            // CL_MEM_COPY_HOST_PTR copies the weights into the new buffer when it is created, so
            // the host array needs pinning only for this call. The size is 4 bytes per int weight.
            cl_mem kernel_buffer = Wrapper.clCreateBuffer(compute_context,
                cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR,
                4 * kernel_ptr.Length, kernel_ptr_gc_handle.AddrOfPinnedObject(), out error);
            kernel_ptr_gc_handle.Free();
            // The cl_mem handle is pinned so its address can be passed as argument 7, the same way
            // the input and output buffers are passed.
            GCHandle kernel_buffer_gc_handle = GCHandle.Alloc(kernel_buffer, GCHandleType.Pinned);
            
            // kernel_buffer_size
            GCHandle kernel_dim_gc_handle = GCHandle.Alloc(kernel_dim, GCHandleType.Pinned);
            IntPtr kernel_dim_ptr = kernel_dim_gc_handle.AddrOfPinnedObject();
            
            // kernel_size
            GCHandle kernel_size_gc_handle = GCHandle.Alloc(kernel_size, GCHandleType.Pinned);
            IntPtr kernel_size_ptr = kernel_size_gc_handle.AddrOfPinnedObject();

            // set parameters in order
            error = Wrapper.clSetKernelArg(kernel, 0u, IntPtr.Size, input_gc_handle.AddrOfPinnedObject());
            error |= Wrapper.clSetKernelArg(kernel, 1u, IntPtr.Size, output_gc_handle.AddrOfPinnedObject());
            error |= Wrapper.clSetKernelArg(kernel, 2u, sizeof(int), dim_x_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 3u, sizeof(int), dim_y_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 4u, sizeof(int), dim_z_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 5u, sizeof(int), kernel_dim_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 6u, sizeof(int), kernel_size_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 7u, IntPtr.Size, kernel_buffer_gc_handle.AddrOfPinnedObject());
            error |= Wrapper.clSetKernelArg(kernel, 8u, sizeof(int), feature_count_ptr);

            // All the pinned handles can be freed now because clSetKernelArg has already copied
            // the values. Freeing the weight buffer's handle only unpins the managed copy of the
            // cl_mem and does not release the buffer.
            dim_x_gc_handle.Free();
            dim_y_gc_handle.Free();
            dim_z_gc_handle.Free();
            feature_count_gc_handle.Free();
            kernel_buffer_gc_handle.Free();
            kernel_dim_gc_handle.Free();
            kernel_size_gc_handle.Free();

            cl_event[] event_kernel_executed = new cl_event[1];
            cl_event[] read_output_buffer_event = new cl_event[1];

            FeatureComputeJob compute_job = new FeatureComputeJob(volume_data, 
                feature_type, 
                bricking ? SetFeaturePacketComputed : (AsyncComputeFeatureJobEventCallback)SetFeatureComputed, 
                host_callback);

            // queue main kernel
            error = Wrapper.clEnqueueNDRangeKernel(command_queue, kernel, 3, null, new size_t[] { dim_x, dim_y, dim_z }, null, 0, null, event_kernel_executed);
            // A queued kernel keeps the weight buffer until it has run.
            Wrapper.clReleaseMemObject(kernel_buffer);
            // The release above runs before this check, so the weight buffer is released whether
            // or not the enqueue succeeded.
            if (error != ErrorCode.CL_SUCCESS)
            {
                Debug.LogError(error.ToString());

                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }
            // Uses the same two-event sequence as the pixel-value path: the kernel's event is set
            // now and is replaced by the read's event once the read is queued.
            compute_job.SetTerminationEvent(event_kernel_executed[0]);

            // queue reading feature buffers immediately after the main kernel
            error = Wrapper.clEnqueueReadBuffer(command_queue, output_buffer._cl_buffer,
                Bool.False,
                0, output_buffer.Size(), output_buffer._pointer_array, 1, event_kernel_executed, read_output_buffer_event);

            if (error != ErrorCode.CL_SUCCESS)
            {
                Debug.LogError(error.ToString());

                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            compute_job.SetTerminationEvent(read_output_buffer_event[0]);

            // The job is added only after both enqueues have succeeded.
            _compute_jobs.Add(compute_job);

            // The flush only submits the work; the result is reported later through the registered
            // job.
            Wrapper.clFlush(command_queue);

            return VolumeStatus.SUCCESS;
        }

        /// <summary>
        /// Differs from the Gaussian path only in its kernels and in the VALUE_M_BLUR types it
        /// accepts. It uses the same Gaussian weight tables, so each VALUE_M_BLUR size gets exactly
        /// the weights of the GAUSSIAN type of the same size.
        /// </summary>
        public VolumeStatus FeatureValueMinusBlur(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
        {
            // feature dim
            uint dim_x, dim_y, dim_z;

            // Grid dims come from the same rule as the other handlers: the input's own size, or
            // the padded brick cube.
            if (!bricking)
            {
                dim_x = input_buffer._size_x;
                dim_y = input_buffer._size_y;
                dim_z = input_buffer._size_z;
            }
            else
            {
                dim_x = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
                dim_y = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
                dim_z = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
            }

            // feature_count
            int feature_count = output_buffer._bits_per_sample == 8 ? 1 : 0;

            cl_kernel kernel = new cl_kernel();

            switch(input_buffer._bits_per_sample)
            {
                case 8:
                    // Separate kernels serve 8-bit and 16-bit inputs, and feature_count tells the
                    // kernel whether the output is 8-bit.
                    kernel = _feature_kernels[(int)KernelType.VALUEMINUSBLUR_UINT8];
                    break;
                case 16:
                    kernel = _feature_kernels[(int)KernelType.VALUEMINUSBLUR_UINT16];
                    break;
            }

            // kernel dim and pointer
            uint kernel_dim = 0;
            int[] kernel_ptr = null;

            // Each window size of 3, 5 or 7 maps to the Gaussian table shared with
            // FeatureGaussianBlur, so changing a table changes both features.
            switch (feature_type)
            {
                case FeatureType.VALUE_M_BLUR_3x3x3:
                    kernel_dim = 3;
                    kernel_ptr = _gaussian_kernel_3x3x3;
                    break;
                case FeatureType.VALUE_M_BLUR_5x5x5:
                    kernel_dim = 5;
                    kernel_ptr = _gaussian_kernel_5x5x5;
                    break;
                case FeatureType.VALUE_M_BLUR_7x7x7:
                    kernel_dim = 7;
                    kernel_ptr = _gaussian_kernel_7x7x7;
                    break;
            }

            ErrorCode error;
            cl_context compute_context = new cl_context();
            cl_command_queue command_queue = new cl_command_queue();

            _compute_context.GetContextAndQueue(ref compute_context, ref command_queue);

            // set kernel parameters

            // input buffer
            GCHandle input_gc_handle = input_buffer._gc_handle;

            // output buffer
            GCHandle output_gc_handle = output_buffer._gc_handle;

            // dim_x
            GCHandle dim_x_gc_handle = GCHandle.Alloc(dim_x, GCHandleType.Pinned);
            IntPtr dim_x_ptr = dim_x_gc_handle.AddrOfPinnedObject();

            // dim_y
            GCHandle dim_y_gc_handle = GCHandle.Alloc(dim_y, GCHandleType.Pinned);
            IntPtr dim_y_ptr = dim_y_gc_handle.AddrOfPinnedObject();

            // dim_z
            GCHandle dim_z_gc_handle = GCHandle.Alloc(dim_z, GCHandleType.Pinned);
            IntPtr dim_z_ptr = dim_z_gc_handle.AddrOfPinnedObject();

            // feature_count
            GCHandle feature_count_gc_handle = GCHandle.Alloc(feature_count, GCHandleType.Pinned);
            IntPtr feature_count_ptr = feature_count_gc_handle.AddrOfPinnedObject();

            // kernel and kernel_size
            int kernel_size = 0;
            // The weight sum goes to the kernel as argument 6, as in the Gaussian path.
            for (int i = 0; i < kernel_ptr.Length; i++)
                kernel_size += kernel_ptr[i];

            // create a cl_buffer and write data to it directly
            GCHandle kernel_ptr_gc_handle = GCHandle.Alloc(kernel_ptr, GCHandleType.Pinned);
            // The weights are copied to the device when the buffer is created, so the host table
            // can be unpinned right after.
            cl_mem kernel_buffer = Wrapper.clCreateBuffer(compute_context,
                cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR,
                4 * kernel_ptr.Length, kernel_ptr_gc_handle.AddrOfPinnedObject(), out error);
            kernel_ptr_gc_handle.Free();
            GCHandle kernel_buffer_gc_handle = GCHandle.Alloc(kernel_buffer, GCHandleType.Pinned);

            // kernel_buffer_size
            GCHandle kernel_dim_gc_handle = GCHandle.Alloc(kernel_dim, GCHandleType.Pinned);
            IntPtr kernel_dim_ptr = kernel_dim_gc_handle.AddrOfPinnedObject();

            // kernel_size
            GCHandle kernel_size_gc_handle = GCHandle.Alloc(kernel_size, GCHandleType.Pinned);
            IntPtr kernel_size_ptr = kernel_size_gc_handle.AddrOfPinnedObject();

            // set parameters in order
            error = Wrapper.clSetKernelArg(kernel, 0u, IntPtr.Size, input_gc_handle.AddrOfPinnedObject());
            error |= Wrapper.clSetKernelArg(kernel, 1u, IntPtr.Size, output_gc_handle.AddrOfPinnedObject());
            error |= Wrapper.clSetKernelArg(kernel, 2u, sizeof(int), dim_x_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 3u, sizeof(int), dim_y_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 4u, sizeof(int), dim_z_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 5u, sizeof(int), kernel_dim_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 6u, sizeof(int), kernel_size_ptr);
            error |= Wrapper.clSetKernelArg(kernel, 7u, IntPtr.Size, kernel_buffer_gc_handle.AddrOfPinnedObject());
            error |= Wrapper.clSetKernelArg(kernel, 8u, sizeof(int), feature_count_ptr);

            dim_x_gc_handle.Free();
            dim_y_gc_handle.Free();
            dim_z_gc_handle.Free();
            feature_count_gc_handle.Free();
            kernel_buffer_gc_handle.Free();
            kernel_dim_gc_handle.Free();
            kernel_size_gc_handle.Free();

            cl_event[] event_kernel_executed = new cl_event[1];
            cl_event[] read_output_buffer_event = new cl_event[1];

            FeatureComputeJob compute_job = new FeatureComputeJob(volume_data, 
                feature_type, 
                bricking ? SetFeaturePacketComputed : (AsyncComputeFeatureJobEventCallback)SetFeatureComputed, 
                host_callback);

            // queue main kernel
            error = Wrapper.clEnqueueNDRangeKernel(command_queue, kernel, 3, null, new size_t[] { dim_x, dim_y, dim_z }, null, 0, null, event_kernel_executed);
            // A queued kernel keeps the weight buffer until it has run.
            Wrapper.clReleaseMemObject(kernel_buffer);
            // As in the Gaussian path, the weight buffer is released before this check, whatever
            // the outcome of the enqueue.
            if (error != ErrorCode.CL_SUCCESS)
            {
                Debug.LogError(error.ToString());

                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }
            compute_job.SetTerminationEvent(event_kernel_executed[0]);

            // queue reading feature buffers immediately after the main kernel
            error = Wrapper.clEnqueueReadBuffer(command_queue, output_buffer._cl_buffer,
                Bool.False,
                0, output_buffer.Size(), output_buffer._pointer_array, 1, event_kernel_executed, read_output_buffer_event);

            if (error != ErrorCode.CL_SUCCESS)
            {
                Debug.LogError(error.ToString());

                compute_job.Cleanup();
                return VolumeStatus.UNAVAILABLE;
            }

            // As for the blur, completion is tied to the read of the output, after the kernel.
            compute_job.SetTerminationEvent(read_output_buffer_event[0]);

            // The job is registered only after both enqueues have succeeded.
            _compute_jobs.Add(compute_job);

            // The flush submits the work without waiting, so the returned SUCCESS only means the
            // kernel and the read are queued.
            Wrapper.clFlush(command_queue);

            return VolumeStatus.SUCCESS;
        }
    }
}
