/*
 * Queues OpenCL neighbourhood-statistic kernels (standard deviation, median and entropy) over
 * either a whole volume buffer or one padded brick, and reads the 3D result back to host memory
 * without blocking. Each feature method picks a kernel from the window size and the input sample
 * width, pins its scalar arguments, enqueues the kernel, then enqueues a read that waits on the
 * kernel's event. It then registers a FeatureComputeJob, tied to the read event, whose callback
 * depends on the bricking flag, and flushes the queue. ComputeFeaturePacket builds the brick input
 * and 8-bit output buffers on volume_data, sends the requested feature to its method with bricking
 * on, and waits for the queue before deleting both buffers. AppendFeaturePacket copies whatever
 * _brick_feature_data holds at call time into the volume's feature packet.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;
using OpenCL;
using Diva.Volume;
using Diva.Events;
using System.Diagnostics;

namespace Diva.Compute{
	public partial class ContextCompute {

		/// <summary>
		/// Queues a standard-deviation kernel over input_buffer and a non-blocking read of its
		/// result into output_buffer. Returns SUCCESS once both are queued and flushed, not once
		/// they finish; returns UNAVAILABLE if either enqueue fails.
		/// </summary>
		public VolumeStatus FeatureStandardDeviation(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
		{
			// These sizes set both the kernel's dimension arguments and the global work size, so
			// they must match the voxel layout of input_buffer.
			uint brick_size_x, brick_size_y, brick_size_z;
			// Without bricking the whole buffer is processed; with bricking the grid is a cube of
			// brick size plus a KERNEL_OFFSET border on each side, e.g. a brick size of 32 with an
			// offset of 1 gives 34 per axis.
			if(!bricking){
				brick_size_x = input_buffer._size_x;
				brick_size_y = input_buffer._size_y;
				brick_size_z = input_buffer._size_z;
			}else{
				brick_size_x = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
				brick_size_y = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
				brick_size_z = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
			}
			// The flag is 1 only for an 8-bit output buffer. It is passed as the last kernel
			// argument.
			int output_buffer_is_8_bits = output_buffer._bits_per_sample == 8 ? 1 : 0;

			// One kernel serves all three window sizes for a given width; the window is passed
			// separately as argument 5. Only 8- and 16-bit input select a kernel here.
			cl_kernel kernel = new cl_kernel();
			switch(input_buffer._bits_per_sample){
				case 8:
					kernel = _feature_kernels[(int)KernelTypes.STDDEV_3x3x3];
					break;
				case 16:
					kernel = _feature_kernels[(int)KernelTypes.STDDEV_3x3x3_16bit];
					break;
			}

			// The value sent to the kernel is 1, 3 or 5 for the 3x3x3, 5x5x5 and 7x7x7 windows;
			// any other feature type leaves it at 0.
			uint neighbours = 0;
			switch(feature_type){
				case FeatureType.STDDEV_3x3x3:
					neighbours = 1;
					break;
				case FeatureType.STDDEV_5x5x5:
					neighbours = 3;
					break;
				case FeatureType.STDDEV_7x7x7:
					neighbours = 5;
					break;
			}
			
			ErrorCode err;
			cl_context context = new cl_context();
			cl_command_queue queue = new cl_command_queue();
			// Both are filled by reference; only the queue is used below.
			_compute_context.GetContextAndQueue(ref context, ref queue);

			// These handles belong to the ComputeBuffers and are only read here, unlike the scalar
			// handles below, which this method allocates and frees.
			System.Runtime.InteropServices.GCHandle gc_handle_input_buffer = input_buffer._gc_handle;
			System.Runtime.InteropServices.GCHandle gc_handle_output_buffer = output_buffer._gc_handle;
			// Each scalar is boxed and pinned so clSetKernelArg receives a fixed address for it.
			System.Runtime.InteropServices.GCHandle brick_size_x_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_x, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_x_pt = brick_size_x_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle brick_size_y_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_y, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_y_pt = brick_size_y_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle brick_size_z_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_z, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_z_pt = brick_size_z_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle output_buffer_is_8_bits_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(output_buffer_is_8_bits, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr output_buffer_is_8_bits_pt = output_buffer_is_8_bits_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle n_neighbours_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(neighbours, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr n_neighbours_pt = n_neighbours_pin_handle.AddrOfPinnedObject();
			
			// Argument indices must match the kernel's parameter order: input, output, the three
			// sizes, the window value, then the 8-bit flag. Failures from the individual calls are
			// OR-ed into err.
			err = Wrapper.clSetKernelArg(kernel, 0, IntPtr.Size, gc_handle_input_buffer.AddrOfPinnedObject());
			err |= Wrapper.clSetKernelArg(kernel, 1, IntPtr.Size, gc_handle_output_buffer.AddrOfPinnedObject());
			err |= Wrapper.clSetKernelArg(kernel, 2, sizeof(uint), brick_size_x_pt);
			err |= Wrapper.clSetKernelArg(kernel, 3, sizeof(uint), brick_size_y_pt);
			err |= Wrapper.clSetKernelArg(kernel, 4, sizeof(uint), brick_size_z_pt);
			err |= Wrapper.clSetKernelArg(kernel, 5, sizeof(uint), n_neighbours_pt);
			err |= Wrapper.clSetKernelArg(kernel, 6, sizeof(uint), output_buffer_is_8_bits_pt);

			// clSetKernelArg copies the value it is given, so the pins can be released before the
			// kernel is enqueued.
			brick_size_x_pin_handle.Free();
			brick_size_y_pin_handle.Free();
			brick_size_z_pin_handle.Free();
			n_neighbours_pin_handle.Free();
			output_buffer_is_8_bits_pin_handle.Free();

			// Each single-element array receives the event that OpenCL returns for one enqueued
			// command.
			cl_event[] event_kernel_executed = new cl_event[1];
			cl_event[] event_data_read_to_pinned_host = new cl_event[1];

			// With bricking the job reports through SetFeaturePacketComputed, otherwise through
			// SetFeatureComputed; host_callback is carried along in either case.
			FeatureComputeJob job = new FeatureComputeJob(volume_data, feature_type, bricking ? new AsyncComputeFeatureJobEventCallback(SetFeaturePacketComputed) : new AsyncComputeFeatureJobEventCallback(SetFeatureComputed), host_callback);
						
			// A 3D range with one work item per voxel, e.g. 34 x 34 x 34 = 39304 items; the null
			// local size leaves the work-group shape to the runtime.
			err = Wrapper.clEnqueueNDRangeKernel(queue, kernel, 3, null, new size_t[3]{brick_size_x, brick_size_y, brick_size_z}, null, 0, null, event_kernel_executed);

			// On failure the job is cleaned up and never added to _compute_jobs, so neither
			// callback runs for it.
			if(err != ErrorCode.Success)
			{
				UnityEngine.Debug.LogError(err.ToString());
				job.Cleanup();
				return VolumeStatus.UNAVAILABLE;
			}
			job.SetTerminationEvent(event_kernel_executed[0]);

			// The read is non-blocking and waits on the kernel event. It copies
			// output_buffer.Size() bytes into _pointer_array, which must stay valid until the read
			// event completes.
			err |= Wrapper.clEnqueueReadBuffer(queue, output_buffer._cl_buffer, OpenCL.Bool.False, 0, output_buffer.Size(), output_buffer._pointer_array, 1, event_kernel_executed, event_data_read_to_pinned_host);

			if(err != ErrorCode.Success)
			{
				UnityEngine.Debug.LogError(err.ToString());
				job.Cleanup();
				return VolumeStatus.UNAVAILABLE;
			}

			// The job is marked finished by the read event, after the kernel event. Its callback
			// therefore runs only once the results are on the host.
			job.SetTerminationEvent(event_data_read_to_pinned_host[0]);
			// Only jobs whose kernel and read were both queued reach this list.
			_compute_jobs.Add(job);
			
			// clFlush sends the queued commands to the device without waiting for them; callers
			// that free the buffers must wait first, as ComputeFeaturePacket does with clFinish.
			Wrapper.clFlush(queue);
			
			return VolumeStatus.SUCCESS;
		}

		/// <summary>
		/// Queues a median kernel and a non-blocking read-back, following the same steps as
		/// FeatureStandardDeviation. The window size selects a separate kernel, so no window value
		/// is passed and the kernel takes six arguments.
		/// </summary>
		public VolumeStatus FeatureMedian(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
		{
			// Same grid rule as the standard-deviation path: whole buffer, or brick plus a border
			// on each side.
			uint brick_size_x, brick_size_y, brick_size_z;
			if(!bricking){
				brick_size_x = input_buffer._size_x;
				brick_size_y = input_buffer._size_y;
				brick_size_z = input_buffer._size_z;
			}else{
				brick_size_x = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
				brick_size_y = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
				brick_size_z = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
			}
			// Here the flag is argument 5, because no window argument comes before it.
			int output_buffer_is_8_bits = output_buffer._bits_per_sample == 8 ? 1 : 0;

			cl_kernel kernel = new cl_kernel();
			// The kernel depends on both the window and the input width; only the three median
			// sizes with 8- or 16-bit input select one.
			switch(feature_type){
				case FeatureType.MEDIAN_3x3x3:
					switch(input_buffer._bits_per_sample){
						case 8:
							kernel = _feature_kernels[(int)KernelTypes.MEDIAN_3x3x3];
							break;
						case 16:
							kernel = _feature_kernels[(int)KernelTypes.MEDIAN_3x3x3_16bit];
							break;
					}
					break;
				case FeatureType.MEDIAN_5x5x5:
					switch(input_buffer._bits_per_sample){
						case 8:
							kernel = _feature_kernels[(int)KernelTypes.MEDIAN_5x5x5];
							break;
						case 16:
							kernel = _feature_kernels[(int)KernelTypes.MEDIAN_5x5x5_16bit];
							break;
					}
					break;
				case FeatureType.MEDIAN_7x7x7:
					switch(input_buffer._bits_per_sample){
						case 8:
							kernel = _feature_kernels[(int)KernelTypes.MEDIAN_7x7x7];
							break;
						case 16:
							kernel = _feature_kernels[(int)KernelTypes.MEDIAN_7x7x7_16bit];
							break;
					}
					break;
			}
			
			ErrorCode err;
			cl_context context = new cl_context();
			cl_command_queue queue = new cl_command_queue();
			// Only the queue is used below.
			_compute_context.GetContextAndQueue(ref context, ref queue);

			System.Runtime.InteropServices.GCHandle gc_handle_input_buffer = input_buffer._gc_handle;
			System.Runtime.InteropServices.GCHandle gc_handle_output_buffer = output_buffer._gc_handle;
			System.Runtime.InteropServices.GCHandle brick_size_x_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_x, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_x_pt = brick_size_x_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle brick_size_y_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_y, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_y_pt = brick_size_y_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle brick_size_z_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_z, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_z_pt = brick_size_z_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle output_buffer_is_8_bits_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(output_buffer_is_8_bits, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr output_buffer_is_8_bits_pt = output_buffer_is_8_bits_pin_handle.AddrOfPinnedObject();
			
			// Indices: input, output, the three sizes, then the 8-bit flag.
			err = Wrapper.clSetKernelArg(kernel, 0, IntPtr.Size, gc_handle_input_buffer.AddrOfPinnedObject());
			err |= Wrapper.clSetKernelArg(kernel, 1, IntPtr.Size, gc_handle_output_buffer.AddrOfPinnedObject());
			err |= Wrapper.clSetKernelArg(kernel, 2, sizeof(uint), brick_size_x_pt);
			err |= Wrapper.clSetKernelArg(kernel, 3, sizeof(uint), brick_size_y_pt);
			err |= Wrapper.clSetKernelArg(kernel, 4, sizeof(uint), brick_size_z_pt);
			err |= Wrapper.clSetKernelArg(kernel, 5, sizeof(uint), output_buffer_is_8_bits_pt);

			// Released straight away, because clSetKernelArg has already copied the values.
			brick_size_x_pin_handle.Free();
			brick_size_y_pin_handle.Free();
			brick_size_z_pin_handle.Free();
			output_buffer_is_8_bits_pin_handle.Free();

			cl_event[] event_kernel_executed = new cl_event[1];
			cl_event[] event_data_read_to_pinned_host = new cl_event[1];

			// The bricking flag again chooses between the packet callback and the whole-volume
			// callback.
			FeatureComputeJob job = new FeatureComputeJob(volume_data, feature_type, bricking ? new AsyncComputeFeatureJobEventCallback(SetFeaturePacketComputed) : new AsyncComputeFeatureJobEventCallback(SetFeatureComputed), host_callback);
						
			// One work item per voxel over the full grid; the runtime picks the local size.
			err = Wrapper.clEnqueueNDRangeKernel(queue, kernel, 3, null, new size_t[3]{brick_size_x, brick_size_y, brick_size_z}, null, 0, null, event_kernel_executed);

			if(err != ErrorCode.Success)
			{
				UnityEngine.Debug.LogError(err.ToString());
				job.Cleanup();
				return VolumeStatus.UNAVAILABLE;
			}
			job.SetTerminationEvent(event_kernel_executed[0]);

			// The non-blocking read depends on the kernel event, so it starts only after the
			// median kernel has finished.
			err |= Wrapper.clEnqueueReadBuffer(queue, output_buffer._cl_buffer, OpenCL.Bool.False, 0, output_buffer.Size(), output_buffer._pointer_array, 1, event_kernel_executed, event_data_read_to_pinned_host);

			if(err != ErrorCode.Success)
			{
				UnityEngine.Debug.LogError(err.ToString());
				job.Cleanup();
				return VolumeStatus.UNAVAILABLE;
			}

			// Tying the job to the read event means its callback follows the transfer, not just
			// the kernel.
			job.SetTerminationEvent(event_data_read_to_pinned_host[0]);
			_compute_jobs.Add(job);
			
			// Commands are submitted here, but the method returns before they complete.
			Wrapper.clFlush(queue);
			
			return VolumeStatus.SUCCESS;
		}
		/// <summary>
		/// Queues an entropy kernel and a non-blocking read-back, with the same argument layout and
		/// job handling as FeatureMedian. One kernel exists for each window size and input width.
		/// </summary>
		public VolumeStatus FeatureEntropy(VolumeData volume_data, ComputeBuffer input_buffer, ComputeBuffer output_buffer, FeatureType feature_type, bool bricking, VolumeDataEventHandler host_callback)
		{
			uint brick_size_x, brick_size_y, brick_size_z;
			if(!bricking){
				brick_size_x = input_buffer._size_x;
				brick_size_y = input_buffer._size_y;
				brick_size_z = input_buffer._size_z;
			}else{
				brick_size_x = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
				brick_size_y = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
				brick_size_z = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);
			}
			// Passed as argument 5; it is 1 only when the output stores 8 bits per sample.
			int output_buffer_is_8_bits = output_buffer._bits_per_sample == 8 ? 1 : 0;

			cl_kernel kernel = new cl_kernel();
			// Only the three entropy sizes with 8- or 16-bit input select a kernel.
			switch(feature_type){
				case FeatureType.ENTROPY_3x3x3:
					switch(input_buffer._bits_per_sample){
						case 8:
							kernel = _feature_kernels[(int)KernelTypes.ENTROPY_3x3x3];
							break;
						case 16:
							kernel = _feature_kernels[(int)KernelTypes.ENTROPY_3x3x3_16bit];
							break;
					}
					break;
				case FeatureType.ENTROPY_5x5x5:
					switch(input_buffer._bits_per_sample){
						case 8:
							kernel = _feature_kernels[(int)KernelTypes.ENTROPY_5x5x5];
							break;
						case 16:
							kernel = _feature_kernels[(int)KernelTypes.ENTROPY_5x5x5_16bit];
							break;
					}
					break;
				case FeatureType.ENTROPY_7x7x7:
					switch(input_buffer._bits_per_sample){
						case 8:
							kernel = _feature_kernels[(int)KernelTypes.ENTROPY_7x7x7];
							break;
						case 16:
							kernel = _feature_kernels[(int)KernelTypes.ENTROPY_7x7x7_16bit];
							break;
					}
					break;
			}
			
			ErrorCode err;
			cl_context context = new cl_context();
			cl_command_queue queue = new cl_command_queue();
			_compute_context.GetContextAndQueue(ref context, ref queue);

			System.Runtime.InteropServices.GCHandle gc_handle_input_buffer = input_buffer._gc_handle;
			System.Runtime.InteropServices.GCHandle gc_handle_output_buffer = output_buffer._gc_handle;
			System.Runtime.InteropServices.GCHandle brick_size_x_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_x, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_x_pt = brick_size_x_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle brick_size_y_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_y, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_y_pt = brick_size_y_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle brick_size_z_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(brick_size_z, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr brick_size_z_pt = brick_size_z_pin_handle.AddrOfPinnedObject();
			System.Runtime.InteropServices.GCHandle output_buffer_is_8_bits_pin_handle = System.Runtime.InteropServices.GCHandle.Alloc(output_buffer_is_8_bits, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr output_buffer_is_8_bits_pt = output_buffer_is_8_bits_pin_handle.AddrOfPinnedObject();
			
			// Same six-argument layout as the median kernels.
			err = Wrapper.clSetKernelArg(kernel, 0, IntPtr.Size, gc_handle_input_buffer.AddrOfPinnedObject());
			err |= Wrapper.clSetKernelArg(kernel, 1, IntPtr.Size, gc_handle_output_buffer.AddrOfPinnedObject());
			err |= Wrapper.clSetKernelArg(kernel, 2, sizeof(uint), brick_size_x_pt);
			err |= Wrapper.clSetKernelArg(kernel, 3, sizeof(uint), brick_size_y_pt);
			err |= Wrapper.clSetKernelArg(kernel, 4, sizeof(uint), brick_size_z_pt);
			err |= Wrapper.clSetKernelArg(kernel, 5, sizeof(uint), output_buffer_is_8_bits_pt);

			// Safe to release here, because OpenCL copied the scalar values when each argument was
			// set.
			brick_size_x_pin_handle.Free();
			brick_size_y_pin_handle.Free();
			brick_size_z_pin_handle.Free();
			output_buffer_is_8_bits_pin_handle.Free();

			cl_event[] event_kernel_executed = new cl_event[1];
			cl_event[] event_data_read_to_pinned_host = new cl_event[1];

			// The job is built before enqueueing so that either failure path can call Cleanup on
			// it.
			FeatureComputeJob job = new FeatureComputeJob(volume_data, feature_type, bricking ? new AsyncComputeFeatureJobEventCallback(SetFeaturePacketComputed) : new AsyncComputeFeatureJobEventCallback(SetFeatureComputed), host_callback);
						
			// The global size equals the grid chosen above, one work item per voxel.
			err = Wrapper.clEnqueueNDRangeKernel(queue, kernel, 3, null, new size_t[3]{brick_size_x, brick_size_y, brick_size_z}, null, 0, null, event_kernel_executed);

			if(err != ErrorCode.Success)
			{
				UnityEngine.Debug.LogError(err.ToString());
				job.Cleanup();
				return VolumeStatus.UNAVAILABLE;
			}
			job.SetTerminationEvent(event_kernel_executed[0]);

			// Waits on the kernel event and copies the whole output buffer to its host array
			// without blocking.
			err |= Wrapper.clEnqueueReadBuffer(queue, output_buffer._cl_buffer, OpenCL.Bool.False, 0, output_buffer.Size(), output_buffer._pointer_array, 1, event_kernel_executed, event_data_read_to_pinned_host);

			if(err != ErrorCode.Success)
			{
				UnityEngine.Debug.LogError(err.ToString());
				job.Cleanup();
				return VolumeStatus.UNAVAILABLE;
			}

			// Both enqueues succeeded, so the job is tracked from here on.
			job.SetTerminationEvent(event_data_read_to_pinned_host[0]);
			_compute_jobs.Add(job);
			
			// Submits the kernel and the read; results arrive later through the job callback.
			Wrapper.clFlush(queue);
			
			return VolumeStatus.SUCCESS;
		}
		/// <summary>
		/// Computes one feature for the current brick. It creates the brick input and output
		/// compute buffers, queues the matching feature method with bricking set, then blocks on
		/// the queue and deletes both buffers.
		/// </summary>
		public void ComputeFeaturePacket(VolumeData volume_data, FeatureType feature, VolumeDataEventHandler host_callback){
			// Edge length of the padded brick cube; it must match the size each feature method
			// derives when bricking is true.
			uint brick_size = volume_data._brick_info._brick_size + (uint)(2 * Constants.KERNEL_OFFSET);

			cl_context context = new cl_context();
			cl_command_queue queue = new cl_command_queue();
			_compute_context.GetContextAndQueue(ref context, ref queue);

			ErrorCode err = ErrorCode.Success;
			// Input buffer over _brick_data, using the volume's channel count and sample width. A
			// creation error is only logged and execution continues.
			volume_data._brick_compute_buffer = new ComputeBuffer(brick_size, brick_size, brick_size, volume_data._number_of_channels, volume_data._bits_per_sample, ref volume_data._brick_data, context, ref err);
			if(err != ErrorCode.Success)
				UnityEngine.Debug.Log(err);

			// The output buffer is always 8 bits per sample, so every feature method called below
			// receives an 8-bit flag of 1. err is not reset between the two constructions.
			volume_data._brick_feature_compute_buffer = new ComputeBuffer(brick_size, brick_size, brick_size, volume_data._number_of_channels, 8, ref volume_data._brick_feature_data, context, ref err);
			if(err != ErrorCode.Success)
				UnityEngine.Debug.Log(err);

			// Every branch passes bricking as true, so jobs report through
			// SetFeaturePacketComputed. The returned VolumeStatus is ignored, and a feature type
			// not listed here queues nothing.
			switch(feature){
				// Pixel value takes no window, so the feature type is not passed.
				case FeatureType.PIXEL_VALUE:
					FeaturePixelValue(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, true, host_callback);
					break;
				// All three window sizes of a family go to the same method, which reads the size
				// from the feature argument.
				case FeatureType.MINIMUM_3x3x3:
					FeatureMin(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MINIMUM_5x5x5:
					FeatureMin(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MINIMUM_7x7x7:
					FeatureMin(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MAXIMUM_3x3x3:
					FeatureMax(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MAXIMUM_5x5x5:
					FeatureMax(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MAXIMUM_7x7x7:
					FeatureMax(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MEAN_3x3x3:
					FeatureMean(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MEAN_5x5x5:
					FeatureMean(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MEAN_7x7x7:
					FeatureMean(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.STDDEV_3x3x3:
					FeatureStandardDeviation(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.STDDEV_5x5x5:
					FeatureStandardDeviation(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.STDDEV_7x7x7:
					FeatureStandardDeviation(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.LAPLACE_3x3x3:
					FeatureLaplacian(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.LAPLACE_5x5x5:
					FeatureLaplacian(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.LAPLACE_7x7x7:
					FeatureLaplacian(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.GRADIENT_3x3x3:
					FeatureGradient(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.GRADIENT_5x5x5:
					FeatureGradient(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.GRADIENT_7x7x7:
					FeatureGradient(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.VALUE_M_BLUR_3x3x3:
					FeatureValueMinusBlur(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.VALUE_M_BLUR_5x5x5:
					FeatureValueMinusBlur(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.VALUE_M_BLUR_7x7x7:
					FeatureValueMinusBlur(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.GAUSSIAN_3x3x3:
					FeatureGaussianBlur(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.GAUSSIAN_5x5x5:
					FeatureGaussianBlur(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.GAUSSIAN_7x7x7:
					FeatureGaussianBlur(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				// The median and entropy methods above choose a separate kernel for each window
				// size.
				case FeatureType.MEDIAN_3x3x3:
					FeatureMedian(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MEDIAN_5x5x5:
					FeatureMedian(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.MEDIAN_7x7x7:
					FeatureMedian(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.ENTROPY_3x3x3:
					FeatureEntropy(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.ENTROPY_5x5x5:
					FeatureEntropy(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
				case FeatureType.ENTROPY_7x7x7:
					FeatureEntropy(volume_data, volume_data._brick_compute_buffer, volume_data._brick_feature_compute_buffer, feature, true, host_callback);
					break;
			}
			//Cleanup compute buffers, once the queued kernel and read are done with them
			Wrapper.clFinish(queue);
			// Each check guards a buffer that may already be gone; setting the field to null
			// afterwards stops a later call from deleting it twice.
			if(volume_data._brick_compute_buffer != null){
				volume_data._brick_compute_buffer.Delete();
				volume_data._brick_compute_buffer = null;
			}
			if(volume_data._brick_feature_compute_buffer != null){
				volume_data._brick_feature_compute_buffer.Delete();
				volume_data._brick_feature_compute_buffer = null;
			}
		}
		/// <summary>
		/// Adds the feature bytes of the current brick to the volume's feature packet, tagged with
		/// the given feature type.
		/// </summary>
		public void AppendFeaturePacket(VolumeData volume_data, FeatureType feature){
			//Copy computed brick feature into packet, keyed by feature type
			byte[] brick_feature = new byte[volume_data._brick_feature_data.Length];
			// The copy gets its own array, so later writes to _brick_feature_data, such as the
			// next brick's results, do not change this entry.
			Array.Copy(volume_data._brick_feature_data, brick_feature, volume_data._brick_feature_data.Length);
			// Entries are added in call order, one for each call.
			volume_data._feature_packet.Add(new KeyValuePair<FeatureType, byte[]>(feature, brick_feature));
		}
	}
}
