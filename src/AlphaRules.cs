using System;
using System.Collections.Generic;

namespace MutagenicWilds;

/// <summary>
/// Who answers when alpha_frenzy calls, and how that plays out over time: who hears
/// about it first, who hears about it last, and when answering it has to stop.
///
/// Pure on purpose, so the order and the timing can be tested without the game.
/// </summary>
public static class AlphaRules
{
    /// <summary>The members of a pack within earshot of the call, nearest first, capped at
    /// max. Ties go to the lower index, so the result never depends on in which order the
    /// caller happened to hand the distances over.</summary>
    public static List<int> PickResponders(IList<float> sqDistances, float radius, int max)
    {
        var chosen = new List<int>();
        if (sqDistances == null || max <= 0 || float.IsNaN(radius) || radius <= 0f) return chosen;
        // Inputs are squared distances, so the radius is squared once here rather than rooting
        // every entry.
        float limit = radius * radius;
        var eligible = new List<int>();
        for (int i = 0; i < sqDistances.Count; i++)
        {
            float d = sqDistances[i];
            // NaN and negative distances are dropped. A NaN kept in the list would break the
            // sort's ordering.
            if (float.IsNaN(d) || d < 0f || d > limit) continue;
            eligible.Add(i);
        }
        eligible.Sort((a, b) =>
        {
            int byDistance = sqDistances[a].CompareTo(sqDistances[b]);
            return byDistance != 0 ? byDistance : a.CompareTo(b);
        });
        for (int i = 0; i < eligible.Count && i < max; i++) chosen.Add(eligible[i]);
        return chosen;
    }

    /// <summary>How long a member's response is held back: its rank among the responders,
    /// step seconds each, capped so nobody waits longer than cap. A negative rank or a
    /// non-positive step is no delay at all.</summary>
    public static float Delay(int rank, float step, float cap = 6f)
    {
        if (rank < 0 || float.IsNaN(step) || step <= 0f) return 0f;
        // Rank 0 already waits one step. With step 0.5, ranks 0, 1 and 2 wait 0.5, 1 and 1.5, and
        // nothing waits past cap.
        return Math.Min(Math.Max(0f, cap), (rank + 1) * step);
    }

    /// <summary>Whether a call is allowed to happen at all. Cooldown zero means there is no
    /// cooldown, so the next death always calls; a negative cooldown is read the same way.</summary>
    public static bool ShouldCall(bool enabled, bool died, double now, double lastCall, float cooldown)
    {
        if (!enabled || died || double.IsNaN(now)) return false;
        // A lastCall of zero or less means no call has happened yet.
        if (lastCall <= 0 || cooldown <= 0f) return true;
        double since = now - lastCall;
        // Since is negative when the clock went backwards past the last call, and that is allowed
        // to call rather than lock out.
        return since < 0 || since >= cooldown;
    }

    /// <summary>Whether an answering vigor should keep hunting: it has not run out of its
    /// hunt time, the alpha is not known to be dead, its target is still alive, and it is
    /// within its leash of that target.</summary>
    public static bool StillHunting(double now, double until, bool alphaKnown, bool alphaAlive, bool targetAlive, float targetDistance, float leash)
    {
        if (double.IsNaN(now) || now >= until) return false;
        if (alphaKnown && !alphaAlive) return false;
        if (!targetAlive) return false;
        // A non-positive leash or a NaN distance skips the leash check.
        if (leash > 0f && !float.IsNaN(targetDistance) && targetDistance > leash) return false;
        return true;
    }
}
