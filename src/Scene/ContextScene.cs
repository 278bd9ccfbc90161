/*
 * Routes VR controller input and outside calls to the view, measurement and selection tools of
 * each volume in a scene. Each trackpad handler takes a render resource handle from the collision
 * and maps the four trackpad directions to tool actions. The enter and exit handlers recolor the
 * tool object the controller touches. Every action reaches its target the same way:
 * _render_volumes is indexed by the handle's _system_id, then the call goes through that volume's
 * view, measure or interact instance. After an action that changes a tool's stored data, the
 * handler re-reads that data and raises the tool's panel event, then the shared widget panel
 * event, so listeners see the state after the change.
 */
using System;
using UnityEngine;
using Valve.VR;

using Diva.Compute;
using Diva.Volume;
using Diva.Events;
using Diva.Interface;
using Diva.Scene.View;
using Diva.Scene.Measure;
using Diva.Scene.Measure.Ruler;
using Diva.Scene.Measure.Counter;
using Diva.Scene.Measure.OrientedLandmarks;
using Diva.Scene.Measure.Volumetry;
using Diva.Scene.Interact;
using Diva.Scene.Interact.Selector;

namespace Diva.Scene
{
    // Per Scene Context Manager
    public partial class ContextScene<T> where T : Diva.Volume.Volume
    {
        // View

        private void ProjectionsTrackpadClickDown(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters, TrackpadPosition trackpad_position)
        {
            // When the collision carries no handle, the handler logs and returns, because every
            // action below needs the handle to find its render volume.
            Diva.Volume.RenderResourceHandle render_resource_handle = collision_parameters.GetRenderResourceHandle();
            if(render_resource_handle == null)
            {
                Debug.Log("RenderResourceHandle null");
                return;
            }
            // North, East and West each set a projection shape directly. South flips the
            // projection type and leaves the shape unchanged. Any other trackpad position does
            // nothing.
            switch (trackpad_position)
            {
                case TrackpadPosition.North:
                    SetProjectionShape(render_resource_handle, ProjectionShape.SPHERICAL);
                    break;
                case TrackpadPosition.South:
                    ToggleProjectionType(render_resource_handle);
                    break;
                case TrackpadPosition.East:
                    SetProjectionShape(render_resource_handle, ProjectionShape.CYLINDRICAL);
                    break;
                case TrackpadPosition.West:
                    SetProjectionShape(render_resource_handle, ProjectionShape.PLANAR);
                    break;
            }
        }

        public ProjectionType GetProjectionType(Diva.Volume.RenderResourceHandle rrh)
        {
            // The volume is looked up by the handle's _system_id, and the null check below covers
            // a slot with no volume in it.
            RenderVolume<T> render_volume = _render_volumes[rrh._system_id];
            if (render_volume == null)
            {
                Debug.Log("error");
                // ProjectionType.MAX is the not-found value, so a caller can tell a missing volume
                // apart from a real projection type.
                return ProjectionType.MAX;
            }
            return render_volume._view_instance._projections_instance._projection_type;
        }

        public ProjectionShape GetProjectionShape(Diva.Volume.RenderResourceHandle rrh)
        {
            RenderVolume<T> render_volume = _render_volumes[rrh._system_id];
            if (render_volume == null)
            {
                Debug.Log("error");
                // PLANAR is also the not-found fallback, so from this value alone a caller cannot
                // tell a missing volume from a volume that really is planar.
                return ProjectionShape.PLANAR;
            }
            return render_volume._view_instance._projections_instance._projection_shape;
        }

        public void SetProjectionShape(Diva.Volume.RenderResourceHandle render_resource_handle, ProjectionShape shape)
        {
            // Unlike the two getters above, this setter does no null check, so the handle must
            // refer to a volume that exists.
            _render_volumes[render_resource_handle._system_id]._view_instance._projections_instance.SetProjectionShape(shape);
        }

        public void ToggleProjectionType(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // No target type is passed; the projections instance decides which type comes next.
            _render_volumes[render_resource_handle._system_id]._view_instance._projections_instance.ToggleProjectionType();
        }

        public void SetProjectionData(Diva.Volume.RenderResourceHandle render_resource_handle, float[] projection)
        {
            // The array goes on to the projections instance with no checks here, so any rule on
            // its length is left to SetProjectionData.
            _render_volumes[render_resource_handle._system_id]._view_instance._projections_instance.SetProjectionData(projection);
        }

