using Diva.Interface;
using UnityEngine;

namespace Diva
{
    /// <summary>
    /// Scene-wide references that scripts reach without a handle: the main camera, the master
    /// controller and its widget manager. The start fills the fields once in its Awake, before any
    /// tool is set up.
    /// </summary>
    public static class Globals
    {
        public static Camera _camera;
        public static GameObject _master_controller;
        public static ControllerWidgetManager _controller_widget_manager;

        /// <summary>
        /// The last message passed to ShowModalWindow, or null while none was shown.
        /// </summary>
        public static string _modal_window_message;

        public static GameObject GetMasterController()
        {
            return _master_controller;
        }

        public static ControllerWidgetManager GetControllerWidgetManager()
        {
            return _controller_widget_manager;
        }

        /// <summary>
        /// There is no window system here: the message is logged and kept so it can be read back.
        /// </summary>
        public static void ShowModalWindow(string message)
        {
            _modal_window_message = message;
            Debug.Log(message);
        }
    }
}
