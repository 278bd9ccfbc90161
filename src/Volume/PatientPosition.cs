namespace Diva.Volume
{
    /// <summary>
    /// Patient position of a DICOM series. None (0) means no or an unknown position; the labelled
    /// positions run from 1 to HandFirstLeft, which the orientation label relies on.
    /// </summary>
    public enum PatientPosition
    {
        None = 0,
        HeadFirstProne,
        HeadFirstSupine,
        FeetFirstProne,
        FeetFirstSupine,
        HandFirstLeft
    }
}
