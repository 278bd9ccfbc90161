// P/Invoke binding to the system OpenCL ICD loader (libOpenCL.so.1); members as this project calls them,
// plus the platform/device/context/program/event calls that setting up a context needs.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenCL
{
    public static unsafe class Wrapper
    {
        private const string Lib = "libOpenCL.so.1";

        /// <summary>Blocking flag for clEnqueueReadBuffer.</summary>
        public const Bool CL_BLOCKING = Bool.TRUE;

        // ---------------------------------------------------------------- native entry points

        [DllImport(Lib, EntryPoint = "clGetPlatformIDs")]
        private static extern int NativeGetPlatformIDs(uint num_entries, IntPtr* platforms, uint* num_platforms);

        [DllImport(Lib, EntryPoint = "clGetDeviceIDs")]
        private static extern int NativeGetDeviceIDs(IntPtr platform, ulong device_type, uint num_entries, IntPtr* devices, uint* num_devices);

        [DllImport(Lib, EntryPoint = "clCreateContext")]
        private static extern IntPtr NativeCreateContext(IntPtr properties, uint num_devices, IntPtr* devices, IntPtr pfn_notify, IntPtr user_data, int* errcode_ret);

        [DllImport(Lib, EntryPoint = "clCreateCommandQueue")]
        private static extern IntPtr NativeCreateCommandQueue(IntPtr context, IntPtr device, ulong properties, int* errcode_ret);

        [DllImport(Lib, EntryPoint = "clCreateProgramWithSource")]
        private static extern IntPtr NativeCreateProgramWithSource(IntPtr context, uint count, IntPtr* strings, UIntPtr* lengths, int* errcode_ret);

        [DllImport(Lib, EntryPoint = "clBuildProgram")]
        private static extern int NativeBuildProgram(IntPtr program, uint num_devices, IntPtr* devices, byte* options, IntPtr pfn_notify, IntPtr user_data);

        [DllImport(Lib, EntryPoint = "clGetProgramBuildInfo")]
        private static extern int NativeGetProgramBuildInfo(IntPtr program, IntPtr device, uint param_name, UIntPtr size, void* value, UIntPtr* size_ret);

        [DllImport(Lib, EntryPoint = "clCreateKernel")]
        private static extern IntPtr NativeCreateKernel(IntPtr program, byte* kernel_name, int* errcode_ret);

        [DllImport(Lib, EntryPoint = "clCreateBuffer")]
        private static extern IntPtr NativeCreateBuffer(IntPtr context, ulong flags, UIntPtr size, IntPtr host_ptr, int* errcode_ret);

        [DllImport(Lib, EntryPoint = "clCreateImage")]
        private static extern IntPtr NativeCreateImage(IntPtr context, ulong flags, cl_image_format* format, cl_image_desc* desc, IntPtr host_ptr, int* errcode_ret);

        [DllImport(Lib, EntryPoint = "clCreateSampler")]
        private static extern IntPtr NativeCreateSampler(IntPtr context, uint normalized_coords, uint addressing_mode, uint filter_mode, int* errcode_ret);

        [DllImport(Lib, EntryPoint = "clSetKernelArg")]
        private static extern int NativeSetKernelArg(IntPtr kernel, uint arg_index, UIntPtr arg_size, IntPtr arg_value);

        [DllImport(Lib, EntryPoint = "clEnqueueNDRangeKernel")]
        private static extern int NativeEnqueueNDRangeKernel(IntPtr queue, IntPtr kernel, uint work_dim, size_t* offset, size_t* global, size_t* local,
            uint num_events, cl_event* wait_list, cl_event* evt);

        [DllImport(Lib, EntryPoint = "clEnqueueReadBuffer")]
        private static extern int NativeEnqueueReadBuffer(IntPtr queue, IntPtr buffer, uint blocking, UIntPtr offset, UIntPtr size, IntPtr ptr,
            uint num_events, cl_event* wait_list, cl_event* evt);

        [DllImport(Lib, EntryPoint = "clEnqueueWriteImage")]
        private static extern int NativeEnqueueWriteImage(IntPtr queue, IntPtr image, uint blocking, size_t* origin, size_t* region,
            UIntPtr row_pitch, UIntPtr slice_pitch, IntPtr ptr, uint num_events, cl_event* wait_list, cl_event* evt);

        [DllImport(Lib, EntryPoint = "clFinish")]
        private static extern int NativeFinish(IntPtr queue);

        [DllImport(Lib, EntryPoint = "clFlush")]
        private static extern int NativeFlush(IntPtr queue);

        [DllImport(Lib, EntryPoint = "clGetEventInfo")]
        private static extern int NativeGetEventInfo(IntPtr evt, uint param_name, UIntPtr size, void* value, UIntPtr* size_ret);

        [DllImport(Lib, EntryPoint = "clReleaseEvent")]
        private static extern int NativeReleaseEvent(IntPtr evt);

        [DllImport(Lib, EntryPoint = "clReleaseMemObject")]
        private static extern int NativeReleaseMemObject(IntPtr mem);

        [DllImport(Lib, EntryPoint = "clReleaseSampler")]
        private static extern int NativeReleaseSampler(IntPtr sampler);

        // ---------------------------------------------------------------- helpers

        private static UIntPtr Size(size_t s)
        {
            return (UIntPtr)(ulong)s;
        }

        private static byte[] Utf8Z(string s)
        {
            // One byte longer than the UTF-8 encoding, and that last byte is never written, so it
            // stays zero and serves as the C terminator; e.g. "abc" becomes 4 bytes.
            byte[] bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
            Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
            return bytes;
        }

        private static string Utf8String(byte[] bytes)
        {
            int n = Array.IndexOf(bytes, (byte)0);
            if (n < 0)
            {
                n = bytes.Length;
            }
            return Encoding.UTF8.GetString(bytes, 0, n);
        }

        private static IntPtr[] Handles(cl_device_id[] devices)
        {
            IntPtr[] handles = new IntPtr[devices.Length];
            for (int i = 0; i < devices.Length; i++)
            {
                handles[i] = devices[i].handle;
            }
            return handles;
        }

        // Stores the event a call returned into evt[0] (evt of length 1, as the callers pass it).
        private static void StoreEvent(cl_event[] evt, cl_event value)
        {
            if (evt != null && evt.Length > 0)
            {
                evt[0] = value;
            }
        }

        private static bool WantsEvent(cl_event[] evt)
        {
            return evt != null && evt.Length > 0;
        }

        // ---------------------------------------------------------------- platforms, devices, contexts

        public static ErrorCode clGetPlatformIDs(uint num_entries, cl_platform_id[] platforms, out uint num_platforms)
        {
            // A null platforms array leaves handles null, and fixed on a null array gives a null
            // pointer, so the library only counts platforms into num_platforms; otherwise every
            // slot of platforms is overwritten afterwards, with zero handles in any slot the
            // library did not fill.
            IntPtr[] handles = platforms == null ? null : new IntPtr[platforms.Length];
            uint n = 0;
            int err;
            fixed (IntPtr* p = handles)
            {
                err = NativeGetPlatformIDs(num_entries, p, &n);
            }
            num_platforms = n;
            if (handles != null)
            {
                for (int i = 0; i < handles.Length; i++)
                {
                    platforms[i].handle = handles[i];
                }
            }
            return (ErrorCode)err;
        }

        public static ErrorCode clGetDeviceIDs(cl_platform_id platform, cl_device_type device_type, uint num_entries, cl_device_id[] devices, out uint num_devices)
        {
            IntPtr[] handles = devices == null ? null : new IntPtr[devices.Length];
            uint n = 0;
            int err;
            fixed (IntPtr* p = handles)
            {
                err = NativeGetDeviceIDs(platform.handle, (ulong)device_type, num_entries, p, &n);
            }
            num_devices = n;
            if (handles != null)
            {
                for (int i = 0; i < handles.Length; i++)
                {
                    devices[i].handle = handles[i];
                }
            }
            return (ErrorCode)err;
        }

        public static cl_context clCreateContext(IntPtr properties, uint num_devices, cl_device_id[] devices, IntPtr pfn_notify, IntPtr user_data, out ErrorCode errcode_ret)
        {
            IntPtr[] handles = Handles(devices);
            int err = 0;
            IntPtr handle;
            fixed (IntPtr* p = handles)
            {
                handle = NativeCreateContext(properties, num_devices, p, pfn_notify, user_data, &err);
            }
            errcode_ret = (ErrorCode)err;
            return new cl_context { handle = handle };
        }

        public static cl_command_queue clCreateCommandQueue(cl_context context, cl_device_id device, cl_command_queue_properties properties, out ErrorCode errcode_ret)
        {
            int err = 0;
            IntPtr handle = NativeCreateCommandQueue(context.handle, device.handle, (ulong)properties, &err);
            errcode_ret = (ErrorCode)err;
            return new cl_command_queue { handle = handle };
        }

        // ---------------------------------------------------------------- programs and kernels

        /// <summary>lengths is not read: every string is taken whole.</summary>
        public static cl_program clCreateProgramWithSource(cl_context context, uint count, string[] strings, size_t[] lengths, out ErrorCode errcode_ret)
        {
            // Each source is copied as UTF-8 into unmanaged memory with a trailing zero, and its
            // byte count, not its char count, goes into sizes. If an allocation throws partway,
            // the later slots are still IntPtr.Zero and the finally loop skips them.
            IntPtr[] sources = new IntPtr[count];
            UIntPtr[] sizes = new UIntPtr[count];
            int err = 0;
            IntPtr handle;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(strings[i]);
                    sources[i] = Marshal.AllocHGlobal(bytes.Length + 1);
                    Marshal.Copy(bytes, 0, sources[i], bytes.Length);
                    Marshal.WriteByte(sources[i], bytes.Length, 0);
                    sizes[i] = (UIntPtr)(ulong)bytes.Length;
                }
                fixed (IntPtr* s = sources)
                {
                    fixed (UIntPtr* l = sizes)
                    {
                        handle = NativeCreateProgramWithSource(context.handle, count, s, l, &err);
                    }
                }
            }
            finally
            {
                for (int i = 0; i < count; i++)
                {
                    if (sources[i] != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(sources[i]);
                    }
                }
            }
            errcode_ret = (ErrorCode)err;
            return new cl_program { handle = handle };
        }

        /// <summary>options may be null.</summary>
        public static ErrorCode clBuildProgram(cl_program program, uint num_devices, cl_device_id[] devices, string options, IntPtr pfn_notify, IntPtr user_data)
        {
            IntPtr[] handles = Handles(devices);
            byte[] opts = options == null ? null : Utf8Z(options);
            fixed (IntPtr* d = handles)
            {
                fixed (byte* o = opts)
                {
                    return (ErrorCode)NativeBuildProgram(program.handle, num_devices, d, o, pfn_notify, user_data);
                }
            }
        }

        /// <summary>CL_PROGRAM_BUILD_LOG as a string.</summary>
        public static ErrorCode clGetProgramBuildInfo(cl_program program, cl_device_id device, cl_program_build_info param, out string value)
        {
            value = null;
            UIntPtr size;
            // The first call passes size zero and a null buffer, so it only reports the needed
            // byte count; an error here leaves value null, which GetProgramBuildLog turns into "".
            int err = NativeGetProgramBuildInfo(program.handle, device.handle, (uint)param, UIntPtr.Zero, null, &size);
            if (err != 0)
            {
                return (ErrorCode)err;
            }
            // One byte beyond the reported size, so the text always has a zero to stop at;
            // Utf8String cuts at the first zero. For example, a reported size of 5 gives a 6-byte
            // buffer. The string is set even when the second call fails, and that call's error is
            // still returned.
            byte[] buffer = new byte[(ulong)size + 1];
            fixed (byte* b = buffer)
            {
                err = NativeGetProgramBuildInfo(program.handle, device.handle, (uint)param, size, b, null);
            }
            value = Utf8String(buffer);
            return (ErrorCode)err;
        }

        /// <summary>The build log of the program for that device ("" if none).</summary>
        public static string GetProgramBuildLog(cl_program program, cl_device_id device)
        {
            string log;
            clGetProgramBuildInfo(program, device, cl_program_build_info.CL_PROGRAM_BUILD_LOG, out log);
            return log ?? "";
        }

        public static cl_kernel clCreateKernel(cl_program program, string kernel_name, out ErrorCode errcode_ret)
        {
            byte[] name = Utf8Z(kernel_name);
            int err = 0;
            IntPtr handle;
            fixed (byte* n = name)
            {
                handle = NativeCreateKernel(program.handle, n, &err);
            }
            errcode_ret = (ErrorCode)err;
            return new cl_kernel { handle = handle };
        }

        public static ErrorCode clSetKernelArg(cl_kernel kernel, uint arg_index, size_t arg_size, IntPtr arg_value)
        {
            return (ErrorCode)NativeSetKernelArg(kernel.handle, arg_index, Size(arg_size), arg_value);
        }

        // ---------------------------------------------------------------- memory objects and samplers

        public static cl_mem clCreateBuffer(cl_context context, cl_mem_flags flags, size_t size, IntPtr host_ptr, out ErrorCode errcode_ret)
        {
            int err = 0;
            IntPtr handle = NativeCreateBuffer(context.handle, (ulong)flags, Size(size), host_ptr, &err);
            errcode_ret = (ErrorCode)err;
            return new cl_mem { mem = handle };
        }

        public static cl_mem clCreateImage(cl_context context, cl_mem_flags flags, ref cl_image_format image_format, ref cl_image_desc image_desc, IntPtr host_ptr, out ErrorCode errcode_ret)
        {
            int err = 0;
            IntPtr handle;
            fixed (cl_image_format* f = &image_format)
            {
                fixed (cl_image_desc* d = &image_desc)
                {
                    handle = NativeCreateImage(context.handle, (ulong)flags, f, d, host_ptr, &err);
                }
            }
            errcode_ret = (ErrorCode)err;
            return new cl_mem { mem = handle };
        }

        /// <summary>normalized_coords: 1 (true) or 0 (false), as cl_bool.</summary>
        public static cl_sampler clCreateSampler(cl_context context, uint normalized_coords, cl_addressing_mode addressing_mode, cl_filter_mode filter_mode, out ErrorCode errcode_ret)
        {
            int err = 0;
            IntPtr handle = NativeCreateSampler(context.handle, normalized_coords, (uint)addressing_mode, (uint)filter_mode, &err);
            errcode_ret = (ErrorCode)err;
            return new cl_sampler { handle = handle };
        }

        // ---------------------------------------------------------------- enqueue

        /// <summary>evt: null, or an array whose element 0 receives the command's event.</summary>
        public static ErrorCode clEnqueueNDRangeKernel(cl_command_queue command_queue, cl_kernel kernel, uint work_dim,
            size_t[] global_work_offset, size_t[] global_work_size, size_t[] local_work_size,
            uint num_events_in_wait_list, cl_event[] event_wait_list, cl_event[] evt)
        {
            // result is handed to the library only when evt has an element, and StoreEvent copies
            // it there whatever err is, so after a failed enqueue evt[0] holds an event whose
            // IsNull is true.
            cl_event result = new cl_event();
            int err;
            fixed (size_t* o = global_work_offset)
            {
                fixed (size_t* g = global_work_size)
                {
                    fixed (size_t* l = local_work_size)
                    {
                        fixed (cl_event* w = event_wait_list)
                        {
                            err = NativeEnqueueNDRangeKernel(command_queue.handle, kernel.handle, work_dim, o, g, l,
                                num_events_in_wait_list, w, WantsEvent(evt) ? &result : null);
                        }
                    }
                }
            }
            StoreEvent(evt, result);
            return (ErrorCode)err;
        }

        public static ErrorCode clEnqueueReadBuffer(cl_command_queue command_queue, cl_mem buffer, Bool blocking_read,
            size_t offset, size_t size, IntPtr ptr, uint num_events_in_wait_list, cl_event[] event_wait_list, cl_event[] evt)
        {
            cl_event result = new cl_event();
            int err;
            fixed (cl_event* w = event_wait_list)
            {
                err = NativeEnqueueReadBuffer(command_queue.handle, buffer.mem, (uint)blocking_read, Size(offset), Size(size), ptr,
                    num_events_in_wait_list, w, WantsEvent(evt) ? &result : null);
            }
            StoreEvent(evt, result);
            return (ErrorCode)err;
        }

        /// <summary>blocking_write: 1 (blocking) or 0, as cl_bool.</summary>
        public static ErrorCode clEnqueueWriteImage(cl_command_queue command_queue, cl_mem image, uint blocking_write,
            size_t[] origin, size_t[] region, size_t input_row_pitch, size_t input_slice_pitch, IntPtr ptr,
            uint num_events_in_wait_list, cl_event[] event_wait_list, cl_event[] evt)
        {
            cl_event result = new cl_event();
            int err;
            fixed (size_t* o = origin)
            {
                fixed (size_t* r = region)
                {
                    fixed (cl_event* w = event_wait_list)
                    {
                        err = NativeEnqueueWriteImage(command_queue.handle, image.mem, blocking_write, o, r,
                            Size(input_row_pitch), Size(input_slice_pitch), ptr, num_events_in_wait_list, w, WantsEvent(evt) ? &result : null);
                    }
                }
            }
            StoreEvent(evt, result);
            return (ErrorCode)err;
        }

        public static ErrorCode clFinish(cl_command_queue command_queue)
        {
            return (ErrorCode)NativeFinish(command_queue.handle);
        }

        public static ErrorCode clFlush(cl_command_queue command_queue)
        {
            return (ErrorCode)NativeFlush(command_queue.handle);
        }

        // ---------------------------------------------------------------- events

        /// <summary>An int-valued event property (e.g. CL_EVENT_COMMAND_EXECUTION_STATUS).</summary>
        public static ErrorCode clGetEventInfo(cl_event evt, cl_event_info param, out int value)
        {
            int v = 0;
            // Exactly sizeof(int), 4 bytes, is offered for the property; on failure v stays 0 and
            // value is 0.
            int err = NativeGetEventInfo(evt.handle, (uint)param, (UIntPtr)sizeof(int), &v, null);
            value = v;
            return (ErrorCode)err;
        }

        /// <summary>
        /// CL_EVENT_COMMAND_EXECUTION_STATUS: 0 complete, 1 running, 2 submitted, 3 queued; a negative
        /// value is the command's error, or the query's error (e.g. InvalidEvent for a null event).
        /// </summary>
        public static int GetEventStatus(cl_event evt)
        {
            int status;
            ErrorCode err = clGetEventInfo(evt, cl_event_info.CL_EVENT_COMMAND_EXECUTION_STATUS, out status);
            // A failed query is folded into the negative range, so a caller cannot tell a command
            // error from a query error by the number alone.
            return err == ErrorCode.Success ? status : (int)err;
        }

        public static ErrorCode clReleaseEvent(cl_event evt)
        {
            return (ErrorCode)NativeReleaseEvent(evt.handle);
        }

        // ---------------------------------------------------------------- release

        public static ErrorCode clReleaseMemObject(cl_mem memobj)
        {
            return (ErrorCode)NativeReleaseMemObject(memobj.mem);
        }

        public static ErrorCode clReleaseSampler(cl_sampler sampler)
        {
            return (ErrorCode)NativeReleaseSampler(sampler.handle);
        }
    }
}
