using Diva.Interface;
using UnityEngine;

namespace Diva.Scene
{
    /// <summary>
    /// Base of every VR tool of a volume. _root_gameobject and _render_volume_info are set before
    /// Setup(); Enable and Disable are called when the tool becomes or stops being the active one,
    /// Reset when its content is to be cleared.
    /// </summary>
    public abstract class VRFunction : MonoBehaviour
    {
        public GameObject _root_gameobject;
        public RenderVolumeInfo _render_volume_info;

        public virtual void Setup()
        {
        }

        public virtual void Enable()
        {
        }

        /// <summary>
        /// Clears the icons and the centre text that the tool's Enable put on the controller.
        /// Overrides call this first.
        /// </summary>
        public virtual void Disable()
        {
            ControllerWidgetManager controller_widget_manager = Globals.GetControllerWidgetManager();
            if (controller_widget_manager == null)
            {
                return;
            }
            controller_widget_manager.SetIcon(ControllerIcon.North, IconCache.GetIcon("empty"), Color.clear);
            controller_widget_manager.SetIcon(ControllerIcon.South, IconCache.GetIcon("empty"), Color.clear);
            controller_widget_manager.SetIcon(ControllerIcon.East, IconCache.GetIcon("empty"), Color.clear);
            controller_widget_manager.SetIcon(ControllerIcon.West, IconCache.GetIcon("empty"), Color.clear);
            controller_widget_manager.SetCentreText("");
        }

        public virtual void Reset()
        {
        }

        /// <summary>
        /// Gives the root the surrounding box's world pose and scale under the box's parent, so the
        /// tool's local positions are the box's local positions (-0.5 to 0.5).
        /// </summary>
        protected void PlaceRootOnSurroundingBox()
        {
            _root_gameobject.transform.localScale = _render_volume_info._surrounding_box.transform.lossyScale;
            _root_gameobject.transform.rotation = _render_volume_info._surrounding_box.transform.rotation;
            _root_gameobject.transform.position = _render_volume_info._surrounding_box.transform.position;
            _root_gameobject.transform.SetParent(_render_volume_info._surrounding_box.parent);
        }
    }
}
