using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MutagenicWilds
{
    /// <summary>
    /// Finds patch targets by name on exactly the given type (a method only inherited there could
    /// not be patched on it). Nothing found gives null or an empty list, so a patch's Prepare skips
    /// it after a game update renamed the method, instead of failing the whole PatchAll.
    /// </summary>
    public static class PatchUtil
    {
        private static IEnumerable<MethodInfo> Declared(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return Enumerable.Empty<MethodInfo>();
            try { return AccessTools.GetDeclaredMethods(type).Where(m => m.Name == name).ToList(); }
            catch (Exception) { return Enumerable.Empty<MethodInfo>(); }
        }

        /// <summary>The first method of that name declared on the type, any overload.</summary>
        public static MethodInfo FirstMethod(Type type, string name)
        {
            return Declared(type, name).FirstOrDefault();
        }

        /// <summary>
        /// The overload with that many parameters. Static by default: every overload looked up is a
        /// static one, and Compat looks up the static BaseAI.IsEnemy without saying so.
        /// </summary>
        public static MethodInfo Overload(Type type, string name, int paramCount, bool isStatic = true)
        {
            return Declared(type, name).FirstOrDefault(m => m.IsStatic == isStatic && m.GetParameters().Length == paramCount);
        }

        /// <summary>OnDeath as each of the types declares it, so every override is patched once.</summary>
        public static IEnumerable<MethodBase> OnDeathOf(params Type[] types)
        {
            var found = new List<MethodBase>();
            if (types == null) return found;
            foreach (Type t in types)
            {
                MethodInfo m = FirstMethod(t, "OnDeath");
                if (m != null && !found.Contains(m)) found.Add(m);
            }
            return found;
        }
    }
}
