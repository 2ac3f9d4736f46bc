using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The health bars of creatures: while the game updates them and builds their names, names are
    /// coloured (NameColor.InHud); after it, each mutated creature's bar object carries a GlyphBar
    /// with its glyph rows. FieldOf reads the game's private hud fields, also for
    /// EnemyHudFadePatch.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    public static class EnemyHudBarPatch
    {
        private static readonly Dictionary<(Type, string), FieldInfo> Fields = new Dictionary<(Type, string), FieldInfo>();
        private static readonly FieldInfo FHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");

        /// <summary>
        /// The value of the named field (private or inherited) of o, or null when o is null or has
        /// no such field. The field is looked up once per type and name.
        /// </summary>
        public static object FieldOf(object o, string name)
        {
            if (o == null || name == null) return null;
            Type t = o.GetType();
            if (!Fields.TryGetValue((t, name), out FieldInfo f))
            {
                f = AccessTools.Field(t, name);
                Fields[(t, name)] = f;
            }
            return f?.GetValue(o);
        }

        private static void Prefix() => NameColor.InHud++;

        /// <summary>Runs before the fading, so the bar it measures has this frame's rows.</summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(EnemyHud __instance, float dt)
        {
            try
            {
                var huds = FHuds != null ? FHuds.GetValue(__instance) as IDictionary : null;
                if (huds == null) return;
                foreach (DictionaryEntry entry in huds)
                {
                    var c = entry.Key as Character;
                    var gui = FieldOf(entry.Value, "m_gui") as GameObject;
                    if (c == null || gui == null || c is Player) continue;
                    var nv = c.GetComponent<ZNetView>();
                    GlyphBar bar = gui.GetComponent<GlyphBar>();
                    if (bar == null)
                    {
                        // Only a creature with ids of its own (or an element) gets rows.
                        if (nv == null || !nv.IsValid() || (MutationStore.Count(nv.GetZDO()) == 0
                            && ElementalEffect.Of(nv.GetZDO()).Length == 0)) continue;
                        bar = gui.AddComponent<GlyphBar>();
                    }
                    var health = FieldOf(entry.Value, "m_healthSlow") as Component;
                    bar.Step(c, health != null ? health.transform as RectTransform : null, dt);
                }
            }
            catch (Exception e) { Safe.Err("Glyph bars", e); }
        }

        private static void Finalizer() => NameColor.InHud--;
    }
}
