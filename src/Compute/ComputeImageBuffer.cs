using System;
using System.Runtime.InteropServices;

using OpenCL;

namespace Diva.Compute
{
    /// <summary>
    /// A volume as an OpenCL 3D image, for sampling with a linear filter. The cl_mem handle value
    /// is pinned in _gc_handle, since clSetKernelArg takes the address of the handle.
    /// </summary>
    public class ComputeImageBuffer
    {
        public cl_mem _cl_image;
        public GCHandle _gc_handle;

        /// <summary>
        /// Creates the image from data with the given description and format; the data is copied
        /// at creation. Data of fewer channels than an RGBA format is widened to RGBA first, as
        /// the description's format and row pitch require. error receives the result of clCreateImage.
        /// </summary>
        public ComputeImageBuffer(uint size_x, uint size_y, uint size_z, uint number_of_channels, ushort bits_per_sample, byte[] data, cl_image_desc description, cl_image_format format, cl_context context, ref ErrorCode error)
        {
            byte[] host_data = data;
            if (format.image_channel_order == cl_channel_order.CL_RGBA && number_of_channels < 4)
            {
                // The missing channels are 0 and the alpha opaque, as OpenCL reads them from a
                // format without them.
                int sample = bits_per_sample / 8;
                int voxel = (int)number_of_channels * sample;
                long voxels = (long)size_x * size_y * size_z;
                host_data = new byte[voxels * 4 * sample];
                for (long i = 0; i < voxels; i++)
                {
                    Array.Copy(data, i * voxel, host_data, i * 4 * sample, voxel);
                    Array.Fill(host_data, (byte)255, (int)(i * 4 * sample) + 3 * sample, sample);
                }
            }

            GCHandle data_handle = GCHandle.Alloc(host_data, GCHandleType.Pinned);
            _cl_image = Wrapper.clCreateImage(context, cl_mem_flags.READ_ONLY | cl_mem_flags.COPY_HOSTPTR, ref format, ref description, data_handle.AddrOfPinnedObject(), out error);
            // COPY_HOSTPTR copies during creation, so the pin ends here.
            data_handle.Free();

            _gc_handle = GCHandle.Alloc(_cl_image, GCHandleType.Pinned);
        }

        /// <summary>
        /// Releases the OpenCL image and the handle's pin.
        /// </summary>
        public void Delete()
        {
            Wrapper.clReleaseMemObject(_cl_image);
            _gc_handle.Free();
        }
    }
}
