namespace MutagenicWilds;

/// <summary>What a world's charge bars answer with, as logic the tests can reach.</summary>
public static class BarRules
{
    /// <summary>How far a bar lifts its root for a scaled creature: half the collider's
    /// height times the scale's excess over one. Unscaled animals and NaN inputs answer
    /// exactly 0, and the scale is clamped so a corrupt value cannot fling a bar
    /// off-canvas.</summary>
    public static float TopCorrection(float colliderHeight, float scale)
    {
        if (float.IsNaN(colliderHeight) || float.IsNaN(scale) || colliderHeight <= 0f) return 0f;
        // Clamping to [0.05, 20] bounds the lift. Height 2 at scale 3 lifts 2, and scale 0.5
        // lowers it by 0.5.
        if (scale < 0.05f) scale = 0.05f;
        else if (scale > 20f) scale = 20f;
        return colliderHeight * 0.5f * (scale - 1f);
    }
}
