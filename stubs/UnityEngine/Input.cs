/*
 * Stand-in for the Unity engine's clock and keyboard: Time on the unscaled clock that the frame
 * loop advances, Input.GetKeyDown for keys the host presses, and the KeyCode names KillCam uses.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Space,
        F7,
        F8,
        F9,
        F10
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }
}
