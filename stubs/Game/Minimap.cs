// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public bool m_largeMapOpen;
    public bool m_textInputActive;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() { return instance != null && instance.m_largeMapOpen; }
    public static bool InTextInput() { return instance != null && instance.m_textInputActive; }
}
