using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Vampiric: a fraction of the damage the mob deals goes back to it as
    /// health, and it burns in daylight.
    /// </summary>
    public static class VampiricEffect
    {
        const string DrainRpc = "pm_EffectDrain";

        static float F(string key, float fallback)
        {
            return Plugin.Cfg.EffectFloat("vampiric", key, fallback);
        }

        static readonly MethodInfo MRoof = AccessTools.Method(typeof(Character), "IsUnderRoof");

        // under a roof or indoors
        internal static bool Sheltered(Character c) { return UnderRoof(c) || c.InInterior(); }
        static bool UnderRoof(Character c)
        {
            if (MRoof == null) return false;
            try { return (bool)MRoof.Invoke(c, null); }
            catch (System.Exception) { return false; }
        }

        // ---------------------------------------------------------- heal

        // `e` is forwarded to Rate so it need not look the mob up again
        public static void Lifesteal(Character attacker, float dealt, MobEntry e = null)
        {
            if (dealt <= 0f) return;
            // For example, with the default 0.75 rate, 40 damage dealt heals 30.
            attacker.Heal(dealt * Rate(e), true); // showHealingMessage: visible
        }

        /// <summary>
        /// Heal a mob from damage it dealt through an effect, also when the
        /// local process is not its owner.
        /// </summary>
        public static void EffectLifesteal(Character attacker, ZNetView attackerNv, float drained)
        {
            if (attacker == null || drained <= 0f) return;
            if (attackerNv == null) attackerNv = attacker.GetComponent<ZNetView>();
            if (attackerNv == null || !attackerNv.IsValid()) return;

            // The owner applies the heal itself; any other process routes it to the owner over
            // RPC.
            if (attackerNv.IsOwner()) { AddDrain(attacker, attackerNv, drained); return; }
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(attackerNv.GetZDO().GetOwner(),
                    DrainRpc, new object[] { attackerNv.GetZDO().m_uid, drained });
            }
            catch (Exception ex) { Safe.Err("Vampiric effect drain send", ex); }
        }

        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<ZDOID, float>(DrainRpc, OnDrain); }
            catch (Exception ex) { Plugin.Log.LogWarning("Vampiric: could not register RPC: " + ex.Message); }
        }

        static void OnDrain(long sender, ZDOID id, float drained)
        {
            try
            {
                // Non-positive or huge amounts are dropped, and the heal is capped at max health
                // below.
                if (ZNetScene.instance == null || drained <= 0f || drained > 1e6f) return;
                var go = ZNetScene.instance.FindInstance(id);
                if (go == null) return;
                var c = go.GetComponent<Character>();
                var nv = go.GetComponent<ZNetView>();
                if (c == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                // only the local process or, on a server, a connected peer may heal the mob
                bool trusted = sender == ZNet.GetUID()
                    || ZNet.instance == null || !ZNet.instance.IsServer() // client: nobody below to ask
                    || ZNet.instance.GetPeer(sender) != null;
                if (!trusted) return;
                AddDrain(c, nv, Mathf.Min(drained, c.GetMaxHealth()));
            }
            catch (Exception ex) { Safe.Err("Vampiric effect drain receive", ex); }
        }

        // --------------------------------------------------- the group register
        //
        // Per attacker, the drained damage is gathered over a short window and
        // healed as a whole.
        static readonly Dictionary<ZDOID, DrainRules.Group> _groups = new Dictionary<ZDOID, DrainRules.Group>();
        static readonly List<ZDOID> _stale = new List<ZDOID>();
        static float _groupsSwept;

        static void AddDrain(Character c, ZNetView nv, float drained)
        {
            if (c.IsDead()) return;
            MobEntry e;
            // Immortal mobs drain too, at their own rate.
            if (!MobRegistry.TryGet(c, out e) || (!e.Has(Mut.Vampiric) && !e.Has(Mut.Immortal))) return;

            float now = Time.time;
            // The sweep runs at most once every 30 seconds.
            if (now - _groupsSwept > 30f) { _groupsSwept = now; SweepGroups(now); }

            var id = nv.GetZDO().m_uid;
            DrainRules.Group g;
            _groups.TryGetValue(id, out g);
            // the group window follows the radiating tick period
            float period = Plugin.Cfg.EffectFloat("radiating", "tickSeconds", 2f);
            // Add returns a nonzero total only when a window closes, so many small drains heal in
            // one go.
            float whole = DrainRules.Add(ref g, now, drained, DrainRules.WindowFor(period));
            _groups[id] = g;
            if (whole > 0f) Lifesteal(c, whole, e);
        }

        // drop stale groups, or the dictionary grows across a session
        static void SweepGroups(float now)
        {
            _stale.Clear();
            foreach (var kv in _groups)
                if (now - kv.Value.start > 10f) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++) _groups.Remove(_stale[i]);
        }

        /// <summary>Share of the damage dealt that returns to the mob as health.</summary>
        public static float Rate(MobEntry e)
        {
            // Immortal comes before the elder check, so an immortal elder gets the ancient rate.
            if (e != null && e.Has(Mut.Immortal)) return F("ancientLifesteal", 1.5f);
            if (e != null && e.nv != null && e.nv.IsValid() && MutationStore.IsElder(e.nv.GetZDO()))
                return F("elderLifesteal", 1f);
            return F("lifesteal", 0.75f);
        }

        // ---------------------------------------------------------- sunlight

        public static void Tick(MobEntry e)
        {
            Character c = e.c;
            if (c == null || c.IsDead() || ZNet.instance == null) return;

            bool daylight = EnvMan.IsDaylight();
            try { VampiricShelter.Step(e, daylight); }
            catch (Exception ex) { Safe.Err("VampiricShelter.Step", ex); }
            // At night the owed burn is reset, so damage carried over from the previous day never
            // lands.
            if (!daylight) { e.sunOwed = 0f; return; }
            // elders do not burn
            if (e.nv != null && e.nv.IsValid() && MutationStore.IsElder(e.nv.GetZDO())) return;

            // under a roof or indoors it is safe
            if (Sheltered(c)) { e.sunOwed = 0f; return; }

            // outdoors in daylight it burns
            float rate = F("daylightBurnPctMaxHpPerSec", 0.01f);
            if (rate <= 0f) return;
            // the one second's share
            float burn = ShelterRules.BurnNow(ref e.sunOwed, c.GetMaxHealth(), rate, 1f);
            if (burn <= 0f) return;
            var fake = new HitData();
            fake.m_point = c.transform.position;
            fake.m_damage.m_damage = burn;
            c.Damage(fake);
        }
    }

    /// <summary>
    /// Whether a Vampiric mob is rolled as an Elder at spawn.
    /// </summary>
    public static class ElderRoll
    {
        public static bool Roll(MutationConfig cfg, System.Collections.Generic.IList<string> ids, System.Random rng)
        {
            if (ids == null || !ids.Contains("vampiric")) return false;
            // Friendly and mannequin vampirics are always rolled as elders.
            if (ids.Contains("friendly") || ids.Contains("mannequin")) return true;
            if (MutationConfig.IsExodia(ids) && cfg.EffectFloat("vampiric", "exodiaAlwaysElder", 1f) > 0.5f)
                return true;
            return rng.NextDouble() < cfg.EffectFloat("vampiric", "elderChance", 0.25f);
        }
    }

    /// Vampiric seeks shelter during daylight.
    public static class VampiricShelter
    {
        internal static float F(string key, float fallback)
        {
            return Plugin.Cfg.EffectFloat("vampiric", key, fallback);
        }

        public static void Step(MobEntry e, bool daylight)
        {
            var c = e.c;
            if (c == null) return;
            var mine = c.GetComponent<ShelterSeeker>();
            var ai = c.GetComponent<MonsterAI>();
            if (!ShelterRules.Wants(
                    F("seekShelter", 1f) > 0.5f,
                    F("daylightBurnPctMaxHpPerSec", 0.01f),
                    daylight,
                    Exempt(e, c, ai)))
            {
                // Shelter is let go as soon as it is no longer wanted, for example at night.
                if (mine != null) mine.Release();
                return;
            }
            if (mine == null) mine = c.gameObject.AddComponent<ShelterSeeker>();
            mine.Seek(ai, e);
        }

        static bool Exempt(MobEntry e, Character c, MonsterAI ai)
        {
            // Mobs without an active MonsterAI, and dead, tamed, companion or non-targeting mobs,
            // are left where they are.
            if (ai == null || !ai.enabled || c.IsDead() || c.IsTamed() || e.IsCompanion || e.NoTargeting)
                return true;
            if (e.Has(Mut.Immortal) || e.Has(Mut.Golden) || e.Has(Mut.Mannequin)
                || e.Has(Mut.Mimic) || MimicEffect.IsHidden(c)) return true;
            if (e.nv != null && e.nv.IsValid() && MutationStore.IsElder(e.nv.GetZDO()))
                return true;   // elders do not burn, so they need no shelter
            return false;
        }
    }
}
