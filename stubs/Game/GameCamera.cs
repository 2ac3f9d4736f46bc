// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

// The player's camera: each frame it captures the mouse for mouselook unless a window is open.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate() { UpdateMouseCapture(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible()
            || StoreGui.IsVisible() || Minimap.IsOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = free;
    }
}
