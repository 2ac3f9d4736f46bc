using System;
using UnityEngine;

namespace MutagenicWilds
{
    public struct StatMult
    {
        public float size;
        public float hp;
        public float dmg;
        public static StatMult One { get { return new StatMult { size = 1f, hp = 1f, dmg = 1f }; } }
    }

    public static class StatMods
    {
        const string KSize = "pm_sizemul";   // the creature's size multiplier (its adult size for a growing one)
        const string KHp = "pm_hpmul";       // the creature's health multiplier
        const string KDmg = "pm_dmgmul";
        const string KHpApplied = "pm_hpapplied";  // "this creature had its health set once"
        public const string KHpAdd = "pm_hpadd";   // flat extra health, from mutations like Undying that want a minimum bonus
        public const string KDmgAdd = "pm_dmgadd"; // flat extra damage, for the same
        const string KBabyFrom = "pm_babyfrom";     // game time ticks from when the creature started growing; absent = not growing

        static MutationConfig _ladderCfg;
        static System.Collections.Generic.List<Rung> _ladder;

        public static bool IsNeutral(StatMult m)
        {
            return Mathf.Approximately(m.size, 1f) && Mathf.Approximately(m.hp, 1f) && Mathf.Approximately(m.dmg, 1f);
        }

        public static bool KeepsHealthAsExodia(ZDO z)
        {
            return MutationStore.IsExodia(z) && Plugin.Cfg.EffectFloat("glass_cannon", "exodiaKeepsHealth", 1f) > 0.5f;
        }

        public static void AddFlat(ZDO z, float hp, float dmg)
        {
            // Flat bonuses accumulate on every call, so calling this twice for the same mutation
            // doubles the bonus.
            if (hp != 0f) z.Set(KHpAdd, z.GetFloat(KHpAdd, 0f) + hp);
            if (dmg != 0f) z.Set(KDmgAdd, z.GetFloat(KDmgAdd, 0f) + dmg);
        }

        public static StatMult FromIds(MutationConfig cfg, System.Collections.Generic.IEnumerable<string> ids)
        {
            StatMult r = StatMult.One;
            // The mutations' size effects add up; health and damage multiply.
            float growth = 0f;
            foreach (var id in ids)
            {
                // Size effects add: scales 1.5 and 1.2 give 1 + 0.5 + 0.2 = 1.7, not 1.8.
                growth += cfg.EffectFloat(id, "scale", 1f) - 1f;
                // Glass Cannon's health is set on its own in ApplyHealthOwner.
                if (id != "glass_cannon")
                    r.hp *= cfg.EffectFloat(id, "health", 1f);
                r.dmg *= cfg.EffectFloat(id, "damage", 1f);
            }
            // Shrinking effects adding past -1 would give zero or negative size, so size floors at
            // 0.1.
            r.size = Mathf.Max(0.1f, 1f + growth);
            return r;
        }

        public static void StartGrowing(ZDO z)
        {
            z.Set(KBabyFrom, ZNet.instance.GetTime().Ticks);
        }

        public static float GrowProgress(ZDO z)
        {
            long born = z.GetLong(KBabyFrom, 0L);
            // A stored zero means not growing; with no network instance there is no clock, so the
            // creature counts as grown.
            if (born == 0L || ZNet.instance == null) return 1f;   // not growing
            float s = Plugin.Cfg.offspring.growUpSec;
            if (s <= 0.5f) return 1f;                             // effectively 0: grown at once
            // Ticks are 100 ns; at growUpSec 600, 300 s after the start reads 0.5.
            return Mathf.Clamp01((float)((ZNet.instance.GetTime().Ticks - born) / (double)TimeSpan.TicksPerSecond / s));
        }

        public static bool IsGrowing(ZDO z)
        {
            return z.GetLong(KBabyFrom, 0L) != 0L && GrowProgress(z) < 1f;
        }

        // The configured share of the parent's final stats for one stat, 0.5
        // when it is not set.
        static float Start(string key)
        {
            float v;
            // Missing keys default to half the parent's stats.
            if (!Plugin.Cfg.offspring.statMultiplierOfParentFinalStats.TryGetValue(key, out v)) return 0.5f;
            return v;
        }

        // The size ladder, built once per config.
        static System.Collections.Generic.List<Rung> Ladder()
        {
            var cfg = Plugin.Cfg;
            // Rebuilt whenever the config object itself is replaced, not when its values change in
            // place.
            if (_ladder != null && ReferenceEquals(cfg, _ladderCfg)) return _ladder;
            var l = BuildLadder(cfg);
            _ladder = l;
            _ladderCfg = cfg;
            return l;
        }

