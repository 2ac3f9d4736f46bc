// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;

// The game's input layer: named buttons and the gamepad. Nothing is pressed unless a host says so.
public static class ZInput
{
    public static bool m_gamepadActive;
    public static readonly HashSet<string> m_buttonsDown = new HashSet<string>();
    public static float m_joyRightStickY;

    public static bool IsGamepadActive() { return m_gamepadActive; }
    public static bool GetButtonDown(string name) { return m_buttonsDown.Contains(name); }
    public static float GetJoyRightStickY() { return m_joyRightStickY; }
}
