// Stand-in for the game's own assembly: see README.md.
// The game's input layer: named buttons and the gamepad. Nothing is pressed here.
public static class ZInput
{
    public static bool IsGamepadActive() { return false; }
    public static bool GetButtonDown(string name) { return false; }
    public static float GetJoyRightStickY() { return 0f; }
}
