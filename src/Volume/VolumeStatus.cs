namespace Diva.Volume
{
    /// <summary>
    /// Result of the ContextCompute calls. SUCCESS is 0; every other value is a failure.
    /// </summary>
    public enum VolumeStatus
    {
        SUCCESS = 0,
        NOT_LOADED,
        INVALID_FRAME,
        UNSUPPORTED_FORMAT,
        FILE_DOES_NOT_EXIST,
        METADATA_READ_FAILED,
        UNAVAILABLE,
        INVALID_PARAMETER,
        COMPUTE_VOLUME_ALLOCATION_FAILED
    }
}
