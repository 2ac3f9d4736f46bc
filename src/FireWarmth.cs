using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // near a fire, frost is cleared first; warmth is then held off for the debuff duration
    public static class FireWarmth
    {
        // no warmth is granted before this time
        private static float _holdOffUntil;

        // when this last granted the game's fire warmth
        private static float _granted;

        public static void Warm(Player p, Vector3 from)
        {
            // While the hold-off runs no warmth is granted at all, so frost that was just cleared
            // is not followed at once by the fire effect.
            if (Time.time < _holdOffUntil) return;
            var se = p.GetSEMan();
            if (se == null) return;

            // Frost and warmth never come from the same call: with frost present this call only
            // clears it and starts the hold-off.
            if (ElementalEffect.HasFrost(se))
            {
                ElementalEffect.DropFrostNow(se);
                _holdOffUntil = Time.time + ElementalEffect.DebuffSeconds;
            }
            else { p.OnNearFire(from); _granted = Time.time; }
        }

        // Whether the local player's camp fire effect came from Warm() within
        // the last second. If so it is released and removed, and warmth is held
        // off for the debuff duration.
        public static bool CancelsWith(SEMan se)
        {
            var p = Player.m_localPlayer;
            // The one-second window ties the camp fire effect to a grant that Warm made on this
            // same player's SEMan; older effects and other SEMans pass through untouched.
            if (p == null || se == null || p.GetSEMan() != se
                || Time.time - _granted > 1f) return false;
            _holdOffUntil = Time.time + ElementalEffect.DebuffSeconds;
            // Moved far into the past so that a second check within the same second cannot match
            // this grant again.
            _granted = -100f;
            StatusHold.Release(se, StatusHold.CampFire);
            se.RemoveStatusEffect(StatusHold.CampFire, true);
            return true;
        }
    }
}
