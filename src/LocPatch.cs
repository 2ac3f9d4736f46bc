using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;

namespace MutagenicWilds
{
    /// <summary>
    /// Translations for the mod: texts are keys that the game's Localization looks up, added
    /// through its AddWord method (found by reflection). The mod's default English texts are
    /// always added first. A translation is a file such as French.json, named like the game's
    /// language, in the translations folder inside BepInEx/config/MutagenicWilds or next to
    /// the mod's dll. Missing or broken files are skipped, and the English text stays.
    /// </summary>
    public static class LocPatch
    {
        /// <summary>Folder with the user's own translation files.</summary>
        private static string Folder =>
            Path.Combine(Paths.ConfigPath, "MutagenicWilds", "translations");

        /// <summary>
        /// Translation files that come with the mod release: a "translations" folder next to the
        /// mod's dll. Files in the user's folder are read after these and override them.
        /// </summary>
        private static string PackFolder
        {
            get
            {
                // Assembly.Location can be empty or the path can be invalid; any exception then
                // means no pack folder, and LoadFile skips a null folder.
                try { return Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "translations"); }
                catch (Exception) { return null; }
            }
        }

        private static MethodInfo _addWord;

        public static void Register(Localization loc, string language)
        {
            if (loc == null) return;
            try
            {
                // The AddWord lookup is reflected only once and reused for every later language
                // change; while it stays null it is looked up again on the next call.
                if (_addWord == null)
                    _addWord = AccessTools.Method(typeof(Localization), "AddWord");
                if (_addWord == null)
                {
                    Plugin.Log.LogWarning("Translations: the game's AddWord was not found, so the mod's texts stay in English");
                    return;
                }

                // The English defaults go in before any file, so a text a translation leaves out
                // still has its English value under the same "mm_" key.
                foreach (var kv in Loc.All)
                    _addWord.Invoke(loc, new object[] { "mm_" + kv.Key, kv.Value });

                // LoadFile runs only after AddWord was found, since it calls _addWord without
                // checking it.
                LoadFile(loc, language);
            }
            catch (Exception e) { Safe.Err("Translations", e); }
            finally
            {
                // The mod caches texts it has looked up (for example mutation names on hover),
                // so have them looked up again.
                try { Loc.Changed(); HoverNamePatch.ClearCaches(); }
                catch (Exception e) { Safe.Err("Translations (caches)", e); }
            }
        }

        private static void LoadFile(Localization loc, string language)
        {
            // A null or empty language counts as English, which then looks for English.json like
            // any other language.
            string lang = string.IsNullOrEmpty(language) ? "English" : language;
            if (lang != "English")
                Plugin.Log.LogInfo("Translations: the game's language is '" + lang +
                                 "': the mod looks for " + lang + ".json");
            var known = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in Loc.All) known[kv.Key] = kv.Value;
            // Later folders overwrite earlier ones key by key, so the config folder wins over the
            // pack shipped next to the dll.
            var merged = new Dictionary<string, string>(StringComparer.Ordinal); // dll pack first, then the config-folder file
            var surplus = new List<string>();
            // PackFolder comes first in this array; that order is what gives the user's own file
            // the last word.
            foreach (string folder in new[] { PackFolder, Folder })
            {
                if (folder == null) continue;
                string path = Path.Combine(folder, lang + ".json");
                if (!File.Exists(path)) continue;
                try
                {
                    // A file holding just "null" gives a null dictionary here;
                    // TranslationRules.Accept receives it as it is.
                    var user = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                    foreach (var kv in TranslationRules.Accept(known, user, surplus)) merged[kv.Key] = kv.Value;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Translations: " + path + " could not be read (" + e.Message + "); its texts stay English");
                }
            }

