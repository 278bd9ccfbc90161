/*
 * Holds a scene's volumes and routes controller input to one active tool. AddVolume gives each
 * volume a handle whose _system_id is the list's count at that moment. It builds one
 * RenderVolumeInfo that every tool of that volume shares, creates each tool under the box through
 * AddWidget, runs the tool's Setup, then stores the volume at that id. SetActiveWidget picks one
 * tool by WidgetType and sets _active_widget and _active_widget_type, which hold one value for the
 * whole scene, not one per volume. The three controller events hooked by SetControllerScript are
 * looked up by _active_widget_type in the handler tables, so they reach only the active tool's
 * handlers.
 */
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

using Diva.Events;
using Diva.Interface;
using Diva.Volume;
using Diva.Scene.Interact;
using Diva.Scene.Interact.Selector;
using Diva.Scene.Interaction;
using Diva.Scene.Measure;
using Diva.Scene.Measure.Counter;
using Diva.Scene.Measure.OrientedLandmarks;
using Diva.Scene.Measure.Ruler;
using Diva.Scene.Measure.Volumetry;
using Diva.Scene.View;
using Diva.Scene.View.OrientationLabel;
using Diva.Scene.View.Projections;

namespace Diva.Scene
{
    /// <summary>
    /// The scene's state: its volumes by handle id, the managers and the panel events.
    /// </summary>
    public partial class ContextScene<T> where T : Diva.Volume.Volume
    {
        // Indexed by RenderResourceHandle._system_id; null where no volume is
        public RenderVolumeList<T> _render_volumes;
        public ViewManager _view_manager;
        public MeasureManager _measure_manager;

        public event PositionsPanelUpdateEventHandler OnRulerPanelUpdate;
        public event PositionsPanelUpdateEventHandler OnCounterPanelUpdate;
        public event PositionsPanelUpdateEventHandler OnSelectorPanelUpdate;
        public event OrientedLandmarksPanelUpdateEventHandler OnOrientedLandmarksPanelUpdate;
        public event VolumetryPanelUpdateEventHandler OnVolumetryPanelUpdate;
        public event WidgetPanelUpdateEventHandler OnUpdateWidgetPanelData;

        // The controller's events go to the handlers of the active tool
        private Dictionary<WidgetType, TrackpadClickEventHandler> _trackpad_click_handlers;
        private Dictionary<WidgetType, ControllerCollisionEventHandler> _controller_enter_handlers;
        private Dictionary<WidgetType, ControllerCollisionEventHandler> _controller_exit_handlers;
        /// <summary>
        /// The tool enabled last, across all volumes. SetActiveWidget disables it before switching,
        /// so choosing a tool on one volume turns off the tool of another volume. It is null before
        /// the first switch.
        /// </summary>
        private VRFunction _active_widget;
        /// <summary>
        /// Key into the three handler tables. It starts at the enum's default, BasicClipper, which
        /// no table holds, so trackpad clicks and touches are dropped until SetActiveWidget picks a
        /// tool.
        /// </summary>
        private WidgetType _active_widget_type;

        public ContextScene()
        {
            _render_volumes = new RenderVolumeList<T>();
            _view_manager = new ViewManager();
            _measure_manager = new MeasureManager();

            // Method groups bind these handlers to this scene instance. Only the tools listed here
            // react to clicks; a type missing from a table, such as OrientationLabel, gets no
            // handler.
            _trackpad_click_handlers = new Dictionary<WidgetType, TrackpadClickEventHandler>
            {
                { WidgetType.Projections, ProjectionsTrackpadClickDown },
                { WidgetType.Ruler, RulerTrackpadClickDown },
                { WidgetType.Counter, CounterTrackpadClickDown },
                { WidgetType.OrientedLandmarks, OrientedLandmarksTrackpadClickDown },
                { WidgetType.Volumetry, VolumetryTrackpadClickDown },
                { WidgetType.Selector, SelectorTrackpadClickDown }
            };
            // Projections has a click handler but no touch handlers, so while it is active,
            // starting or ending contact does nothing.
            _controller_enter_handlers = new Dictionary<WidgetType, ControllerCollisionEventHandler>
            {
                { WidgetType.Ruler, RulerControllerEnter },
                { WidgetType.Counter, CounterControllerEnter },
                { WidgetType.OrientedLandmarks, OrientedLandmarksControllerEnter },
                { WidgetType.Volumetry, VolumetryControllerEnter },
                { WidgetType.Selector, SelectorControllerEnter }
            };
            _controller_exit_handlers = new Dictionary<WidgetType, ControllerCollisionEventHandler>
            {
                { WidgetType.Ruler, RulerControllerExit },
                { WidgetType.Counter, CounterControllerExit },
                { WidgetType.OrientedLandmarks, OrientedLandmarksControllerExit },
                { WidgetType.Volumetry, VolumetryControllerExit },
                { WidgetType.Selector, SelectorControllerExit }
            };
        }

