namespace Diva.Compute
{
    /// <summary>
    /// Voxel formats; the value is the slot of the format's histogram kernel in
    /// ContextCompute._histogram_kernels (its stretch kernel is at 12 + the same order).
    /// </summary>
    public enum VolumeType
    {
        UNSIGNED_BYTE_VOLUME = 0,
        RG_BYTE_VOLUME = 1,
        RGB_BYTE_VOLUME = 2,
        RGBA_BYTE_VOLUME = 3,
        UNSIGNED_SHORT_VOLUME = 4,
        RG_SHORT_VOLUME = 5
    }
}
