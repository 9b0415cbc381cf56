// Stand-in for the engine (no part of the real engine is available here): the keyboard that the
// host attaches and presses, and the legacy axes read from it.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem
{
    /// <summary>The keys the scripts and scenes name.</summary>
    public enum Key { None, A, D, Q, S, W, UpArrow, DownArrow, LeftArrow, RightArrow, RightShift }

    public class KeyControl
    {
        internal bool pressed;
        internal int downFrame = -1;

        public bool isPressed => pressed;
        public bool wasPressedThisFrame => downFrame == Time.frameCount;
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>Null until the host attaches a keyboard.</summary>
        public static Keyboard current { get; internal set; }

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control)) keys[key] = control = new KeyControl();
                return control;
            }
        }
    }
}

namespace UnityEngine
{
    public static class Input
    {
        /// <summary>"Horizontal" (A/D, left/right) or "Vertical" (W/S, up/down): -1, 0 or 1.</summary>
        public static float GetAxis(string axisName)
        {
            Keyboard k = Keyboard.current;
            if (k == null) return 0f;
            bool horizontal = axisName == "Horizontal";
            bool plus = horizontal ? k[Key.D].isPressed || k[Key.RightArrow].isPressed : k[Key.W].isPressed || k[Key.UpArrow].isPressed;
            bool minus = horizontal ? k[Key.A].isPressed || k[Key.LeftArrow].isPressed : k[Key.S].isPressed || k[Key.DownArrow].isPressed;
            return (plus ? 1f : 0f) - (minus ? 1f : 0f);
        }
    }
}