        /// <summary>
        /// Sends the controller's trackpad clicks and touches to the active tool's handlers.
        /// </summary>
        public void SetControllerScript(ControllerScript controller_script)
        {
            // Each call adds another subscription. Calling this twice for the same script runs
            // every handler twice per event, and nothing here unsubscribes.
            controller_script.OnTrackpadClickDown += ControllerTrackpadClickDown;
            controller_script.OnControllerEnter += ControllerEnter;
            controller_script.OnControllerExit += ControllerExit;
        }

        private void ControllerTrackpadClickDown(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters, TrackpadPosition trackpad_position)
        {
            // A type with no click handler drops the click without any message.
            if (_trackpad_click_handlers.TryGetValue(_active_widget_type, out TrackpadClickEventHandler handler))
            {
                handler(steam_vr_input_source, collision_parameters, trackpad_position);
            }
        }

        private void ControllerEnter(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (_controller_enter_handlers.TryGetValue(_active_widget_type, out ControllerCollisionEventHandler handler))
            {
                handler(steam_vr_input_source, collision_parameters);
            }
        }

        private void ControllerExit(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (_controller_exit_handlers.TryGetValue(_active_widget_type, out ControllerCollisionEventHandler handler))
            {
                handler(steam_vr_input_source, collision_parameters);
            }
        }

        /// <summary>
        /// Adds a loaded volume: box carries the BoxCollider and BoxInteraction, surrounding_box is
        /// its child scaled by the voxel sizes. Every tool of the volume is set up, none is active.
        /// </summary>
        public RenderResourceHandle AddVolume(T volume, GameObject box, Transform surrounding_box)
        {
            RenderResourceHandle render_resource_handle = new RenderResourceHandle();
            // The id is the list's count before this volume is stored, so with two volumes already
            // added the new one gets id 2. The same value indexes the slot written at the end.
            render_resource_handle._system_id = _render_volumes.Count;

            // GetComponent returns null when box has no BoxInteraction, and the next line then
            // throws, so box must carry one. The interaction gets the same handle object that is
            // returned.
            BoxInteraction box_interaction = box.GetComponent<BoxInteraction>();
            box_interaction._surrounding_box = surrounding_box;
            box_interaction._render_resource_handle = render_resource_handle;

            // One info object is shared by reference among all tools of this volume, so a later
            // change to it is seen by every one of them.
            RenderVolumeInfo render_volume_info = new RenderVolumeInfo();
            render_volume_info._surrounding_box = surrounding_box;
            render_volume_info._width = volume._volume_data._width;
            render_volume_info._height = volume._volume_data._height;
            render_volume_info._depth = volume._volume_data._depth;
            render_volume_info._render_resource_handle = render_resource_handle;
            render_volume_info._volume_orientation = volume._volume_data._image_orientation;
            render_volume_info._patient_position = volume._volume_data._patient_position;
            render_volume_info._box_interaction = box_interaction;

            RenderVolume<T> render_volume = new RenderVolume<T>();
            render_volume._volume = volume;
            render_volume._render_volume_info = render_volume_info;
            render_volume._view_instance = new ViewInstance();
            render_volume._measure_instance = new MeasureInstance();
            render_volume._interact_instance = new InteractInstance();

            ViewInstance view_instance = render_volume._view_instance;
            // Each tool is created by AddWidget, and its Setup is called only after any extra
            // fields have been set.
            view_instance._projections_instance = AddWidget<ProjectionsInstance>("Projections", box, render_volume_info);
            // Resources.Load returns null when no asset is at the path, and the as-cast gives null
            // when the asset is not a GameObject; in either case the prefab field is null when
            // Setup runs.
            view_instance._projections_instance._projection_overlay_widget_prefab = Resources.Load("Diva/Scene/VR/View/Projections/Projection Overlay", typeof(GameObject)) as GameObject;
            view_instance._projections_instance.Setup();
            view_instance._orientation_label_instance = AddWidget<OrientationLabelInstance>("Orientation Label", box, render_volume_info);
            view_instance._orientation_label_instance._oritentation_label_prefab = Resources.Load("Diva/Scene/VR/View/OrientationLabel/Orientation Label", typeof(GameObject)) as GameObject;
            view_instance._orientation_label_instance.Setup();

            MeasureInstance measure_instance = render_volume._measure_instance;
            measure_instance._ruler_instance = AddWidget<RulerInstance>("Ruler", box, render_volume_info);
            measure_instance._ruler_instance.Setup();
            measure_instance._counter_instance = AddWidget<CounterInstance>("Counter", box, render_volume_info);
            measure_instance._counter_instance.Setup();
            measure_instance._oriented_landmarks_instance = AddWidget<OrientedLandmarksInstance>("Oriented Landmarks", box, render_volume_info);
            measure_instance._oriented_landmarks_instance.Setup();
            measure_instance._volumetry_instance = AddWidget<VolumetryInstance>("Volumetry", box, render_volume_info);
            measure_instance._volumetry_instance.Setup();

            render_volume._interact_instance._selector_instance = AddWidget<SelectorInstance>("Selector", box, render_volume_info);
            render_volume._interact_instance._selector_instance.Setup();

            // The volume is stored only after every tool's Setup has run, so if a Setup throws,
            // the volume is never stored.
            _render_volumes[render_resource_handle._system_id] = render_volume;
            return render_resource_handle;
        }

