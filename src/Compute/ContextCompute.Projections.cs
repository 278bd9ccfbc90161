using System;

using OpenCL;
using Diva.Events;
using Diva.Volume;

namespace Diva.Compute
{
    public partial class ContextCompute
    {
        /// <summary>
        /// Fills _projection_kernels from the projection kernel sources.
        /// </summary>
        private void BuildProjectionKernels()
        {
        }
    }
}
