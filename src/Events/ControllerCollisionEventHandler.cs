using Diva.Scene;
using Valve.VR;

namespace Diva.Events
{
    /// <summary>
    /// A controller starting or ending contact with an object. The signature of ContextScene's
    /// …ControllerEnter and …ControllerExit handlers.
    /// </summary>
    public delegate void ControllerCollisionEventHandler(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters);
}
