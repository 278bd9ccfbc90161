using Diva.Events;
using UnityEngine;
using Valve.VR;

namespace Diva.Scene.Interaction
{
    /// <summary>
    /// On the master controller: turns trackpad clicks and touches into the events that
    /// ContextScene forwards to the active tool.
    /// </summary>
    public class ControllerScript : MonoBehaviour
    {
        public SteamVR_Input_Sources _input_source = SteamVR_Input_Sources.Any;
        // The trackpad's click (its down state) and its axis, each component in [-1, 1]
        public SteamVR_Action_Boolean _trackpad_click;
        public SteamVR_Action_Vector2 _trackpad_axis;

        // What the controller touches now, handed on with every event
        public CollisionParameters _collision_parameters = new CollisionParameters();

        public event TrackpadClickEventHandler OnTrackpadClickDown;
        public event ControllerCollisionEventHandler OnControllerEnter;
        public event ControllerCollisionEventHandler OnControllerExit;

        /// <summary>
        /// The direction of the axis' larger component: North/South for y, East/West for x. A tie
        /// goes to North/South.
        /// </summary>
        public static TrackpadPosition GetTrackpadPosition(Vector2 axis)
        {
            if (Mathf.Abs(axis.y) >= Mathf.Abs(axis.x))
            {
                return axis.y >= 0.0f ? TrackpadPosition.North : TrackpadPosition.South;
            }
            return axis.x >= 0.0f ? TrackpadPosition.East : TrackpadPosition.West;
        }

        private void Update()
        {
            if (_trackpad_click.GetStateDown(_input_source))
            {
                TrackpadPosition trackpad_position = GetTrackpadPosition(_trackpad_axis.GetAxis(_input_source));
                OnTrackpadClickDown?.Invoke(_input_source, _collision_parameters, trackpad_position);
            }
        }

        /// <summary>
        /// The touched object becomes the colliding object. Its volume is the BoxInteraction on it
        /// or above it (the tools' objects hang under the volume's box).
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            _collision_parameters._colliding_object = other.gameObject;
            BoxInteraction box_interaction = other.GetComponentInParent<BoxInteraction>();
            if (box_interaction != null)
            {
                _collision_parameters._render_resource_handle = box_interaction._render_resource_handle;
            }

            OnControllerEnter?.Invoke(_input_source, _collision_parameters);
            other.GetComponent<IVRInteractable>()?.OnControllerEnter(_collision_parameters);
        }

        /// <summary>
        /// The handlers see the object being left; afterwards nothing is touched. Leaving the
        /// volume's box itself also forgets the volume.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            _collision_parameters._colliding_object = other.gameObject;
            OnControllerExit?.Invoke(_input_source, _collision_parameters);
            other.GetComponent<IVRInteractable>()?.OnControllerExit(_collision_parameters);

            _collision_parameters._colliding_object = null;
            if (other.GetComponent<BoxInteraction>() != null)
            {
                _collision_parameters._render_resource_handle = null;
            }
        }
    }
}
