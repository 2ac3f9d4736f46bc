/*
 * Lets an alpha call nearby creatures of its kind against a living player who hit it or killed it,
 * limited by a cooldown stored on the alpha's ZDO. Rally collects candidate creatures and their
 * squared distances into two parallel buffers. AlphaRules.PickResponders then chooses responders
 * by index. The call time is stamped, AmbientNet.Rally is notified, and each responder gets a
 * RabidDriver, added if missing, with a staggered start delay.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>
///   When a player strikes (or kills) an alpha, up to a configured number of nearby creatures of the
///   same kind rally against the attacker for a while, with a bite bonus. Calls are cooldown-limited
///   per alpha.
/// </summary>
public static class AlphaEffect
{
    /// <summary>
    /// ZDO key holding the last call time in milliseconds as a long; an absent key reads as 0.
    /// </summary>
    private const string KCall = "pm_alpha_call";

    // Reused candidate buffers, cleared before and after each use.
    private static readonly List<Character> _mates = new(16);
    /// <summary>
    /// Squared distance to the alpha for the creature at the same index in _mates; PickResponders
    /// returns indices into both lists.
    /// </summary>
    private static readonly List<float> _sq = new(16);

    public static void Rally(Character alpha, Character attacker, bool died)
    {
        if (alpha == null || attacker == null || !attacker.IsPlayer() || attacker.IsDead())
            return;
        var cfg = Plugin.Cfg;
        var alphaView = alpha.GetComponent<ZNetView>();
        if (alphaView == null || !alphaView.IsValid())
            return;
        var zAlpha = alphaView.GetZDO();
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        double last = zAlpha != null ? zAlpha.GetLong(KCall, 0L) / 1000.0 : 0;
        // Rallying is cooldown-limited per alpha.
        if (!AlphaRules.ShouldCall(true, died, now, last,
                cfg.EffectFloat("alpha", "callCooldown", 20f))) return;
        float radius = cfg.EffectFloat("alpha", "herdRadius", 25f);
        float seconds = cfg.EffectFloat("alpha", "rallySeconds", 12f);
        float bonus = cfg.EffectFloat("alpha", "rallyBiteBonus", 0.5f);
        // Rounded, then held to 1–12: a setting of 3.4 gives 3, 20 gives 12 and 0 gives 1.
        int herdMax = Mathf.Clamp(Mathf.RoundToInt(
            cfg.EffectFloat("alpha", "herdMax", 3f)), 1, 12);
        float delay = cfg.EffectFloat("alpha", "callDelay", 0.8f);
        float leash = cfg.EffectFloat("alpha", "leash", 40f);
        var origin = alpha.transform.position;

        _mates.Clear();
        _sq.Clear();
        // The buffers are static and shared, so the finally block empties them even on the early
        // return when nobody responds.
        try
        {
            // Same name only; hidden mimics, mannequins, companions and golden ones stay out.
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var m = all[i];
                if (m == null || m == alpha || m.IsDead() || m.IsPlayer() || m.IsTamed()) continue;
                if (m.m_name != alpha.m_name) continue;
                if (MimicEffect.IsHidden(m)) continue;
                var view = m.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                if (MobRegistry.TryGet(m, out var me) && (me.Has(Mut.Mannequin) ||
                    me.IsCompanion || me.Has(Mut.Golden))) continue;
                _mates.Add(m);
                _sq.Add((m.transform.position - origin).sqrMagnitude);
            }
            var rescue = AlphaRules.PickResponders(_sq, radius, herdMax);
            if (rescue.Count == 0) return;
            // Stamped only once at least one responder exists, so a call that finds nobody does
            // not start the cooldown.
            if (zAlpha != null) zAlpha.Set(KCall, (long)(now * 1000));
            AmbientNet.Rally(origin, radius);
            for (int ri = 0; ri < rescue.Count; ri++)
            {
                var m = _mates[rescue[ri]];
                var v = m.GetComponent<ZNetView>();
                if (!v.IsOwner()) v.ClaimOwnership();
                var drv = m.GetComponent<RabidDriver>();
                if (drv == null) drv = m.gameObject.AddComponent<RabidDriver>();
                // The delay is computed from the responder's position in the pick order, so
                // responders start one after another rather than all at once.
                drv.Rally(attacker, alpha, seconds, bonus, AlphaRules.Delay(ri, delay, 6f), leash);
            }
        }
        finally
        {
            _mates.Clear();
            _sq.Clear();
        }
    }
}
