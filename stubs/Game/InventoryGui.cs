// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// The inventory window.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public void Hide() { m_visible = false; }
}
