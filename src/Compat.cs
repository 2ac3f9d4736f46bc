/*
 * Once per loaded process, writes to the log which known mods are installed and which other
 * Harmony owners also patch four listed game methods. CompatLatePatch calls LogLate once, guarded
 * by a static flag. LogLate looks each known GUID up in BepInEx's plugin table and writes one line
 * for each match. It then reads Harmony's patch info for each method and writes a single combined
 * note when any foreign owner turns up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Bootstrap;

namespace MutagenicWilds
{
    /// <summary>Other mods known to share the game or the same methods, logged so a
    /// bug report names them.</summary>
    internal static class Compat
    {
        public const string EpicLootGuid = "randyknapp.mods.epicloot";

        /// <summary>
        /// Each key must equal a loaded plugin's GUID exactly for its note to be logged; the value
        /// is the explanation appended to that log line.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Known = {
            new KeyValuePair<string, string>(EpicLootGuid, "Epic Loot: the mod's loot multiplier runs before Epic Loot's drop changes, and Epic Loot's drops follow it too"),
            new KeyValuePair<string, string>("org.bepinex.plugins.creaturelevelcontrol", "Creature Level and Loot Control: its star levels stack with the mod's mutations, loot is multiplied by both"),
        };

        public static void LogLate()
        {
            try
            {
                var infos = Chainloader.PluginInfos;
                // Nothing is logged about known mods when the plugin table is unavailable, but the
                // method check below still runs.
                if (infos != null)
                    foreach (var kv in Known)
                        if (infos.ContainsKey(kv.Key))
                            Plugin.Log.LogInfo("Compatibility: " + infos[kv.Key].Metadata.Name + " " +
                                infos[kv.Key].Metadata.Version?.ToString() + " found. " + kv.Value + ".");
                // A method that cannot be found resolves to null and is skipped below, so a game
                // update that renames one only shortens the report.
                var checkedMethods = new KeyValuePair<string, MethodBase>[] {
                    new KeyValuePair<string, MethodBase>("Loot (CharacterDrop.GenerateDropList)", AccessTools.Method(typeof(CharacterDrop), "GenerateDropList")),
                    new KeyValuePair<string, MethodBase>("Damage (Character.RPC_Damage)", AccessTools.Method(typeof(Character), "RPC_Damage")),
                    new KeyValuePair<string, MethodBase>("AI (BaseAI.IsEnemy)", PatchUtil.Overload(typeof(BaseAI), "IsEnemy", 2)),
                    new KeyValuePair<string, MethodBase>("Names (Character.GetHoverName)", AccessTools.Method(typeof(Character), "GetHoverName")),
                };
                var notes = new List<string>();
                foreach (var kv in checkedMethods)
                {
                    if (kv.Value == null) continue;
                    // Null means the method carries no patches at all.
                    Patches p = Harmony.GetPatchInfo(kv.Value);
                    if (p == null) continue;
                    // Owners of every patch kind are merged, this plugin's own GUID is dropped and
                    // duplicates are removed. A mod with both a prefix and a postfix on RPC_Damage
                    // is therefore named once.
                    string[] owners = p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers).Concat(p.Transpilers).Select(x => x.owner).Where(o => o != Plugin.Guid).Distinct().ToArray();
                    if (owners.Length > 0) notes.Add("  " + kv.Key + ": also patched by " + string.Join(", ", owners));
                }
                if (notes.Count > 0)
                    Plugin.Log.LogInfo("Other mods on the same game methods (the mod works alongside them; if something looks wrong, say which of these you run):\n" + string.Join("\n", notes.ToArray()));
            }
            catch (Exception e) { Safe.Err("Compat", e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CompatLatePatch
    {
        /// <summary>
        /// ZNetScene.Awake can run many times per session; this flag limits the report to the first
        /// time.
        /// </summary>
        private static bool _done;

        private static void Postfix()
        {
            if (_done) return;
            _done = true;
            Compat.LogLate();
        }
    }
}
