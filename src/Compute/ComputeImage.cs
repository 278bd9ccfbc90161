using OpenCL;

namespace Diva.Compute
{
    /// <summary>
    /// An OpenCL image and the sampler that reads it (the transfer functions of the projections).
    /// </summary>
    public class ComputeImage
    {
        public cl_mem _cl_image;
        public cl_sampler _cl_sampler;
    }
}
