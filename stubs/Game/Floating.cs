// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class Floating : MonoBehaviour
{
    // The stand-in world has no water: the surface lies far below.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) { return -10000f; }
}