            int added = 0;
            foreach (var kv in merged)
            {
                _addWord.Invoke(loc, new object[] { "mm_" + kv.Key, kv.Value });
                added++;
            }
            // At most 12 rejected entries are logged by name; with 20 rejected, 12 lines and then
            // "... and 8 more" are written.
            for (int i = 0; i < surplus.Count && i < 12; i++)
                Plugin.Log.LogWarning("Translations (" + lang + "): " + surplus[i]);
            if (surplus.Count > 12)
                Plugin.Log.LogWarning("Translations (" + lang + "): ... and " + (surplus.Count - 12) + " more");
            // With no file found and nothing rejected, the log line is skipped and the to-do file
            // is neither written nor removed.
            if (added == 0 && surplus.Count == 0) return;
            Plugin.Log.LogInfo("Translations: " + added + " of " + known.Count + " texts from " + lang + ".json" +
                             (added < known.Count ? " (the rest stay English: see _" + lang + "-todo.json)" : ""));
            // The to-do file lists known keys that the merged translation lacks, so it shrinks as
            // files from either folder cover more texts.
            WriteTodo(lang, TranslationRules.Missing(known, merged));
        }

        /// <summary>Writes the texts the translation does not cover yet to _&lt;lang&gt;-todo.json, or removes that file when none are missing.</summary>
        private static void WriteTodo(string lang, SortedDictionary<string, string> missing)
        {
            try
            {
                // The user's folder is created even when the translation came only from the pack
                // folder, because the to-do file always goes here.
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, "_" + lang + "-todo.json");
                if (missing.Count == 0) // everything translated
                {
                    // Removing the old list keeps a finished translation from still showing last
                    // run's to-do entries.
                    if (File.Exists(path)) File.Delete(path); // last run's list of texts that stay English
                    return;
                }
                var todo = new SortedDictionary<string, string>(StringComparer.Ordinal);
                // "_about" starts with an underscore and so sorts ahead of ordinary keys under the
                // ordinal comparer.
                todo["_about"] = "Texts " + lang + ".json does not have yet (still English). Copy the ones you translate into " + lang + ".json. Keep every $1, $2 and tag such as <color=...> exactly as in the English text. Rewritten at every start.";
                foreach (var kv in missing) todo[kv.Key] = kv.Value;
                File.WriteAllText(path, JsonConvert.SerializeObject(todo, Formatting.Indented));
            }
            catch (Exception e) { Safe.Err("Translation to-do", e); }
        }

        /// <summary>Writes the default texts as _English-template.json, a starting point to copy.</summary>
        public static void WriteTemplate()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var data = new SortedDictionary<string, string>(StringComparer.Ordinal);
                data["_about"] = "Copy this file to <Language>.json (the game's language name, for example French.json), translate the texts, keep the keys, every $1 $2 and tags such as <color=...> in place. Texts you leave out stay in English. Names of mutations and combinations (name_...) are shown only while the settings still have the shipped name: a name changed in the settings stays as configured. The folder this file is in is for your own files; a translation can also be shipped in a folder called translations next to the mod's dll.";
                foreach (var kv in Loc.All) data[kv.Key] = kv.Value;
                File.WriteAllText(Path.Combine(Folder, "_English-template.json"),
                    JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            catch (Exception e) { Safe.Err("Translation template", e); }
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    static class LocSetupPatch
    {
        static void Postfix(Localization __instance, string language)
        {
            // Runs after every language setup, so switching language in the game adds that
            // language's texts again on top of the earlier ones.
            LocPatch.Register(__instance, language);
        }
    }

    /// <summary>
    /// If the game had already set up the language before the patch above was in place,
    /// register the translations and write the template once the game world exists.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class LocLateRegisterPatch
    {
        private static bool _done;

        static void Postfix()
        {
            // Only the first ZNetScene.Awake of the session registers and writes the template;
            // later scene loads rely on the SetupLanguage patch.
            if (_done) return;
            _done = true;
            try
            {
                var loc = Localization.instance;
                // This covers a language set up before the patches were applied, which the
                // SetupLanguage postfix could not see.
                if (loc != null) LocPatch.Register(loc, loc.GetSelectedLanguage());
                LocPatch.WriteTemplate();
            }
            catch (Exception e) { Safe.Err("Translations (late)", e); }
        }
    }
}
