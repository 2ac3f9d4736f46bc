// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class Floating : MonoBehaviour
{
    // The sea surface; the stand-in world has no water unless it is set.
    public static float s_waterLevel = -10000f;

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return type == LiquidType.Tar ? -10000f : s_waterLevel;
    }
}