        /// <summary>
        /// The tool's component on its own object under the box, with its root object and the
        /// volume's info set; Setup is left to the caller.
        /// </summary>
        private W AddWidget<W>(string name, GameObject box, RenderVolumeInfo render_volume_info) where W : VRFunction
        {
            GameObject widget_go = new GameObject(name);
            widget_go.transform.SetParent(box.transform);
            W widget = widget_go.AddComponent<W>();
            // The tool's object is parented to the box, while its root object is created at the
            // scene's top level with no parent.
            widget._root_gameobject = new GameObject(name + " Root");
            widget._render_volume_info = render_volume_info;
            return widget;
        }

        /// <summary>
        /// Makes widget_type the active tool of the volume (the widget menu's choice): the previous
        /// tool is disabled, the new one enabled. A type without a tool leaves none active.
        /// </summary>
        public void SetActiveWidget(RenderResourceHandle rrh, WidgetType widget_type)
        {
            // If the slot holds null, the method logs and returns before anything changes, which
            // leaves the previous tool active and _active_widget_type unchanged.
            RenderVolume<T> render_volume = _render_volumes[rrh._system_id];
            if (render_volume == null)
            {
                Debug.Log("RenderVolume not found");
                return;
            }
            // The null-conditional call is needed because no tool is active before the first
            // switch.
            _active_widget?.Disable();
            _active_widget_type = widget_type;
            switch (widget_type)
            {
                case WidgetType.Projections:
                    _active_widget = render_volume._view_instance._projections_instance;
                    // Projections is enabled with the volume and 0, and the return skips the
                    // argument-less Enable at the end; every other tool gets only that call.
                    render_volume._view_instance._projections_instance.Enable(render_volume._volume, 0);
                    return;
                case WidgetType.OrientationLabel:
                    _active_widget = render_volume._view_instance._orientation_label_instance;
                    break;
                case WidgetType.Ruler:
                    _active_widget = render_volume._measure_instance._ruler_instance;
                    break;
                case WidgetType.Counter:
                    _active_widget = render_volume._measure_instance._counter_instance;
                    break;
                case WidgetType.OrientedLandmarks:
                    _active_widget = render_volume._measure_instance._oriented_landmarks_instance;
                    break;
                case WidgetType.Volumetry:
                    _active_widget = render_volume._measure_instance._volumetry_instance;
                    break;
                case WidgetType.Selector:
                    _active_widget = render_volume._interact_instance._selector_instance;
                    break;
                // A type with no tool here, such as Flashlight, leaves no tool enabled while
                // _active_widget_type still names it. That type has no handlers, so controller
                // events are dropped.
                default:
                    _active_widget = null;
                    break;
            }
            _active_widget?.Enable();
        }
    }
}
