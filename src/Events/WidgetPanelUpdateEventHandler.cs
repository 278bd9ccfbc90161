using Diva.Interface;
using Diva.Volume;

namespace Diva.Events
{
    /// <summary>
    /// Raised by ContextScene after a tool's data changed, naming the widget whose panel is to be
    /// refreshed.
    /// </summary>
    public delegate void WidgetPanelUpdateEventHandler(RenderResourceHandle render_resource_handle, WidgetType widget_type);
}
