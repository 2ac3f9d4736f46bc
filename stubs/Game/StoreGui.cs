// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// A trader's shop window: no trader opens it here.
public class StoreGui : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}
