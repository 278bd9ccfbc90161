namespace Diva.Volume
{
    /// <summary>
    /// Voxel features. Every filter comes in three neighbourhood sizes; the names end up in the
    /// file names of saved features, so they must not change.
    /// </summary>
    public enum FeatureType
    {
        PIXEL_VALUE = 0,
        MINIMUM_3x3x3,
        MINIMUM_5x5x5,
        MINIMUM_7x7x7,
        MAXIMUM_3x3x3,
        MAXIMUM_5x5x5,
        MAXIMUM_7x7x7,
        MEAN_3x3x3,
        MEAN_5x5x5,
        MEAN_7x7x7,
        STDDEV_3x3x3,
        STDDEV_5x5x5,
        STDDEV_7x7x7,
        LAPLACE_3x3x3,
        LAPLACE_5x5x5,
        LAPLACE_7x7x7,
        GRADIENT_3x3x3,
        GRADIENT_5x5x5,
        GRADIENT_7x7x7,
        VALUE_M_BLUR_3x3x3,
        VALUE_M_BLUR_5x5x5,
        VALUE_M_BLUR_7x7x7,
        GAUSSIAN_3x3x3,
        GAUSSIAN_5x5x5,
        GAUSSIAN_7x7x7,
        MEDIAN_3x3x3,
        MEDIAN_5x5x5,
        MEDIAN_7x7x7,
        ENTROPY_3x3x3,
        ENTROPY_5x5x5,
        ENTROPY_7x7x7
    }
}
