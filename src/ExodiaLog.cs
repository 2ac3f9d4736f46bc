using System;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Exodia's fate, record for record.
    ///
    /// Exodia is slain once and shared, so its death is posted: the killer sends one routed
    /// RPC to everyone, and each connected player marks it slain in their own compendium.
    ///
    /// The notice carries the creature's own id, so the same creature is only recorded once.
    /// </summary>
    public static class ExodiaLog
    {
        /// <summary>
        /// ZDO key of the creature's own id. Without one, the ZDO's uid stands in.
        /// </summary>
        public const string KId = "pm_xid";
        const string Rpc = "pm_exodia_slain";

        /// <summary>
        /// Two calls for the same creature give the same key, which keeps the slain record free of
        /// duplicates. The uid fallback lasts only as long as that ZDO.
        /// </summary>
        public static string KeyOf(ZDO z)
        {
            string k = z.GetString(KId, "");
            return k.Length > 0 ? k : z.m_uid.ToString();
        }

        /// <summary>A short new id: the first twelve hex digits of a fresh GUID.</summary>
        public static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 12);

        public static void Register()
        {
            // Registration is skipped while no routed RPC instance exists, so it must be called
            // again once networking is up.
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<string, long>(Rpc, OnSlainRpc); }
            catch (Exception e) { Plugin.Log.LogWarning($"Exodia log: could not register RPC: {e.Message}"); }
        }

        /// <summary>
        /// Posts the death of an Exodia to everyone, with its id and the time of death.
        /// Any other creature is ignored.
        /// </summary>
        public static void OnSlain(ZDO z)
        {
            try
            {
                if (z == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
                if (!CompendiumBook.IsExodia(MutationStore.GetIds(z))) return;
                // Target 0 broadcasts the notice, so the killer's own client receives it as well
                // and records the kill the same way. The time is whole seconds of game time.
                ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, KeyOf(z), (long)ZNet.instance.GetTimeSeconds());
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Exodia log: {e.Message}"); }
        }

        static void OnSlainRpc(long sender, string key, long when)
        {
            try
            {
                var p = Player.m_localPlayer;
                // A peer with no local player records nothing.
                if (p == null) return;
                var book = CompendiumStore.Get(p);
                // Saving happens only when MarkSlain reports a change, so a repeated notice for
                // the same key does not write again.
                if (book.MarkSlain(key, when)) CompendiumStore.Save(p);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Exodia log: {e.Message}"); }
        }

        /// <summary>
        /// This returns 0 when no network instance exists, so callers can't tell that case apart
        /// from a real time of zero.
        /// </summary>
        public static long Now() =>
            ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0;
    }
}
