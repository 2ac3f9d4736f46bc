// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// The game's wrapper of the mouse cursor.
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static bool Visible
    {
        get { return Cursor.visible; }
        set { Cursor.visible = value; }
    }

    public static void Show() { Visible = true; }
}
