using System;

using OpenCL;

namespace Diva.Compute
{
    /// <summary>
    /// The OpenCL context of the program: the first platform, its first device, and one in-order
    /// command queue that all jobs share.
    /// </summary>
    public class OpenCLContext
    {
        public cl_device_id _device;
        public cl_context _context;
        public cl_command_queue _queue;

        // Success once context and queue exist.
        public ErrorCode _status = ErrorCode.InvalidContext;

        /// <summary>
        /// Creates the context and the queue. Returns 0 on success, else the OpenCL error (also
        /// kept in _status and logged).
        /// </summary>
        public int Create()
        {
            uint count;
            cl_platform_id[] platforms = new cl_platform_id[1];
            cl_device_id[] devices = new cl_device_id[1];
            ErrorCode error = Wrapper.clGetPlatformIDs(1, platforms, out count);
            if (error == ErrorCode.Success)
            {
                error = Wrapper.clGetDeviceIDs(platforms[0], cl_device_type.CL_DEVICE_TYPE_ALL, 1, devices, out count);
            }
            if (error == ErrorCode.Success)
            {
                _device = devices[0];
                _context = Wrapper.clCreateContext(IntPtr.Zero, 1, devices, IntPtr.Zero, IntPtr.Zero, out error);
            }
            if (error == ErrorCode.Success)
            {
                _queue = Wrapper.clCreateCommandQueue(_context, _device, cl_command_queue_properties.None, out error);
            }
            if (error != ErrorCode.Success)
            {
                UnityEngine.Debug.LogError("OpenCLContext::Create: " + error);
            }
            _status = error;
            return (int)error;
        }

        /// <summary>
        /// Hands out the context and the queue; 0 on success, -1 when they were never created.
        /// </summary>
        public int GetContextAndQueue(ref cl_context context, ref cl_command_queue queue)
        {
            if (_status != ErrorCode.Success)
            {
                return -1;
            }
            context = _context;
            queue = _queue;
            return 0;
        }
    }
}
