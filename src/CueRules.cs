using System;
using System.Collections.Generic;
using System.Linq;

namespace MutagenicWilds;

/// <summary>Which sources of a cue column carry a sound of their own, and whether a
/// creature has just been brought into the world.</summary>
public static class CueRules
{
    /// <summary>Indices of a cue column that are enabled, declare audio, and declare no
    /// body effect of their own.</summary>
    public static List<int> SoundEntries(bool[] enabled, bool[] audio, bool[] body)
    {
        var hits = new List<int>();
        if (enabled == null || audio == null || body == null) return hits;
        // Only indices present in all three arrays are read, so mismatched lengths truncate to the
        // shortest.
        for (int i = 0, n = Math.Min(enabled.Length, Math.Min(audio.Length, body.Length)); i < n; i++)
            if (enabled[i] && audio[i] && !body[i]) hits.Add(i);
        return hits;
    }

    /// <summary>Indices that declare no audio.</summary>
    public static List<int> WithoutAudio(bool[] audio)
    {
        var hits = new List<int>();
        if (audio == null) return hits;
        for (int i = 0; i < audio.Length; i++) if (!audio[i]) hits.Add(i);
        return hits;
    }

    /// <summary>Whether a creature is one that has just been brought into the world, not
    /// one reconstructed at login: its age lies between one second in the future and
    /// the window.</summary>
    public static bool Fresh(long bornTicks, long nowTicks, double windowSeconds)
    {
        if (bornTicks <= 0L) return false;
        double age = (nowTicks - bornTicks) / 1e7;
        // One second of future age is tolerated for clock skew. Ticks are 1e7 per second.
        return age >= -1d && age <= windowSeconds;
    }

    /// <summary>The index of the first source with a positive sound count.</summary>
    public static int FirstWithSound(int[] counts)
    {
        if (counts == null) return -1;
        for (int i = 0; i < counts.Length; i++) if (counts[i] > 0) return i;
        return -1;
    }
}
