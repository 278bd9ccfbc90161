namespace Diva.Volume
{
    /// <summary>
    /// Axis and direction along which the slices of a DICOM series follow each other. None for
    /// TIFF volumes, which carry no patient coordinates.
    /// </summary>
    public enum ImageOrientation
    {
        None = 0,
        PositiveX,
        NegativeX,
        PositiveY,
        NegativeY,
        PositiveZ,
        NegativeZ
    }
}
