/*
 * Persists each creature's pregnancy on its ZDO under four keys: a semicolon-separated queue of
 * serialized entries, a count that every writer keeps equal to the queue length, the next birth
 * time in ticks, and the last-hit time for the cooldown. Each entry is written as
 * prefab|ids|size|hp|dmg|level, with ids comma-joined and floats in round-trip invariant form.
 * TryAdd appends to the back and PopFirst removes from the front, so children are born first in,
 * first out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MutagenicWilds
{
    public class PregnancyEntry
    {
        public string prefab;
        public List<string> ids = new List<string>();
        public StatMult mult = StatMult.One;
        public int level = 1; // the parent's level
    }

    public static class PregnancyStore
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        const string KQueue  = "pm_preg_q";
        const string KCount  = "pm_preg_n";
        const string KNext   = "pm_preg_t";
        const string KHit    = "pm_preg_h";  // when the last stack landed — spaces out simultaneous hits

        public static int Count(ZDO z) { return z.GetInt(KCount, 0); }

        public static long NextTicks(ZDO z) { return z.GetLong(KNext, 0); }

        public static void SetNext(ZDO z, long ticks) { z.Set(KNext, ticks); }

        static List<string> Raw(ZDO z)
        {
            string s = z.GetString(KQueue, "");
            // An empty string means no entries; otherwise each ';'-separated piece is one
            // serialized entry.
            return s.Length == 0
                ? new List<string>()
                : s.Split(';').ToList();
        }

        static string Serialize(PregnancyEntry e)
        {
            return string.Join("|", new string[]
            {
                e.prefab, string.Join(",", e.ids.ToArray()),
                e.mult.size.ToString("R", Inv), e.mult.hp.ToString("R", Inv), e.mult.dmg.ToString("R", Inv),
                e.level.ToString(Inv),
            });
        }

        static float F(string s)
        {
            // A multiplier that can't be parsed falls back to 1, the neutral value.
            return float.TryParse(s, NumberStyles.Float, Inv, out float v) ? v : 1f;
        }

        static PregnancyEntry Parse(string s)
        {
            string[] p = s.Split('|');
            // Fewer than five fields yields null, which callers skip. A missing, unparsable or
            // sub-2 level field leaves the default of 1.
            if (p.Length < 5) return null;
            PregnancyEntry e = new PregnancyEntry { prefab = p[0] };
            if (p[1].Length > 0) e.ids = p[1].Split(',').ToList();
            e.mult = new StatMult { size = F(p[2]), hp = F(p[3]), dmg = F(p[4]) };
            if (p.Length > 5 && int.TryParse(p[5], NumberStyles.Integer, Inv, out int lv) && lv > 1)
                e.level = lv;
            return e;
        }

        // Adds one stack, up to the cap. Returns false if the mob was already full.
        public static bool TryAdd(ZDO z, PregnancyEntry e, int maxStacks, long gestationTicks, long nowTicks)
        {
            List<string> q = Raw(z);
            if (q.Count >= maxStacks) return false;
            q.Add(Serialize(e));
            z.Set(KQueue, string.Join(";", q.ToArray()));
            // Count is written together with the queue so readers can use Count without parsing
            // the queue string.
            z.Set(KCount, q.Count);
            // The FIRST stack starts the clock. Later stacks don't reset it — more
            // babies is not a longer wait.
            if (q.Count == 1) z.Set(KNext, nowTicks + gestationTicks);
            return true;
        }

        // Has a stack landed recently enough that another should wait a beat?
        public static bool Cooling(ZDO z, long nowTicks, long cooldownTicks)
        {
            long last = z.GetLong(KHit, 0);
            // A stored 0 means no stack has landed yet, so the first hit is never held back.
            return last != 0 && nowTicks - last < cooldownTicks;
        }

        public static void MarkHit(ZDO z, long nowTicks) { z.Set(KHit, nowTicks); }

        public static void Clear(ZDO z)
        {
            z.Set(KQueue, "");
            z.Set(KCount, 0);
        }

        public static PregnancyEntry PopFirst(ZDO z)
        {
            List<string> q = Raw(z);
            if (q.Count == 0) return null;
            PregnancyEntry e = Parse(q[0]);
            // The entry is removed even when it failed to parse, so a bad entry can't block the
            // queue.
            q.RemoveAt(0);
            z.Set(KQueue, string.Join(";", q.ToArray()));
            z.Set(KCount, q.Count);
            return e;
        }
    }
}
