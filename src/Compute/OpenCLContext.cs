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
        public cl_platform_id _platform;
        public cl_device_id _device;
        public cl_context _context;
        public cl_command_queue _queue;

        // Result of the creation; Success when context and queue exist.
        public ErrorCode _status = ErrorCode.InvalidContext;

        /// <summary>
        /// Creates the context and the queue. Returns 0 on success, else the OpenCL error (also
        /// kept in _status and logged).
        /// </summary>
        public int Create()
        {
            uint count;
            cl_platform_id[] platforms = new cl_platform_id[1];
            _status = Wrapper.clGetPlatformIDs(1, platforms, out count);
            if (_status != ErrorCode.Success || count == 0)
            {
                return Fail("no OpenCL platform", _status != ErrorCode.Success ? _status : ErrorCode.PlatformNotFoundKhr);
            }
            _platform = platforms[0];

            cl_device_id[] devices = new cl_device_id[1];
            _status = Wrapper.clGetDeviceIDs(_platform, cl_device_type.CL_DEVICE_TYPE_ALL, 1, devices, out count);
            if (_status != ErrorCode.Success || count == 0)
            {
                return Fail("no OpenCL device", _status != ErrorCode.Success ? _status : ErrorCode.DeviceNotFound);
            }
            _device = devices[0];

            ErrorCode error;
            _context = Wrapper.clCreateContext(IntPtr.Zero, 1, devices, IntPtr.Zero, IntPtr.Zero, out error);
            if (error != ErrorCode.Success)
            {
                return Fail("clCreateContext", error);
            }

            _queue = Wrapper.clCreateCommandQueue(_context, _device, cl_command_queue_properties.None, out error);
            if (error != ErrorCode.Success)
            {
                Wrapper.clReleaseContext(_context);
                _context = new cl_context();
                return Fail("clCreateCommandQueue", error);
            }

            _status = ErrorCode.Success;
            return 0;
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

        /// <summary>
        /// Waits for the queue, then releases the queue and the context.
        /// </summary>
        public void Release()
        {
            if (_status != ErrorCode.Success)
            {
                return;
            }
            Wrapper.clFinish(_queue);
            Wrapper.clReleaseCommandQueue(_queue);
            Wrapper.clReleaseContext(_context);
            _queue = new cl_command_queue();
            _context = new cl_context();
            _status = ErrorCode.InvalidContext;
        }

        private int Fail(string what, ErrorCode error)
        {
            _status = error;
            UnityEngine.Debug.LogError("OpenCLContext::Create: " + what + " (" + error + ")");
            return (int)_status;
        }
    }
}
