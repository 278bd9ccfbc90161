using System;

namespace Diva.Compute
{
    public partial class ContextCompute
    {
        /// <summary>
        /// Fills _projection_kernels[0 without, 1 with transfer functions, shape, type] from
        /// Kernels/projection.cl.
        /// </summary>
        private void BuildProjectionKernels()
        {
            foreach (ProjectionShape shape in Enum.GetValues(typeof(ProjectionShape)))
            {
                foreach (ProjectionType type in Enum.GetValues(typeof(ProjectionType)))
                {
                    // e.g. projection_planar_max, and projection_planar_max_tf with transfer functions
                    string name = ("projection_" + shape + "_" + type).ToLower();
                    _projection_kernels[0, (int)shape, (int)type] = CreateKernel("projection.cl", name);
                    _projection_kernels[1, (int)shape, (int)type] = CreateKernel("projection.cl", name + "_tf");
                }
            }
        }
    }
}
