/*
 * Harmony prefix on WearNTear.Damage that cancels the hit when a registered companion strikes a
 * piece a player placed. Any other hit, or an error, lets the game's damage run.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // Companions do not damage pieces placed by players
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    static class LoyalBuildingPatch
    {
        static bool Prefix(WearNTear __instance, HitData hit)
        {
            // With no companions registered, the registry lookup is skipped entirely.
            if (MobRegistry.Companions.Count == 0 || hit == null || __instance == null) return true;
            try
            {
                Character attacker = hit.GetAttacker();
                MobEntry e;
                if (attacker == null || attacker.IsPlayer() || !MobRegistry.TryGet(attacker, out e) ||
                    !e.IsCompanion) return true;
                Piece p = __instance.GetComponent<Piece>();
                // Returning false skips the original Damage; pieces that have no Piece component
                // still take damage.
                return p == null || !p.IsPlacedByPlayer();   // only spare what a player built
            }
            catch (Exception ex) { Safe.Err("Loyal building guard", ex); return true; }
        }
    }
}
