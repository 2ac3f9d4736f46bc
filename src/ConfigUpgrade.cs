using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace MutagenicWilds;

/// <summary>
/// Brings a settings file written under older rules (ConfigVersionRules) up to the current ones, once. An entry still at an old default takes the new default. An entry the player changed is kept, and the log says so.
/// </summary>
public static class ConfigUpgrade {
    /// <summary>
    /// Runs right after the settings file is read. A new file is simply marked as current. A file at the current version or newer is left alone. Before any value is replaced, the old file is kept as a backup.
    /// </summary>
    public static void Run(ConfigFile f, bool fileExisted) {
        try {
            // Default 0 means "written before versioning existed", so every rule from the first
            // step applies to such a file.
            ConfigEntry<int> marker = f.Bind("00 - Mod", "Settings version", 0, new ConfigDescription("Used by the mod to carry your settings across updates. Leave it alone."));
            if (!fileExisted) {
                // Stamping the latest version here keeps later versions from treating the new defaults as old-era
                // values the player chose.
                marker.Value = ConfigVersionRules.Latest; // a fresh file has no history to reconcile.
                return;
            }
            int found = marker.Value;
            if (found >= ConfigVersionRules.Latest) { return; }
            // Reads the value stored in the file, not ConfigEntry.DefaultValue.
            List<ConfigVersionRules.Change> plan = ConfigVersionRules.Plan(ConfigVersionRules.Steps, found, ConfigVersionRules.Latest, (section, key) => {
                foreach (ConfigDefinition def in f.Keys) {
                    if (def.Section == section && def.Key == key) { return f[def].GetSerializedValue(); }
                }
                return null;
            });
            // Back up the file before any value is replaced.
            if (ConfigVersionRules.AnyReplaced(plan)) {
                try {
                    // The name carries the old version, for example "…cfg.bak-v3", so each
                    // starting version gets its own backup, and an existing one is never
                    // overwritten.
                    string backup = f.ConfigFilePath + ".bak-v" + found;
                    if (File.Exists(f.ConfigFilePath) && !File.Exists(backup)) {
                        File.Copy(f.ConfigFilePath, backup);
                        Plugin.Log.LogInfo($"Settings: the old settings file was kept as {Path.GetFileName(backup)}");
                    }
                } catch (Exception e) {
                    // Without a backup no value is replaced and the marker is not advanced, so the
                    // upgrade is tried again on the next start.
                    Plugin.Log.LogWarning($"Settings: could not copy the old settings file ({e.Message}); the update is not applied");
                    return;
                }
            }
            foreach (ConfigVersionRules.Change step in plan) {
                string where = step.Step.Section + " / " + step.Step.Key;
                if (step.Outcome == ConfigVersionRules.Outcome.Replaced) {
                    foreach (ConfigDefinition def in f.Keys) {
                        if (def.Section == step.Step.Section && def.Key == step.Step.Key) { f[def].SetSerializedValue(step.Step.NewDefault); break; }
                    }
                    Plugin.Log.LogInfo($"Settings: {where} {step.Was} -> {step.Step.NewDefault} (the new default; yours was the old one). {step.Step.Note}");
                } else if (step.Outcome == ConfigVersionRules.Outcome.KeptCustom) {
                    Plugin.Log.LogInfo($"Settings: {where} stays {step.Was} (you changed it; the new default is {step.Step.NewDefault}). {step.Step.Note}");
                }
            }
            // Written last, so a failure part way leaves the old version and the steps run again
            // next time.
            marker.Value = ConfigVersionRules.After(found, ConfigVersionRules.Latest);
        } catch (Exception e) {
            Plugin.Log.LogWarning($"Settings: the update of an older settings file did not run ({e.Message})");
        }
    }
}
