// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    // Keys are pressed by the host or a test: a press is seen until EndFrame, which
    // the engine loop calls at the end of each frame; a pressed key is held until released.
    public static class Input
    {
        static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>(), _held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKey(KeyCode key) => _held.Contains(key);

        public static void SimulateKeyDown(KeyCode key) { if (_held.Add(key)) _down.Add(key); }
        public static void SimulateKeyUp(KeyCode key) => _held.Remove(key);
        public static void EndFrame() => _down.Clear();
    }
}
