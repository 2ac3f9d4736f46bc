using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MutagenicWilds
{
    /// <summary>
    /// The health bars of creatures. Declared here; the glyph rows come later. FieldOf reads the
    /// game's private hud fields for EnemyHudFadePatch.
    /// </summary>
    public static class EnemyHudBarPatch
    {
        private static readonly Dictionary<(Type, string), FieldInfo> Fields = new Dictionary<(Type, string), FieldInfo>();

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
    }
}
