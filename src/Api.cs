using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace MutagenicWilds
{
    /// <summary>What other mods may rely on: a small, frozen surface.</summary>
    ///
    /// <para>Call <see cref="ApiVersion"/> first: anything added in a later version
    /// than the one you compiled against exists only when
    /// <c>ApiVersion &gt;= YourMinimum</c>.</para>
    ///
    /// <para>All reads are safe before rolling: a creature nobody rolled has no
    /// mutations (empty array), not an exception, and a netview the game did not
    /// yet hand over counts as unrolled.</para>
    public static class API
    {
        /// <summary>Version of this API surface (not of the mod).</summary>
        public const int ApiVersion = 1;

        /// <summary>Mod version, for logs and support.</summary>
        public static string Version => ConfigSync.Mine;

        /// <summary>Why the last <see cref="ApplyMutations"/> call failed
        /// (empty when it did not).</summary>
        public static string LastError { get; private set; }

        /// <summary>The creature's mutation registry ids (empty when the creature
        /// was never rolled). Never null.</summary>
        public static string[] GetMutations(Character c)
        {
            // Every read swallows exceptions and answers as for an unrolled creature, so a caller
            // never has to guard these calls.
            try
            {
                ZDO z = ZdoOf(c);
                // A netview that is missing or not yet valid gives no ZDO, so the creature reads
                // as unrolled rather than throwing.
                if (z == null || !MutationStore.IsRolled(z)) return new string[0];
                return MutationStore.GetIds(z).ToArray();
            }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>True when the creature has this mutation (registry id).</summary>
        public static bool HasMutation(Character c, string id)
        {
            // Null or empty ids never match, and the store is not asked.
            if (string.IsNullOrEmpty(id)) return false;
            try
            {
                ZDO z = ZdoOf(c);
                return z != null && MutationStore.IsRolled(z) && MutationStore.Has(z, id);
            }
            catch (Exception) { return false; }
        }

        /// <summary>How many mutations the creature has (0 when unrolled).</summary>
        public static int MutationCount(Character c)
        {
            try
            {
                ZDO z = ZdoOf(c);
                // A rolled creature may still count 0; an unrolled one answers 0 without touching
                // the store.
                return z != null && MutationStore.IsRolled(z) ? MutationStore.Count(z) : 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>True when the creature is one of ours at all (rolled, even to
        /// zero mutations).</summary>
        public static bool IsRolled(Character c)
        {
            try
            {
                ZDO z = ZdoOf(c);
                return z != null && MutationStore.IsRolled(z);
            }
            catch (Exception) { return false; }
        }

        /// <summary>True when the creature is one of the mod's companions.</summary>
        public static bool IsCompanion(Character c)
        {
            try
            {
                MobEntry e;
                return c != null && MobRegistry.TryGet(c, out e) && e.IsCompanion;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The ids of every switched-on mutation, in the configured order.</summary>
        public static string[] AllMutationIds()
        {
            try
            {
                var c = Plugin.Cfg;
                // Only ids that are switched on are returned, keeping the order of OrderedIds;
                // before the config exists the result is empty.
                return c == null ? new string[0] : System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Where(c.OrderedIds, c.IsOn));
            }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>The display label of a mutation (the registry id itself when it
        /// is unknown).</summary>
        public static string GetLabel(string id)
        {
            try
            {
                var c = Plugin.Cfg;
                MutationDef d;
                // An unknown or null id comes back unchanged, so a null id yields null.
                return (c != null && id != null && c.mutations.TryGetValue(id, out d))
                    ? d.label : id;
            }
            catch (Exception) { return id; }
        }

        /// <summary>Pin an explicit mutation set on a creature that has not been
        /// rolled yet. The mutations become exactly these (up to five); their
        /// effects apply immediately as well.
        /// Fails (returns false, reason in LastError) when: the mod is not ready,
        /// the creature is missing or a player, it has no network identity yet,
        /// this machine does not own the creature, it was already rolled (call this
        /// in the frame the creature appears), a mutation is unknown or switched
        /// off, there are more than five, or a pair can never share a creature
        /// (allowed only with <paramref name="allowInvalidPairs"/>).
        /// On success fires <see cref="OnMutationsApplied"/>.</summary>
        public static bool ApplyMutations(Character c, string[] ids, bool allowInvalidPairs)
        {
            // Cleared first, so a success leaves LastError empty rather than holding the previous
            // failure.
            LastError = "";
            try
            {
                var cfg = Plugin.Cfg;
                if (cfg == null) return Fail("Mutagenic Wilds is not ready");
                if (c == null || c.IsPlayer()) return Fail("not a creature");
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return Fail("the creature has no network identity yet");
                // Only the owner writes the ZDO; a write from another peer would be lost or fight
                // the owner's copy.
                if (!nv.IsOwner()) return Fail("only the peer that owns the creature may change it");
                ZDO z = nv.GetZDO();
                // Rolled includes rolled to zero mutations, so a creature that came up clean still
                // refuses a pinned set.
                if (MutationStore.IsRolled(z)) return Fail("the creature is already rolled (call this in the frame it appears)");
                var wanted = new List<string>();
                foreach (var raw in ids ?? new string[0])
                {
                    // Ids are normalised before lookup: " Glass-Cannon " becomes "glass_cannon".
                    // Blank entries and repeats after normalising are skipped, not rejected.
                    string id = (raw ?? "").Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
                    if (id.Length == 0 || wanted.Contains(id)) continue;
                    // The error quotes the caller's raw text, not the normalised id, so it matches
                    // what they passed.
                    if (!cfg.IsOn(id)) return Fail("unknown or switched-off mutation '" + raw + "'");
                    wanted.Add(id);
                }
                // Sorted ordinally so the stored set and the pair check do not depend on the
                // caller's order.
                wanted.Sort(StringComparer.Ordinal);
                // Checked after de-duplication, so six entries that collapse to five still pass.
                if (wanted.Count > 5) return Fail("a creature has at most five mutations");
                // Every unordered pair is tested once; the first forbidden pair found is the one
                // reported.
                if (!allowInvalidPairs)
                    for (int i = 0; i < wanted.Count; i++)
                        for (int j = i + 1; j < wanted.Count; j++)
                            if (cfg.IsInvalidPair(wanted[i], wanted[j]))
                                return Fail(wanted[i] + " and " + wanted[j] + " can never share a creature");
                // Marks the creature rolled, so a second call or the normal roll cannot overwrite
                // this set.
                MutationStore.AssignRolled(z, wanted);
                CharacterAwakePatch.ApplyNow(c);
                // The event fires only when the set is non-empty; an empty list still succeeds but
                // notifies nobody.
                Raise(c, wanted);
                return true;
            }
            catch (Exception e)
            {
                // Anything unexpected is logged and turned into a false return, so callers never
                // see an exception.
                Safe.Err("API.ApplyMutations", e);
                return Fail("error: " + e.Message);
            }
        }

        private static bool Fail(string why) { LastError = why; return false; }

        /// <summary>Fired when a creature carrying mutations dies, on the machine
        /// that owns it. The killer is null when there was none. A handler that
        /// throws does not stop the others.</summary>
        public static event Action<Character, string[], Character> OnMutatedCreatureKilled;
        /// <summary>Fired after <see cref="ApplyMutations"/> succeeds. A handler
        /// that throws does not stop the others.</summary>
        public static event Action<Character, string[]> OnMutationsApplied;

        internal static void RaiseKilled(Character victim, Character killer)
        {
            // The delegate is copied once, so handlers added or removed while it runs do not
            // change this dispatch.
            var handlers = OnMutatedCreatureKilled;
            if (handlers == null) return;
            string[] ids = GetMutations(victim);
            // Creatures without mutations (unrolled or rolled to zero) raise nothing.
            if (ids.Length == 0) return;
            // Each handler is called alone so one that throws does not stop the rest.
            foreach (Action<Character, string[], Character> h in handlers.GetInvocationList())
            {
                try { h(victim, ids, killer); }
                catch (Exception e) { Safe.Err("API.OnMutatedCreatureKilled handler", e); }
            }
        }

        internal static void Raise(Character c, IList<string> ids)
        {
            var handlers = OnMutationsApplied;
            if (handlers == null || ids == null || ids.Count == 0) return;
            // Handlers get a copy, so changing the array cannot touch the caller's list.
            string[] snapshot = System.Linq.Enumerable.ToArray(ids);
            foreach (Action<Character, string[]> h in handlers.GetInvocationList())
            {
                try { h(c, snapshot); }
                catch (Exception e) { Safe.Err("API.OnMutationsApplied handler", e); }
            }
        }

        private static ZDO ZdoOf(Character c)
        {
            if (c == null) return null;
            var nv = c.GetComponent<ZNetView>();
            return (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
        }
    }
}