        public void ResetProjections(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // An empty volume slot turns the reset into a no-op. Otherwise the view manager
            // receives the whole render volume, not just its projections instance.
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            if (render_volume == null)
            {
                return;
            }
            _view_manager.ResetProjections(render_volume);
        }

        // Measures

        public MeasureInstance GetMeasureInstance(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // Only Primary handles own a measure instance. Any other handle type falls through to
            // null, and so does a Primary handle whose volume slot is empty.
            switch(render_resource_handle._type)
            {
                case RenderResourceHandle.Type.Primary:
                    RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
                    if (render_volume == null)
                    {
                        return null;
                    }
                    return render_volume._measure_instance;;
            }
            return null;
        }

        public void ToggleMeasureButton(Diva.Volume.RenderResourceHandle rrh)
        {
            // A missing volume is logged and the flag is left untouched.
            RenderVolume<T> render_volume = _render_volumes[rrh._system_id];
            if (render_volume == null)
            {
                Debug.Log("RenderVolume not found");
                return;
            }
            // The flag is flipped in place, so two calls in a row restore the original value.
            render_volume._measure_instance._measure_button_enabled = !render_volume._measure_instance._measure_button_enabled;
        }

        // Ruler

        private void RulerControllerEnter(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            // On hover, a touched ruler line turns green and shows its length, but only while its
            // LineScript is enabled. Any other touched object is ignored.
            if (collision_parameters._colliding_object != null)
            {
                LineScript line_script = collision_parameters._colliding_object.GetComponent<LineScript>();
                if (line_script != null && line_script.enabled == true)
                {
                    line_script.SetColor(Color.green);
                    // Display distance
                    RulerDisplayDistance(line_script._render_resource_handle, steam_vr_input_source, line_script._line_length);
                }
            }
        }

        private void RulerControllerExit(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                // Exit does not check enabled, so a line that was disabled while touched is still
                // reset to grey and has its distance cleared.
                LineScript line_script = collision_parameters._colliding_object.GetComponent<LineScript>();
                if (line_script != null)
                {
                    line_script.SetColor(Color.grey);
                    RulerRemoveDistance(line_script._render_resource_handle, steam_vr_input_source, line_script._line_length);
                }
            }
        }

