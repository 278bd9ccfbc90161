namespace Diva.Interface
{
    /// <summary>
    /// The four trackpad directions that carry an icon on the controller. The values index
    /// ControllerWidgetManager's icon arrays.
    /// </summary>
    public enum ControllerIcon
    {
        North,
        South,
        East,
        West
    }
}
