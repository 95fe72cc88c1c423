/*
 * Stand-in for Unity's Input System keyboard (UnityEngine.InputSystem.Keyboard, KeyControl), with
 * the keys that the plugin reads. The host presses a key with Press; it is down for the next frame.
 */
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }

        public readonly KeyControl f5Key = new KeyControl(), f6Key = new KeyControl(), f7Key = new KeyControl(),
            f8Key = new KeyControl(), f9Key = new KeyControl(), f10Key = new KeyControl(),
            shiftKey = new KeyControl(), ctrlKey = new KeyControl();

        readonly List<KeyControl> _pressed = new List<KeyControl>();

        /// <summary>The host's key press: the key (F5 to F10), with the modifiers held, for one frame.
        /// False for a key this keyboard does not have.</summary>
        public bool Press(string key, bool shift, bool ctrl)
        {
            var k = key.ToUpperInvariant() switch
            {
                "F5" => f5Key, "F6" => f6Key, "F7" => f7Key, "F8" => f8Key, "F9" => f9Key, "F10" => f10Key,
                _ => null
            };
            if (k == null) return false;
            _pressed.Add(k);
            if (shift) _pressed.Add(shiftKey);
            if (ctrl) _pressed.Add(ctrlKey);
            return true;
        }

        internal void BeginFrame()
        {
            foreach (var k in _pressed) k.isPressed = k.wasPressedThisFrame = true;
        }

        internal void EndFrame()
        {
            foreach (var k in _pressed) k.isPressed = k.wasPressedThisFrame = false;
            _pressed.Clear();
        }
    }
}
