using System;
using System.Runtime.InteropServices;

using OpenCL;

namespace Diva.Compute
{
    /// <summary>
    /// A host byte array and the OpenCL buffer made from it. The array stays pinned so that reads
    /// can go back into it (_pointer_array), and the cl_mem handle value is pinned too, since
    /// clSetKernelArg takes the address of the handle (_gc_handle).
    /// </summary>
    public class ComputeBuffer
    {
        public uint _size_x, _size_y, _size_z;
        public uint _number_of_channels;
        public ushort _bits_per_sample;

        public IntPtr _pointer_array;
        public cl_mem _cl_buffer;
        public GCHandle _gc_handle;

        private GCHandle _data_handle;

        /// <summary>
        /// Creates the buffer from data, allocated (zeroed) when null.
        /// </summary>
        public ComputeBuffer(uint size_x, uint size_y, uint size_z, uint number_of_channels, ushort bits_per_sample, ref byte[] data, cl_context context, ref ErrorCode error)
        {
            _size_x = size_x;
            _size_y = size_y;
            _size_z = size_z;
            _number_of_channels = number_of_channels;
            _bits_per_sample = bits_per_sample;

            if (data == null)
            {
                data = new byte[Size()];
            }
            _data_handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            _pointer_array = _data_handle.AddrOfPinnedObject();

            _cl_buffer = Wrapper.clCreateBuffer(context, cl_mem_flags.CL_MEM_READ_WRITE | cl_mem_flags.CL_MEM_COPY_HOST_PTR, Size(), _pointer_array, out error);
            _gc_handle = GCHandle.Alloc(_cl_buffer, GCHandleType.Pinned);
        }

        /// <summary>
        /// Size in bytes.
        /// </summary>
        public uint Size()
        {
            return _size_x * _size_y * _size_z * _number_of_channels * (uint)(_bits_per_sample / 8);
        }

        /// <summary>
        /// Releases the OpenCL buffer and both pins; safe to call twice.
        /// </summary>
        public void Delete()
        {
            if (!_cl_buffer.IsNull)
            {
                Wrapper.clReleaseMemObject(_cl_buffer);
                _cl_buffer = new cl_mem();
            }
            if (_gc_handle.IsAllocated)
            {
                _gc_handle.Free();
            }
            if (_data_handle.IsAllocated)
            {
                _data_handle.Free();
            }
            _pointer_array = IntPtr.Zero;
        }
    }
}
