/*
 * Drops an item by a mob now and then, with the next drop time kept in the mob's ZDO in game
 * seconds. The first Tick only schedules, 30 to 100 percent of an interval ahead; later ticks
 * spawn the item that ItemFor picks from the configured list, 0.6 m above the mob.
 */
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>Shedding: now and then it drops something. `drops` is a list like
    /// "Neck=TrophyNeck,Troll=Thunderstone,default=ResinWisp"; no entry for this mob and no
    /// default means no drop.</summary>
    public static class SheddingEffect
    {
        public const string Id = "shedding";

        const string KNext = "pm_shed_next";

        public static void Tick(MobEntry e)
        {
            Character c = e.c;
            if (c == null || c.IsDead() || ZNet.instance == null || ZNetScene.instance == null) return;
            ZDO z = e.nv.GetZDO();
            long now = (long)ZNet.instance.GetTimeSeconds();
            long next = z.GetLong(KNext, 0);
            // The interval is floored at 10 seconds, so a config value of 0 or less still waits 10
            // s.
            float every = Mathf.Max(10f, Plugin.Cfg.EffectFloat(Id, "intervalSec", 300f));
            if (next == 0) { z.Set(KNext, now + (long)(every * Random.Range(0.3f, 1f))); return; }  // not right at the start
            if (now < next) return;
            // Rescheduled before spawning, 80 to 120 percent of an interval ahead: with 300 s,
            // between 240 and 360 s.
            z.Set(KNext, now + (long)(every * Random.Range(0.8f, 1.2f)));

            string prefab = ItemFor(Utils.GetPrefabName(c.gameObject), Plugin.Cfg.EffectString(Id, "drops", ""));
            GameObject pfb = string.IsNullOrEmpty(prefab) ? null : ZNetScene.instance.GetPrefab(prefab);
            if (pfb == null) return;
            var inst = Object.Instantiate(pfb, c.transform.position + Vector3.up * 0.6f, Quaternion.identity);
            ItemDrop drop = inst.GetComponent<ItemDrop>();
            int amount = Mathf.Max(1, Mathf.RoundToInt(Plugin.Cfg.EffectFloat(Id, "amount", 1f)));
            // Capped at the item's max stack. An amount of 1 leaves the prefab's own stack as it
            // is.
            if (drop != null && amount > 1) drop.m_itemData.m_stack = Mathf.Min(amount, drop.m_itemData.m_shared.m_maxStackSize);
        }

        /// <summary>First match wins, then a `default=`. No match and no default is nothing.</summary>
        public static string ItemFor(string prefabName, string list)
        {
            if (string.IsNullOrEmpty(list)) return null;
            string fallback = null;
            foreach (string part in list.Split(','))
            {
                int i = part.IndexOf('=');
                // A part with no '=', or with nothing before it, is skipped.
                if (i <= 0) continue;
                string key = part.Substring(0, i).Trim(), val = part.Substring(i + 1).Trim();
                if (string.Equals(key, prefabName, System.StringComparison.OrdinalIgnoreCase)) return val;
                // Matches ignore case, and a later default replaces an earlier one. With
                // "Neck=TrophyNeck,default=ResinWisp", Neck gets TrophyNeck and Boar gets
                // ResinWisp.
                if (string.Equals(key, "default", System.StringComparison.OrdinalIgnoreCase)) fallback = val;
            }
            return fallback;
        }
    }
}
