// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// A trader's shop window.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
