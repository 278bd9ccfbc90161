namespace Diva.Scene
{
    /// <summary>
    /// The trackpad direction of a click: the larger component of the trackpad axis.
    /// </summary>
    public enum TrackpadPosition
    {
        North,
        South,
        East,
        West
    }
}
