// Stand-in for SteamVR's Valve.VR input API: plain C#, no device; the host sets each action's state as the
// controller would. Written for this project's callers.
using UnityEngine;

namespace Valve.VR
{
    public enum SteamVR_Input_Sources
    {
        Any,
        RightHand
    }

    /// <summary>
    /// A button. GetStateDown is true during the one Engine.Frame that follows the host's SetState(source, true)
    /// on a released button. Any reads as any source.
    /// </summary>
    public class SteamVR_Action_Boolean
    {
        private readonly bool[] _state = new bool[2];
        private readonly int[] _down_frame = { -1, -1 };

        /// <summary>Host only (not a SteamVR API): the button of source is now pressed (true) or released.</summary>
        public void SetState(SteamVR_Input_Sources source, bool state)
        {
            int i = (int)source;
            if (state && !_state[i]) _down_frame[i] = Time.frameCount + 1;
            _state[i] = state;
        }

        public bool GetStateDown(SteamVR_Input_Sources inputSource) => Read(inputSource, i => _down_frame[i] == Time.frameCount);

        private static bool Read(SteamVR_Input_Sources source, System.Func<int, bool> at)
        {
            if (source != SteamVR_Input_Sources.Any) return at((int)source);
            return at(0) || at(1);
        }
    }

    /// <summary>A two-axis input such as a trackpad: the host sets the axis of each source, GetAxis reads it.</summary>
    public class SteamVR_Action_Vector2
    {
        private readonly Vector2[] _axis = new Vector2[2];
        private Vector2 _last;

        /// <summary>Host only (not a SteamVR API): the axis of source, each component in [-1, 1].</summary>
        public void SetAxis(SteamVR_Input_Sources source, Vector2 axis)
        {
            _axis[(int)source] = axis;
            _last = axis;
        }

        /// <summary>The source's axis; for Any, the axis last set on any source.</summary>
        public Vector2 GetAxis(SteamVR_Input_Sources inputSource) => inputSource == SteamVR_Input_Sources.Any ? _last : _axis[(int)inputSource];
    }
}
