// Stand-in for Unity's Input System (UnityEngine.InputSystem): the keyboard the mod reads. The host
// presses a key; it reads as pressed in the one frame that follows.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        internal bool pending;
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();
        public static Keyboard current { get; internal set; } = new Keyboard();

        KeyControl Key(string name) => keys.TryGetValue(name.ToUpperInvariant(), out KeyControl k) ? k : keys[name.ToUpperInvariant()] = new KeyControl();
        public KeyControl fKey => Key("F");
        public KeyControl lKey => Key("L");
        public KeyControl f6Key => Key("F6");
        public KeyControl f7Key => Key("F7");
        public KeyControl f8Key => Key("F8");
        public KeyControl f9Key => Key("F9");
        public KeyControl f10Key => Key("F10");
        public KeyControl f11Key => Key("F11");

        // Host side: the key goes down in the next frame.
        public void Press(string name) => Key(name).pending = true;

        internal void BeginFrame()
        {
            foreach (KeyControl k in keys.Values)
            {
                k.wasPressedThisFrame = k.pending;
                k.pending = false;
            }
        }
    }
}
