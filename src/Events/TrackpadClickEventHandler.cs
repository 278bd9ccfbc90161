using Diva.Scene;
using Valve.VR;

namespace Diva.Events
{
    /// <summary>
    /// A trackpad click on a controller: the source, what the controller touches and the pressed
    /// direction. The signature of ContextScene's …TrackpadClickDown handlers.
    /// </summary>
    public delegate void TrackpadClickEventHandler(SteamVR_Input_Sources steam_vr_input_source, CollisionParameters collision_parameters, TrackpadPosition trackpad_position);
}
