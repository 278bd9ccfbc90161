using Xunit;

using Diva.Compute;

// The engine stand-in keeps one scene for the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Diva.Tests
{
    /// <summary>
    /// One OpenCL context with all kernels built, for the whole run.
    /// </summary>
    public class ComputeFixture
    {
        public ContextCompute _context_compute = new ContextCompute();
    }

    [CollectionDefinition("Compute")]
    public class ComputeCollection : ICollectionFixture<ComputeFixture>
    {
    }
}
