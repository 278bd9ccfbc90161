/*
 * Numbers the slots of the feature kernels: fifteen filters, each with an 8-bit and a 16-bit slot
 * side by side, so there are 30 slots in all, which is the value of COUNT. Diva.Utils.KernelType
 * repeats the first six values by casting them, so both enums name the same slots.
 */
namespace Diva.Compute
{
    /// <summary>
    /// Slots of ContextCompute._feature_kernels: one kernel per filter and input bit depth.
    /// </summary>
    public enum KernelTypes
    {
        /// <summary>
        /// The 8-bit slot of each filter has the even value and its 16-bit slot the next one; for
        /// example MEAN_UINT8 is 10 and MEAN_UINT16 is 11.
        /// </summary>
        PIXELVALUE_UINT8 = 0,
        PIXELVALUE_UINT16,
        GAUSSIANBLUR_UINT8,
        GAUSSIANBLUR_UINT16,
        VALUEMINUSBLUR_UINT8,
        VALUEMINUSBLUR_UINT16,
        MINIMUM_UINT8,
        MINIMUM_UINT16,
        MAXIMUM_UINT8,
        MAXIMUM_UINT16,
        MEAN_UINT8,
        MEAN_UINT16,
        LAPLACE_UINT8,
        LAPLACE_UINT16,
        GRADIENT_UINT8,
        GRADIENT_UINT16,
        STDDEV_3x3x3,
        STDDEV_3x3x3_16bit,
        MEDIAN_3x3x3,
        MEDIAN_3x3x3_16bit,
        MEDIAN_5x5x5,
        MEDIAN_5x5x5_16bit,
        MEDIAN_7x7x7,
        MEDIAN_7x7x7_16bit,
        ENTROPY_3x3x3,
        ENTROPY_3x3x3_16bit,
        ENTROPY_5x5x5,
        ENTROPY_5x5x5_16bit,
        ENTROPY_7x7x7,
        ENTROPY_7x7x7_16bit,
        // Number of slots.
        COUNT
    }
}

namespace Diva.Utils
{
    /// <summary>
    /// Some of the same slots, by the names ContextCompute.VoxelFeatures.cs uses.
    /// </summary>
    public enum KernelType
    {
        /// <summary>
        /// Each value is cast from KernelTypes, so the two enums stay equal if those slots are
        /// renumbered.
        /// </summary>
        PIXELVALUE_UINT8 = (int)Diva.Compute.KernelTypes.PIXELVALUE_UINT8,
        PIXELVALUE_UINT16 = (int)Diva.Compute.KernelTypes.PIXELVALUE_UINT16,
        GAUSSIANBLUR_UINT8 = (int)Diva.Compute.KernelTypes.GAUSSIANBLUR_UINT8,
        GAUSSIANBLUR_UINT16 = (int)Diva.Compute.KernelTypes.GAUSSIANBLUR_UINT16,
        VALUEMINUSBLUR_UINT8 = (int)Diva.Compute.KernelTypes.VALUEMINUSBLUR_UINT8,
        VALUEMINUSBLUR_UINT16 = (int)Diva.Compute.KernelTypes.VALUEMINUSBLUR_UINT16
    }
}
