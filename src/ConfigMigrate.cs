using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace MutagenicWilds;

/// <summary>
/// Older versions wrote their settings under section names without the leading zero ("1 - …"); the current sections are numbered "01 - …" to "09 - …". Whatever a player had set before is still in the file under the old names, because BepInEx keeps keys it has no entry for in its orphaned list. On load this carries each value over to the new section when the new entry is still at its default. The old entry is then dropped.
/// </summary>
public static class ConfigMigrate {
    // "01 - Name" was "1 - Name"; "00 - Mod" never existed under an old name.
    private static readonly Regex NewName = new(@"^0([1-9] - .+)$");

    /// <summary>
    /// Safe to call on every load: once an old key has been handled it leaves the orphan list, so a
    /// later run finds nothing to move.
    /// </summary>
    public static void Run(ConfigFile f) {
        try {
            PropertyInfo p = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // BepInEx does not expose the orphan list publicly, so it is read by reflection; if
            // the property is missing or empty, nothing is migrated.
            if (p?.GetValue(f) is not System.Collections.Generic.Dictionary<ConfigDefinition, string> orphans || orphans.Count == 0) { return; }
            int moved = 0;
            // A copy of the keys, because SetSerializedValue and Save may touch the entry
            // collection while it is being walked.
            foreach (ConfigDefinition def in f.Keys.ToList()) {
                Match m = NewName.Match(def.Section);
                if (!m.Success) { continue; }
                if (!orphans.TryGetValue(new ConfigDefinition(m.Groups[1].Value, def.Key), out string old)) { continue; }
                ConfigEntryBase e = f[def];
                // A value the player already set under the new name wins over the old one; only an
                // untouched default is overwritten.
                if (Equals(e.BoxedValue, e.DefaultValue)) {
                    e.SetSerializedValue(old);
                    moved++;
                }
                // Dropped even when not copied, so the stale old section is not written back on
                // the next save.
                orphans.Remove(new ConfigDefinition(m.Groups[1].Value, def.Key));
            }
            // Saves only when something moved, so an unchanged file is not rewritten.
            if (moved > 0) {
                f.Save();
                Plugin.Log.LogInfo($"Settings: moved {moved} value(s) from the old section names to the new ones (01 - ... 09 - ...)");
            }
        } catch (Exception e) {
            Plugin.Log.LogWarning($"Settings from before the section rename could not be carried over: {e.Message}");
        }
    }
}
