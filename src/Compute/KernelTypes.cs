namespace Diva.Compute
{
    /// <summary>
    /// Slots of ContextCompute._feature_kernels: one kernel per filter and input bit depth. The
    /// filters without a _3x3x3/_5x5x5/_7x7x7 suffix take the neighbourhood as an argument;
    /// median and entropy have one kernel per size. Diva.Utils.KernelType names some of the same
    /// slots with the same values.
    /// </summary>
    public enum KernelTypes
    {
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
    /// The names of the pixel value, Gaussian blur and value-minus-blur slots of
    /// ContextCompute._feature_kernels; each value equals that of the same name in
    /// Diva.Compute.KernelTypes.
    /// </summary>
    public enum KernelType
    {
        PIXELVALUE_UINT8 = (int)Diva.Compute.KernelTypes.PIXELVALUE_UINT8,
        PIXELVALUE_UINT16 = (int)Diva.Compute.KernelTypes.PIXELVALUE_UINT16,
        GAUSSIANBLUR_UINT8 = (int)Diva.Compute.KernelTypes.GAUSSIANBLUR_UINT8,
        GAUSSIANBLUR_UINT16 = (int)Diva.Compute.KernelTypes.GAUSSIANBLUR_UINT16,
        VALUEMINUSBLUR_UINT8 = (int)Diva.Compute.KernelTypes.VALUEMINUSBLUR_UINT8,
        VALUEMINUSBLUR_UINT16 = (int)Diva.Compute.KernelTypes.VALUEMINUSBLUR_UINT16
    }
}