        static readonly string[] LadderIds = { "tiny", "small", null, "large", "giant" };

        // Each rung is the effective multiplier itself (relative to the
        // unmutated creature), sorted by size; the null entry is the
        // unmutated creature. A size mutation missing from the config has no
        // rung.
        static System.Collections.Generic.List<Rung> BuildLadder(MutationConfig cfg)
        {
            var l = new System.Collections.Generic.List<Rung>();
            foreach (var id in LadderIds)
            {
                if (id == null)
                {
                    l.Add(new Rung { size = 1f, hp = 1f, dmg = 1f, move = 1f, atk = 1f });
                    continue;
                }
                // A missing size mutation is skipped, so the ladder may hold only the unmutated
                // rung.
                if (cfg == null || !cfg.mutations.ContainsKey(id)) continue;
                l.Add(new Rung
                {
                    size = cfg.EffectFloat(id, "scale", 1f),
                    hp = cfg.EffectFloat(id, "health", 1f),
                    dmg = cfg.EffectFloat(id, "damage", 1f),
                    move = cfg.EffectFloat(id, "moveSpeed", 1f),
                    atk = cfg.EffectFloat(id, "attackSpeed", 1f),
                });
            }
            // Sorted by size so LadderAt can scan upward; the order of LadderIds alone is not
            // trusted.
            l.Sort((a, b) => a.size.CompareTo(b.size));
            return l;
        }

        struct Rung { public float size, hp, dmg, move, atk; }

        // The ladder at a given size: interpolate between the two rungs the
        // size is between, and outside the ladder return the end rung.
        static Rung LadderAt(System.Collections.Generic.List<Rung> l, float size)
        {
            // With no rungs the stats stay neutral at any size.
            if (l.Count == 0) return new Rung { size = size, hp = 1f, dmg = 1f, move = 1f, atk = 1f };
            if (size <= l[0].size) return l[0];
            for (int i = 1; i < l.Count; i++)
            {
                if (size > l[i].size) continue;
                Rung lo = l[i - 1], hi = l[i];
                // Two rungs of equal size would divide by zero, so the upper one is taken.
                float t = hi.size - lo.size < 0.0001f ? 1f : (size - lo.size) / (hi.size - lo.size);
                return new Rung
                {
                    size = size,
                    hp = Mathf.Lerp(lo.hp, hi.hp, t),
                    dmg = Mathf.Lerp(lo.dmg, hi.dmg, t),
                    move = Mathf.Lerp(lo.move, hi.move, t),
                    atk = Mathf.Lerp(lo.atk, hi.atk, t),
                };
            }
            return l[l.Count - 1];
        }

        // A growing creature's body at progress t: it starts two rungs below its
        // adult size (never above it) and climbs through the rungs in between,
        // each step taking an equal share of the time. Health, damage and speeds
        // come out relative to the adult's own rung.
        static void Climb(ZDO z, float t, out float size, out float hp, out float dmg, out float move, out float atk)
        {
            var l = Ladder();
            float adultSize = z.GetFloat(KSize, 1f);

            var rungs = new System.Collections.Generic.List<float>();
            int below = -1;
            float bodyNow;
            for (int i = 0; i < l.Count; i++)
            {
                // The last rung at or under the adult size, with slack for float error; -1 if the
                // adult is smaller than every rung.
                if (l[i].size <= adultSize + 0.001f) below = i;
            }
            // Two rungs below the adult, clamped to the first rung and never above the adult: a
            // giant starts at the unmutated size when all five rungs exist.
            bodyNow = l.Count > 0 ? Mathf.Min(l[Mathf.Max(0, below - 2)].size, adultSize) : adultSize;
            rungs.Add(bodyNow);

            // The rungs crossed on the way up, excluding both ends.
            foreach (var r in l)
            {
                if (r.size > bodyNow + 0.001f && r.size < adultSize - 0.001f) rungs.Add(r.size);
            }
            // The adult size is the last stop even when it falls between rungs.
            if (adultSize > bodyNow + 0.001f) rungs.Add(adultSize);

            int n = rungs.Count - 1;
            if (n <= 0)
            {
                // No climb at all.
                size = adultSize;
            }
            else
            {
                float s = Mathf.Clamp01(t) * n;
                int c = (int)s;
                // At t = 1 the index would run past the last segment, so it is held on the final
                // one with fraction 1.
                if (c > n - 1) c = n - 1;
                size = Mathf.Lerp(rungs[c], rungs[c + 1], s - c);
            }

            Rung body = LadderAt(l, size), adult = LadderAt(l, adultSize);
            // Divided by the adult's rung so these multiply onto the stored adult multipliers; the
            // 0.01 floor keeps a zero rung from dividing by zero.
            hp = body.hp / Mathf.Max(0.01f, adult.hp);
            dmg = body.dmg / Mathf.Max(0.01f, adult.dmg);
            move = body.move / Mathf.Max(0.01f, adult.move);
            atk = body.atk / Mathf.Max(0.01f, adult.atk);
        }

