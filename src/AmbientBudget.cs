using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>Decides which creatures may animate at once: the nearest ones, up to the configured cap.</summary>
internal static class AmbientBudget
{
    private static readonly List<AmbientLook> All = new();
    private static readonly HashSet<AmbientLook> Allowed = new();
    private static readonly List<float> Dist = new();
    private static readonly List<AmbientLook> Cand = new();
    private static float _at = -10f;

    public static void Add(AmbientLook l) { if (!All.Contains(l)) All.Add(l); }
    public static void Remove(AmbientLook l) { All.Remove(l); Allowed.Remove(l); }

    /// <summary>
    ///   May this creature animate? Re-evaluated at most every 0.4 s, nearest to the camera (or the
    ///   local player) first.
    /// </summary>
    public static bool Ok(AmbientLook l)
    {
        // The second test forces a refresh if Time.time goes backwards, such as after a reset.
        if (Time.time - _at >= 0.4f || Time.time < _at) Refresh();
        return Allowed.Contains(l);
    }

    private static void Refresh()
    {
        _at = Time.time;
        Allowed.Clear();
        Dist.Clear();
        Cand.Clear();

        var cam = Camera.main;
        var player = Player.m_localPlayer;
        var from = cam != null ? cam.transform.position
            : player != null ? player.transform.position : Vector3.zero;
        // With no camera and no player, Allowed stays empty, so nothing animates.
        if (cam == null && player == null) return;

        // Walking backwards lets destroyed entries be removed in place; Cand and Dist stay
        // index-aligned.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            var l = All[i];
            if (l == null) { All.RemoveAt(i); continue; }
            if (!l.WantsIdle) continue;
            Cand.Add(l);
            Dist.Add((l.transform.position - from).magnitude);
        }

        int most = Plugin.AmbientMost != null ? Plugin.AmbientMost.Value : 12;
        // Budget returns indices into Dist, which match Cand.
        foreach (int i in AmbientRules.Budget(Dist, most, AmbientRules.IdleRange))
        {
            Allowed.Add(Cand[i]);
        }
    }
}
