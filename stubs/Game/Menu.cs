// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

// The pause menu.
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