        // A creature still growing: its moveSpeed and attackSpeed multipliers
        // relative to its adult self. A creature that is not growing reads 1.0.
        public static void YoungSpeed(ZDO z, out float move, out float atk)
        {
            move = 1f; atk = 1f;
            if (z.GetLong(KBabyFrom, 0L) == 0L) return;
            float t = GrowProgress(z);
            if (t >= 1f) return;
            Climb(z, t, out _, out _, out _, out move, out atk);
        }

        // The stored multipliers, with a growing creature's growth applied.
        public static StatMult Current(ZDO z)
        {
            var s = Read(z);
            if (z.GetLong(KBabyFrom, 0L) == 0L) return s;

            float t = GrowProgress(z);
            if (t >= 1f) return s;

            Climb(z, t, out float size, out float hp, out float dmg, out _, out _);
            s.size = size;
            s.hp *= hp;
            s.dmg *= dmg;
            return s;
        }

        public static void Write(ZDO z, StatMult m)
        {
            z.Set(KSize, m.size);
            z.Set(KHp, m.hp);
            z.Set(KDmg, m.dmg);
        }

        public static StatMult Read(ZDO z)
        {
            return new StatMult { size = z.GetFloat(KSize, 1f), hp = z.GetFloat(KHp, 1f), dmg = z.GetFloat(KDmg, 1f) };
        }

        public static void SetScaleLocal(Character c, Vector3 baseScale, StatMult m)
        {
            c.transform.localScale = baseScale * m.size;
        }

        // Run for every owned mob this instance drives.
        public static void ApplyHealthOwner(Character c, ZDO z, StatMult m)
        {
            if (c.GetHealth() <= 0f || c.IsDead()) return;
            // A mob already marked as doomed is left alone.
            if (z.GetInt("pm_ud_doomed", 0) == 1) return;
            float bonus = z.GetFloat(KHpAdd, 0f);
            MobEntry entry;
            // Exodia may keep its normal health even with Glass Cannon, by config.
            bool glassCannon = MobRegistry.TryGet(c, out entry)
                && entry.Has(Mut.GlassCannon) && !KeepsHealthAsExodia(z);

            // Nothing to change: only mark the mob as handled.
            if (!glassCannon && Mathf.Approximately(m.hp, 1f) && Mathf.Approximately(bonus, 0f))
            {
                if (z.GetInt(KHpApplied, 0) == 0) z.Set(KHpApplied, 1);
                return;
            }

            // Glass Cannon sets the health outright; everything else scales the
            // base health by the level and the multiplier.
            float max = glassCannon
                ? Plugin.Cfg.EffectFloat("glass_cannon", "health", 1f) + bonus
                : c.GetMaxHealthBase() * c.GetLevel() * m.hp + bonus;
            // Health never drops below 1, so a tiny multiplier cannot leave a mob at zero.
            if (max < 1f) max = 1f;

            float current = c.GetMaxHealth();
            // Changes within half a point are ignored so rounding does not reset health every
            // call.
            if (Mathf.Abs(current - max) > 0.5f)
            {
                // A mob set for the first time, or one at full health, is filled
                // up to the new max.
                bool wasFull = z.GetInt(KHpApplied, 0) == 0 || c.GetHealth() >= current - 0.5f;
                c.SetMaxHealth(max);
                if (wasFull) c.SetHealth(max);
            }

            // Set after the health change so the first call still counts as first in the check
            // above.
            if (z.GetInt(KHpApplied, 0) == 0) z.Set(KHpApplied, 1);
        }

        // Damage multiplier for outgoing attacks
        public static void ScaleOutgoing(Character attacker, ZNetView nv, HitData hit)
        {
            if (attacker == null || nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            float dmg = Current(z).dmg;

            // Flat damage bonus added as a fraction of base damage.
            float flat = z.GetFloat(KDmgAdd, 0f);
            MobEntry entry;
            if (flat > 0f && MobRegistry.TryGet(attacker, out entry))
            {
                float baseDmg = entry.BaseDamage();
                // The flat bonus is added as a share of base damage: 10 extra on a base of 20
                // raises the multiplier by 0.5.
                if (baseDmg > 0.01f) dmg += flat / baseDmg;
            }

            // Skips the modify call when the result would be unchanged.
            if (!Mathf.Approximately(dmg, 1f)) hit.m_damage.Modify(dmg);
        }
    }
}
