// Stand-in for Unity's input: the key codes the plug-ins name, and the keys held and pressed in this frame, which a
// run sets (a pressed key is held too).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, E = 101, F = 102, G = 103, H = 104, LeftAlt = 308 }

    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return held.Contains(key) || pressed.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
    }
}