        private void RulerTrackpadClickDown(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters, TrackpadPosition trackpad_position)
        {
            Diva.Volume.RenderResourceHandle render_resource_handle = collision_parameters.GetRenderResourceHandle();
            if (render_resource_handle == null)
            {
                Debug.Log("RenderResourceHandle null");
                return;
            }
            // North deletes the touched line, or cancels the segment in progress when the touched
            // object is not a line; with nothing touched it does nothing. South connects, East
            // finishes and West undoes.
            switch (trackpad_position)
            {
                case TrackpadPosition.North:
                    if (collision_parameters._colliding_object != null)
                    {
                        LineScript line_script = collision_parameters._colliding_object.GetComponent<LineScript>();
                        if (line_script != null)
                        {
                            // The delete runs before GetRulerArray, so the ruler panel receives
                            // the array without the removed line. The widget panel event is raised
                            // after the ruler panel event.
                            RulerDelete(render_resource_handle, steam_vr_input_source, line_script.gameObject);
                            OnRulerPanelUpdate?.Invoke(render_resource_handle, GetRulerArray(render_resource_handle));
                            OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.Ruler);
                        }
                        else
                        {
                            // This cancel path refreshes no panels.
                            RulerCancel(render_resource_handle, steam_vr_input_source);
                        }
                    }
                    break;
                case TrackpadPosition.South:
                    // Connect and undo refresh no panels. Only finish and delete push new ruler
                    // data out to listeners.
                    RulerConnect(render_resource_handle);
                    break;
                case TrackpadPosition.East:
                    RulerFinish(render_resource_handle);
                    // GetRulerArray is read after FinishSegment, so the panel reflects the segment
                    // that was just finished.
                    OnRulerPanelUpdate?.Invoke(render_resource_handle, GetRulerArray(render_resource_handle));
                    OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.Ruler);
                    break;
                case TrackpadPosition.West:
                    RulerUndo(render_resource_handle, steam_vr_input_source);
                    break;
            }
        }

        public void RulerDisplayDistance(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source, float distance)
        {
            // Shows the given length on the ruler instance of the handle's volume.
            // RulerControllerEnter calls this with the touched line's length.
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.DisplayDistance(distance);
        }

        public void RulerRemoveDistance(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source, float distance)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.RemoveDistance();
        }

        // Ruler Methods

        public void RulerConnect(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // Each ruler wrapper forwards one call to the ruler instance of the handle's volume,
            // with no null check, so the handle must point to a volume that exists.
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.ConnectSegment();
        }

        public void RulerLoad(Diva.Volume.RenderResourceHandle render_resource_handle, Vector3[][] local_positions)
        {
            // This takes the same Vector3[][] type that GetRulerArray returns.
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.LoadRuler(local_positions);
        }

        public void RulerUndo(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.UndoSegment();
        }

        public void RulerCancel(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.CancelSegment();
        }

        public void RulerDelete(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source, GameObject line_go)
        {
            // This overload deletes by the touched GameObject, as the trackpad handler does. The
            // overload below deletes by position, for callers that have no scene object to pass.
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.DeleteSegment(line_go);
        }

        public void RulerDelete(Diva.Volume.RenderResourceHandle render_resource_handle, Vector3 position)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.DeleteSegment(position);
        }

        public void RulerFinish(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // The trackpad handler pairs this call with a ruler panel refresh; a direct caller
            // must raise OnRulerPanelUpdate itself if listeners need the new data.
            _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.FinishSegment();
        }

        public Vector3[][] GetRulerArray(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            return _render_volumes[render_resource_handle._system_id]._measure_instance._ruler_instance.GetRulerArray();
        }

        public int GetRulers(Diva.Volume.RenderResourceHandle render_resource_handle, ref RulerSegment[] segments)
        {
            // There is no null check here, so an empty volume slot throws on the next line instead
            // of returning -1.
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            // segments is always overwritten, even with null. The method returns 0 when the ruler
            // instance gives back an array and -1 when it gives null, and an empty array still
            // counts as 0.
            segments = render_volume._measure_instance._ruler_instance.GetRulerSegments();
            if (segments != null)
            {
                return 0;
            }
            return -1;
        }

        public void ResetRuler(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            if (render_volume == null)
            {
                return;
            }
            // The measure manager receives the whole volume; an empty slot makes this reset a
            // no-op.
            _measure_manager.ResetRuler(render_volume);
        }

        // Counter

        private void CounterTrackpadClickDown(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters, TrackpadPosition trackpad_position)
        {
            Diva.Volume.RenderResourceHandle render_resource_handle = collision_parameters.GetRenderResourceHandle();
            if (render_resource_handle == null)
            {
                Debug.Log("RenderResourceHandle null");
                return;
            }
            // North deletes a touched count, South adds a count, East toggles labels, and West has
            // no action.
            switch (trackpad_position)
            {
                case TrackpadPosition.North:
                    if (collision_parameters._colliding_object != null)
                    {
                        CountScript count_script = collision_parameters._colliding_object.GetComponent<CountScript>();
                        if (count_script != null)
                        {
                            // A delete happens only when the touched object carries a CountScript.
                            // Touching anything else does nothing here, whereas the ruler cancels
                            // its segment in that case.
                            CounterDelete(render_resource_handle, steam_vr_input_source, count_script.gameObject);
                            OnCounterPanelUpdate?.Invoke(render_resource_handle, GetCounterArray(render_resource_handle));
                            OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.Counter);
                        }
                    }
                    break;
                case TrackpadPosition.South:
                    // Adding needs no touched object, so the panels are refreshed on every South
                    // press that reaches a volume.
                    CounterAdd(render_resource_handle);
                    // The counter array is read after AddCount, so the panel already includes the
                    // new count.
                    OnCounterPanelUpdate?.Invoke(render_resource_handle, GetCounterArray(render_resource_handle));
                    OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.Counter);
                    break;
                case TrackpadPosition.East:
                    CounterToggleLabel(render_resource_handle, steam_vr_input_source);
                    break;
                case TrackpadPosition.West:
                    break;
            }
        }

        private void CounterControllerEnter(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                CountScript count_script = collision_parameters._colliding_object.GetComponent<CountScript>();
                // Only enabled counts are highlighted. The exit handler below resets the color
                // without checking enabled.
                if (count_script != null && count_script.enabled == true)
                {
                    count_script.SetCollisionColor();
                }
            }
        }

        private void CounterControllerExit(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                CountScript count_script = collision_parameters._colliding_object.GetComponent<CountScript>();
                if (count_script != null)
                {
                    count_script.UnsetCollisionColor();
                }
            }
        }

        public int GetCount(Diva.Volume.RenderResourceHandle render_resource_handle, ref Diva.Scene.Measure.Counter.Count[] counts)
        {
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            // This follows the same contract as GetRulers: counts is always overwritten, and the
            // return code is 0 for a non-null array and -1 for null.
            counts = render_volume._measure_instance._counter_instance.GetCountArray();
            if (counts != null)
            {
                return 0;
            }
            return -1;
        }

        // Counter Methods

        public void CounterDelete(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source, GameObject count_go)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._counter_instance.DeleteCount(count_go);
        }

        public void CounterDelete(Diva.Volume.RenderResourceHandle render_resource_handle, int color_index, Vector3 position)
        {
            // The position-based delete passes a color index along with the position to the
            // counter instance.
            _render_volumes[render_resource_handle._system_id]._measure_instance._counter_instance.DeleteCount(color_index, position);
        }


        public Vector3[][] GetCounterArray(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // Counter data comes back as Vector3[][], the same type that CounterLoad accepts.
            return _render_volumes[render_resource_handle._system_id]._measure_instance._counter_instance.GetCounterArray();
        }

        public void CounterAdd(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // AddCount gets no arguments here, so anything it needs comes from the counter
            // instance's own state.
            _render_volumes[render_resource_handle._system_id]._measure_instance._counter_instance.AddCount();
        }

        public void CounterLoad(Diva.Volume.RenderResourceHandle render_resource_handle, Vector3[][] local_positions)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._counter_instance.LoadCounts(local_positions);
        }

        public void CounterToggleLabel(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._counter_instance.ToggleLabel();
        }

        public void ResetCounter(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            if (render_volume == null)
            {
                return;
            }
            // An empty volume slot makes this a no-op; otherwise the measure manager receives the
            // whole volume.
            _measure_manager.ResetCounter(render_volume);
        }

        // Oriented Landmarks

        private void OrientedLandmarksTrackpadClickDown(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters, TrackpadPosition trackpad_position)
        {
            Diva.Volume.RenderResourceHandle render_resource_handle = collision_parameters.GetRenderResourceHandle();
            if (render_resource_handle == null)
            {
                Debug.Log("RenderResourceHandle null");
                return;
            }
            // Only North and South act. East and West are explicit no-ops.
            switch (trackpad_position)
            {
                case TrackpadPosition.North:
                    if (collision_parameters._colliding_object != null)
                    {
                        OrientedLandmarksScript oriented_landmarks_script = collision_parameters._colliding_object.GetComponent<OrientedLandmarksScript>();
                        if (oriented_landmarks_script != null)
                        {
                            OrientedLandmarksDelete(render_resource_handle, steam_vr_input_source, oriented_landmarks_script.gameObject);
                            // The panel event receives positions and rotations as two separate
                            // arrays, each fetched by its own call and read after the delete.
                            OnOrientedLandmarksPanelUpdate?.Invoke(render_resource_handle, GetOrientedLandmarksPositionsArray(render_resource_handle), GetOrientedLandmarksRotationsArray(render_resource_handle));
                            OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.OrientedLandmarks);
                        }
                    }
                    break;
                case TrackpadPosition.South:
                    // Adding needs no touched object, so every South press on a volume adds a
                    // landmark and refreshes both panels.
                    OrientedLandmarksAdd(render_resource_handle);
                    OnOrientedLandmarksPanelUpdate?.Invoke(render_resource_handle, GetOrientedLandmarksPositionsArray(render_resource_handle), GetOrientedLandmarksRotationsArray(render_resource_handle));
                    OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.OrientedLandmarks);
                    break;
                case TrackpadPosition.East:
                    break;
                case TrackpadPosition.West:
                    break;
            }
        }

        private void OrientedLandmarksControllerEnter(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                OrientedLandmarksScript oriented_landmarks_script = collision_parameters._colliding_object.GetComponent<OrientedLandmarksScript>();
                if (oriented_landmarks_script != null && oriented_landmarks_script.enabled == true)
                {
                    oriented_landmarks_script.SetCollisionColor();
                }
            }
        }

        private void OrientedLandmarksControllerExit(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                OrientedLandmarksScript oriented_landmarks_script = collision_parameters._colliding_object.GetComponent<OrientedLandmarksScript>();
                if (oriented_landmarks_script != null)
                {
                    oriented_landmarks_script.UnsetCollisionColor();
                }
            }
        }

        public int GetOrientedLandmarks(Diva.Volume.RenderResourceHandle render_resource_handle, ref Diva.Scene.Measure.OrientedLandmarks.OrientedLandmarks oriented_landmarks)
        {
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            // The result here is a single OrientedLandmarks object rather than an array, but it
            // follows the same rule: always overwritten, 0 for non-null and -1 for null.
            oriented_landmarks = render_volume._measure_instance._oriented_landmarks_instance.GetOrientedLandmarks();
            if (oriented_landmarks != null)
            {
                return 0;
            }
            return -1;
        }

        // OrientedLandmarks Methods

        public void OrientedLandmarksDelete(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source, GameObject oriented_landmarks_go)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._oriented_landmarks_instance.DeleteOrientedLandmarks(oriented_landmarks_go);
        }

        public void OrientedLandmarksDelete(Diva.Volume.RenderResourceHandle render_resource_handle, Vector3 position)
        {
            // This deletes by position only; unlike the counter and volumetry overloads, no color
            // index is passed.
            _render_volumes[render_resource_handle._system_id]._measure_instance._oriented_landmarks_instance.DeleteOrientedLandmarks(position);
        }

        public Vector3[] GetOrientedLandmarksPositionsArray(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            return _render_volumes[render_resource_handle._system_id]._measure_instance._oriented_landmarks_instance.GetOrientedLandmarksPositionsArray();
        }

        public Quaternion[] GetOrientedLandmarksRotationsArray(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            return _render_volumes[render_resource_handle._system_id]._measure_instance._oriented_landmarks_instance.GetOrientedLandmarksRotationsArray();
        }

        public void OrientedLandmarksAdd(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._oriented_landmarks_instance.AddOrientedLandmark();
        }

        public void OrientedLandmarksLoad(Diva.Volume.RenderResourceHandle render_resource_handle, Vector3[] local_positions, Quaternion[] local_rotations)
        {
            // Positions and rotations arrive as two arrays of the same types the panel event
            // carries.
            _render_volumes[render_resource_handle._system_id]._measure_instance._oriented_landmarks_instance.LoadOrientedLandmarks(local_positions, local_rotations);
        }

        public void ResetOrientedLandmarks(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            if (render_volume == null)
            {
                return;
            }
            // An empty volume slot makes this a no-op; otherwise the measure manager resets the
            // landmarks of the whole volume.
            _measure_manager.ResetOrientedLandmarks(render_volume);
        }

        // Volumetry

        private void VolumetryTrackpadClickDown(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters, TrackpadPosition trackpad_position)
        {
            Diva.Volume.RenderResourceHandle render_resource_handle = collision_parameters.GetRenderResourceHandle();
            if (render_resource_handle == null)
            {
                Debug.Log("RenderResourceHandle null");
                return;
            }
            // North deletes a touched volumetry object, South tries to connect, East toggles
            // labels, and West does nothing.
            switch (trackpad_position)
            {
                case TrackpadPosition.North:
                    if (collision_parameters._colliding_object != null)
                    {
                        VolumetryScript volumetry_script = collision_parameters._colliding_object.GetComponent<VolumetryScript>();
                        if (volumetry_script != null)
                        {
                            VolumetryDelete(render_resource_handle, steam_vr_input_source, volumetry_script.gameObject);
                            OnVolumetryPanelUpdate?.Invoke(render_resource_handle, GetVolumetryArray(render_resource_handle));
                            OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.Volumetry);
                        }
                    }
                    break;
                case TrackpadPosition.South:
                    // ConnectVolumetry reports success as a bool. The panels are refreshed only
                    // when it returns true, so a failed connect leaves them as they were.
                    if (VolumetryConnect(render_resource_handle))
                    {
                        OnVolumetryPanelUpdate?.Invoke(render_resource_handle, GetVolumetryArray(render_resource_handle));
                        OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.Volumetry);
                    }
                    break;
                case TrackpadPosition.East:
                    VolumetryToggleLabel(render_resource_handle, steam_vr_input_source);
                    break;
                case TrackpadPosition.West:
                    break;
            }
        }

        private void VolumetryControllerEnter(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                VolumetryScript volumetry_script = collision_parameters._colliding_object.GetComponent<VolumetryScript>();
                // Only enabled volumetry objects are highlighted; exit resets the color without
                // checking enabled.
                if (volumetry_script != null && volumetry_script.enabled == true)
                {
                    volumetry_script.SetCollisionColor();
                }
            }
        }

        private void VolumetryControllerExit(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                VolumetryScript volumetry_script = collision_parameters._colliding_object.GetComponent<VolumetryScript>();
                if (volumetry_script != null)
                {
                    volumetry_script.UnsetCollisionColor();
                }
            }
        }

        // Volumetry Methods

        public void VolumetryDelete(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source, GameObject volumetry_go)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._volumetry_instance.DeleteVolumetry(volumetry_go);
        }

        public void VolumetryDelete(Diva.Volume.RenderResourceHandle render_resource_handle, int color_index, Vector3 position)
        {
            // As with the counter, the position-based delete also passes a color index.
            _render_volumes[render_resource_handle._system_id]._measure_instance._volumetry_instance.DeleteVolumetry(color_index, position);
        }

        public bool VolumetryConnect(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            return _render_volumes[render_resource_handle._system_id]._measure_instance._volumetry_instance.ConnectVolumetry();
        }

        public void VolumetryToggleLabel(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._volumetry_instance.ToggleLabel();
        }

        public Vector4[][] GetVolumetryArray(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // Volumetry data uses Vector4[][] rather than the Vector3[][] used by ruler and
            // counter, and VolumetryLoad takes the same type.
            return _render_volumes[render_resource_handle._system_id]._measure_instance._volumetry_instance.GetVolumetryArray();
        }

        public void VolumetryLoad(Diva.Volume.RenderResourceHandle render_resource_handle, Vector4[][] local_positions)
        {
            _render_volumes[render_resource_handle._system_id]._measure_instance._volumetry_instance.LoadVolumetries(local_positions);
        }

        public int GetVolumetry(Diva.Volume.RenderResourceHandle render_resource_handle, ref Diva.Scene.Measure.Volumetry.Volumetry[] volumetry)
        {
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            // This uses the same overwrite and 0 or -1 convention as the other getters, reading
            // from the volumetry instance.
            volumetry = render_volume._measure_instance._volumetry_instance.GetVolumetry();
            if (volumetry != null)
            {
                return 0;
            }
            return -1;
        }

        public void ResetVolumetry(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            if (render_volume == null)
            {
                return;
            }
            // An empty volume slot makes this a no-op; otherwise the reset goes through the
            // measure manager with the whole volume.
            _measure_manager.ResetVolumetry(render_volume);
        }

        public void ToggleInteractButton(Diva.Volume.RenderResourceHandle rrh)
        {
            // This mirrors ToggleMeasureButton, but it flips the flag on the interact instance
            // instead of the measure instance.
            RenderVolume<T> render_volume = _render_volumes[rrh._system_id];
            if (render_volume == null)
            {
                Debug.Log("RenderVolume not found");
                return;
            }
            render_volume._interact_instance._interact_button_enabled = !render_volume._interact_instance._interact_button_enabled;
        }

        // Selector

        private void SelectorTrackpadClickDown(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters, TrackpadPosition trackpad_position)
        {
            Diva.Volume.RenderResourceHandle render_resource_handle = collision_parameters.GetRenderResourceHandle();
            if (render_resource_handle == null)
            {
                Debug.Log("RenderResourceHandle null");
                return;
            }
            // North deletes a touched selection sphere, South adds a selection, East toggles the
            // label, and West reaches ToggleSize through SelectorToggleTool.
            switch (trackpad_position)
            {
                case TrackpadPosition.North:
                    if (collision_parameters._colliding_object != null)
                    {
                        SelectorSphereScript selector_sphere_script = collision_parameters._colliding_object.GetComponent<SelectorSphereScript>();
                        if (selector_sphere_script != null)
                        {
                            // A delete happens only when the touched object carries a
                            // SelectorSphereScript; any other touched object does nothing.
                            SelectorDelete(render_resource_handle, steam_vr_input_source, selector_sphere_script.gameObject);
                            OnSelectorPanelUpdate?.Invoke(render_resource_handle, GetSelectorPositions(render_resource_handle));
                            OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.Selector);
                        }
                    }
                    break;
                case TrackpadPosition.South:
                    SelectorAdd(render_resource_handle);
                    // The selector panel data comes from GetSelectorPositions, which forwards to
                    // GetSelectedVoxels, and it is read after the add.
                    OnSelectorPanelUpdate?.Invoke(render_resource_handle, GetSelectorPositions(render_resource_handle));
                    OnUpdateWidgetPanelData?.Invoke(render_resource_handle, WidgetType.Selector);
                    break;
                case TrackpadPosition.East:
                    SelectorToggleLabel(render_resource_handle, steam_vr_input_source);
                    break;
                case TrackpadPosition.West:
                    SelectorToggleTool(render_resource_handle, steam_vr_input_source);
                    break;
            }
        }

        private void SelectorControllerEnter(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                SelectorSphereScript selector_sphere_script = collision_parameters._colliding_object.GetComponent<SelectorSphereScript>();
                if (selector_sphere_script != null && selector_sphere_script.enabled == true)
                {
                    // The highlight here is a fixed gray passed to SetColor, not a
                    // SetCollisionColor call as the measure tools use.
                    selector_sphere_script.SetColor(Color.gray);
                }
            }
        }

        private void SelectorControllerExit(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters)
        {
            if (collision_parameters._colliding_object != null)
            {
                SelectorSphereScript selector_sphere_script = collision_parameters._colliding_object.GetComponent<SelectorSphereScript>();
                if (selector_sphere_script != null)
                {
                    // This restores the sphere's label color: the label is cast to int and used as
                    // an index into Constants.LABEL_COLORS, so every label value needs a matching
                    // entry.
                    selector_sphere_script.SetColor(Constants.LABEL_COLORS[(int)selector_sphere_script._label]);
                }
            }
        }

        public int GetSelector(Diva.Volume.RenderResourceHandle render_resource_handle, ref Selection[] selections)
        {
            RenderVolume<T> render_volume = _render_volumes[render_resource_handle._system_id];
            // Selections come from the interact instance's selector, with the same overwrite and 0
            // or -1 return convention as the measure getters.
            selections = render_volume._interact_instance._selector_instance.GetSelectorArray();
            if (selections != null)
            {
                return 0;
            }
            return -1;
        }

        public long[] GetSelectorVoxelCount(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // The array from the selector instance is returned as is, with no null check on the
            // volume.
            return _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.GetSelectorVoxelCount();
        }

        public bool SelectorLoaded(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // This is true when the selector instance's SelectionsExist reports that selections
            // are present.
            return _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.SelectionsExist();
        }

        // Selector Methods

        public void SelectorDelete(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source, GameObject selector_go)
        {
            _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.DeleteSelection(selector_go);
        }

        /// <summary>
        /// Despite the name, this returns the result of GetSelectedVoxels as Vector3[][].
        /// </summary>
        public Vector3[][] GetSelectorPositions(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            return _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.GetSelectedVoxels();
        }

        public uint[][] GetSelectorSizes(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // Sizes come back as uint[][], the type SelectorLoad expects alongside the positions.
            return _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.GetSelectorSizes();
        }

        public void SelectorAdd(Diva.Volume.RenderResourceHandle render_resource_handle)
        {
            // AddSelection gets no arguments here, so anything it needs comes from the selector
            // instance's own state.
            _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.AddSelection();
        }

        public void SelectorLoad(Diva.Volume.RenderResourceHandle render_resource_handle, Vector3[][] local_positions, uint[][] selection_sizes)
        {
            // Positions and sizes are handed to LoadSelections together in one call.
            _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.LoadSelections(local_positions, selection_sizes);
        }

        public void SelectorToggleLabel(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source)
        {
            _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.ToggleLabel();
        }

        public void SelectorToggleTool(Diva.Volume.RenderResourceHandle render_resource_handle, SteamVR_Input_Sources steam_vr_input_source)
        {
            // This is the action behind the West trackpad press; it forwards to ToggleSize on the
            // selector instance.
            _render_volumes[render_resource_handle._system_id]._interact_instance._selector_instance.ToggleSize();
        }
    }
}
