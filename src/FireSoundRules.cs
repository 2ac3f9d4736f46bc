/*
 * Picks a fire voice for a flame height. Want maps the height to a tier index with hysteresis, and
 * Nearest falls back to the closest tier that has a sound.
 */
using System;

namespace MutagenicWilds;

/// <summary>The fire voices' pick, kept away from Unity and within reach of the tests.</summary>
public static class FireSoundRules
{
    public static int Want(float height, float[] from, int current)
    {
        int want = 0;
        for (int i = 1; i < from.Length; i++) if (height >= from[i]) want = i;
        // Leaving the current tier needs 8% past its boundary. For example, with from {0,2,5},
        // current 1 and height 5.2, want becomes 2, but 5.2 is under 5.4, so it stays 1.
        if (current >= 0 && current < from.Length && want != current)
        {
            float boundary = want > current
                ? from[want] * 1.08f
                : from[current] * 0.92f;
            if (want > current ? height < boundary : height > boundary) want = current;
        }
        return want;
    }

    public static int Nearest(int want, int count, Func<int, bool> has)
    {
        if (count <= 0) return -1;
        if (want < 0) want = 0;
        if (want >= count) want = count - 1;
        // Searches outward from want, trying the lower index before the higher one at each
        // distance.
        for (int step = 0; step < count; step++)
        {
            int down = want - step, up = want + step;
            if (down >= 0 && has(down)) return down;
            if (step > 0 && up < count && has(up)) return up;
        }
        return -1;
    }
}
