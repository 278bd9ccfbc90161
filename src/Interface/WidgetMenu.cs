namespace Diva.Interface
{
    /// <summary>
    /// The menu pages a widget is listed under (IconCache._active_widgets).
    /// </summary>
    public enum WidgetMenu
    {
        Information,
        Volume,
        View,
        VRAnnotations
    }
}
