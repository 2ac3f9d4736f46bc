/*
 * Loads the mod: binds every setting, builds the mutation config from the shipped default text
 * plus the bound values, then applies all Harmony patches. Cfg is what the rest of the code reads,
 * and CfgEpoch rises with each change to it. Later setting changes go through Rebuild, which
 * always refreshes LocalCfg but replaces Cfg only while no server config is in force.
 * UseLocalConfig switches back after leaving a server. If building fails, Degraded keeps the
 * reason and patching still goes ahead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The class the mod loader starts: binds the settings, builds the mutation config, applies the
    /// patches and runs what must happen each frame.
    /// </summary>
    [BepInPlugin(Guid, "Mutagenic Wilds", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so this mod's patches are grouped under it.
        /// </summary>
        public const string Guid = "wellalia.mutagenicwilds";
        public const string Version = "0.9.4";

        public static ManualLogSource Log;
        /// <summary>The config in force: the local one, or the server's while connected to one.</summary>
        public static MutationConfig Cfg;
        /// <summary>The config built from this machine's settings.</summary>
        public static MutationConfig LocalCfg;
        /// <summary>
        /// Only UseLocalConfig clears this here; while it is true, Rebuild leaves Cfg on the
        /// server's config.
        /// </summary>
        public static bool OnServerCfg;
        /// <summary>Raised each time Cfg is replaced, so hosts re-read their flags.</summary>
        public static int CfgEpoch;
        /// <summary>Why the settings could not be built; creatures are left unrolled while set.</summary>
        public static string Degraded;
        /// <summary>
        /// Milliseconds. StartupMs spans all of Awake and SettingsMs its settings part.
        /// WorldSetupMs is filled later by GlyphSheetPatch.
        /// </summary>
        public static long StartupMs, SettingsMs, PatchMs, WorldSetupMs;

        public static ConfigEntry<bool> RequireClientMod, LeaveOnMismatch;
        public static ConfigEntry<bool> AmbientLooks, ReduceFlashing, FadeOverlap, ColourNames, ScaleCorpses;
        /// <summary>
        /// Clamped by its AcceptableValueRange to 0 through 12.
        /// </summary>
        public static ConfigEntry<int> AmbientMost;
        /// <summary>
        /// GlyphLinger has no range; GlyphBar raises anything below ViewRules.MinShow to that
        /// minimum.
        /// </summary>
        public static ConfigEntry<float> VfxSaturation, VfxBrightness, VfxOpacity, FadeAlpha, GlyphLinger;
        public static ConfigEntry<string>[] TierColours;
        public static ConfigEntry<string> CompendiumIngredients, MeadIngredients, FrenzyIngredients,
            AllblackArrowIngredients, AllblackBoltIngredients, AllblackSwordIngredients, AllblackSpearIngredients;
        public static ConfigEntry<KeyboardShortcut> CompendiumKey;
        public static ConfigEntry<float> CompendiumRange, CompendiumTextScale;
        public static ConfigEntry<bool> CompendiumAdvanced, CompendiumSlot, FirstFindMessages;

        /// <summary>
        /// Read from the assembly on the first DefaultText call and reused after that.
        /// </summary>
        private static string _defaultText;
        /// <summary>
        /// The setters from ConfigBinder.Bind, reused by every Build. It stays null if Bind threw.
        /// </summary>
        private static List<Action<MutationConfig>> _apply;

        private void Awake()
        {
            Stopwatch start = Stopwatch.StartNew();
            Log = Logger;
            // Checked before any Bind, since binding can write the file; ConfigUpgrade uses it to
            // tell a new file from an existing one.
            bool existed = File.Exists(Config.ConfigFilePath);
            try
            {
                // The order matters: entries must be bound before migration and upgrade can
                // rewrite their values, and Build reads the results through _apply.
                _apply = ConfigBinder.Bind(Config, MutationConfig.FromText(DefaultText()));
                BindOwn(Config);
                ConfigMigrate.Run(Config);
                ConfigUpgrade.Run(Config, existed);
                Cfg = LocalCfg = ConfigBinder.Build(DefaultText(), _apply);
            }
            catch (Exception e)
            {
                // Cfg stays unset, so creatures are not rolled. Harmony patching below still runs.
                Degraded = e.Message;
                Log.LogError("Settings could not be built, creatures are left as they are: " + e.Message);
            }
            SettingsMs = start.ElapsedMilliseconds;
            // Reports false while there is no ZoneSystem, such as before a world is loaded.
            MutationRoller.GlobalKey = key => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
            Strings.Register();
            Stopwatch patch = Stopwatch.StartNew();
            // Runs after the settings are bound, so the ConfigEntry fields are set before any
            // patch can read them.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            PatchMs = patch.ElapsedMilliseconds;
            // Any single setting change rebuilds the whole config.
            Config.SettingChanged += (sender, args) => Rebuild();
            GameInfo.Log();
            StartupMs = start.ElapsedMilliseconds;
        }

        private void Start()
        {
            // The other plug-ins are all loaded by the time the first frame starts.
            EaqsCompat.Register();
        }

        private void Update()
        {
            PerfProbe.Tick();
            CompendiumHotkey.Tick();
        }

        private static void BindOwn(ConfigFile f)
        {
            // BepInEx writes sections ordered by name, so the number prefixes fix their order in
            // the file.
            const string mod = "00 - Mod", display = "07 - Display", items = "08 - Items", book = "12 - Compendium";
            RequireClientMod = f.Bind(mod, "Require Mutagenic Wilds on players", true, "On a server: turn away players who don't run this mod (same version).");
            LeaveOnMismatch = f.Bind(mod, "Leave on mismatch", true, "On a client: leave a server that runs another version of this mod, or none.");
            AmbientLooks = f.Bind(display, "Ambient looks", true, "Small looks around mutated creatures near you (hearts, mist, drips, stars, embers).");
            // Values outside 0 to 12 are clamped by BepInEx's range check.
            AmbientMost = f.Bind(display, "Ambient looks - most at once", 12, new ConfigDescription("How many creatures near you show their ambient look at once (the nearest).", new AcceptableValueRange<int>(0, 12)));
            VfxSaturation = f.Bind(display, "Effect saturation", 1f, new ConfigDescription("Colour strength of the mod's effects (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            VfxBrightness = f.Bind(display, "Effect brightness", 1f, new ConfigDescription("Brightness of the mod's effects (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            VfxOpacity = f.Bind(display, "Effect opacity", 1f, new ConfigDescription("Opacity of the mod's effects (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            ReduceFlashing = f.Bind(display, "Reduce flashing", false, "Flashes play at most once every 1.5 s, and dimmed.");
            FadeOverlap = f.Bind(display, "Fade covered health bars", true, "Health bars covered by another one fade out.");
            FadeAlpha = f.Bind(display, "Covered health bar opacity", 0.35f, new ConfigDescription("How visible a covered health bar stays (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            // Read by GlyphBar.Step, which falls back to 6 seconds when this entry is null.
            GlyphLinger = f.Bind(display, "Glyph linger seconds", 6f, "How long the mutation glyphs stay after a creature leaves the middle of the view.");
            ColourNames = f.Bind(display, "Colour names", true, "Colour the names of mutated creatures by how many mutations they have.");
            TierColours = new ConfigEntry<string>[NameColor.Defaults.Length];
            // Builds one entry per default colour. With three defaults, the keys are "Name colour
            // - 1 mutation", "Name colour - 2 mutations" and "Name colour - 3+ mutations", because
            // the last one covers every higher count.
            for (int i = 0; i < TierColours.Length; i++)
                TierColours[i] = f.Bind(display, "Name colour - " + (i + 1) + (i == TierColours.Length - 1 ? "+ mutations" : " mutation" + (i == 0 ? "" : "s")), NameColor.Defaults[i], "Name colour as hex (#RRGGBB).");
            ScaleCorpses = f.Bind(display, "Scale corpses", true, "A mutated creature's corpse keeps its size and tint.");
            CompendiumIngredients = f.Bind(items, "Mutation Compendium - ingredients", "Wood:5,Resin:5,LeatherScraps:2", "Recipe at the workbench, as Item:amount, comma separated.");
            MeadIngredients = f.Bind(items, "Mead Base: Morning After - ingredients", "Honey:8,Dandelion:4", "Recipe at the cauldron, as Item:amount, comma separated.");
            FrenzyIngredients = f.Bind(items, "Mead Base: Pillow Talk - ingredients", "Honey:10,Cloudberry:6,Thistle:4", "Recipe at the cauldron, as Item:amount, comma separated.");
            AllblackArrowIngredients = f.Bind(items, "Allblack Arrow - ingredients", "Allblack:1,Coins:50,Feathers:6", "Recipe, as Item:amount, comma separated.");
            AllblackBoltIngredients = f.Bind(items, "Allblack Bolt - ingredients", "Allblack:1,Coins:50,Feathers:6", "Recipe, as Item:amount, comma separated.");
            AllblackSwordIngredients = f.Bind(items, "Allblack Sword - ingredients", "Allblack:20,Coins:300,ElderBark:20", "Recipe, as Item:amount, comma separated.");
            AllblackSpearIngredients = f.Bind(items, "Allblack Spear - ingredients", "Allblack:15,Coins:250,ElderBark:15", "Recipe, as Item:amount, comma separated.");
            CompendiumKey = f.Bind(book, "Key", new KeyboardShortcut(KeyCode.K), "Opens and closes the Mutation Compendium while you carry it.");
            CompendiumRange = f.Bind(book, "Discovery range", 25f, "How near (metres) a mutated creature in sight must be to enter the Compendium.");
            CompendiumTextScale = f.Bind(book, "Text scale", 1f, new ConfigDescription("Size of the Compendium's text.", new AcceptableValueRange<float>(0.5f, 2f)));
            CompendiumAdvanced = f.Bind(book, "Advanced", false, "Show the numbers behind each mutation in the Compendium.");
            CompendiumSlot = f.Bind(book, "Own equipment slot", true, "With the quick-slot mod installed: the Compendium gets its own slot.");
            FirstFindMessages = f.Bind(book, "First find messages", true, "Tell me when I am the first on this world to find a mutation.");
        }

        /// <summary>Rebuilds the config after a settings change and sends it to connected players.</summary>
        private static void Rebuild()
        {
            try
            {
                // On failure the catch keeps the previous LocalCfg and Cfg and only logs a
                // warning.
                LocalCfg = ConfigBinder.Build(DefaultText(), _apply);
                // While connected, the server's config stays in force. The new local one waits in
                // LocalCfg until UseLocalConfig.
                if (!OnServerCfg)
                {
                    Cfg = LocalCfg;
                    // For example, the epoch goes from 3 to 4, so hosts whose cached epoch is 3
                    // read their flags again.
                    CfgEpoch++;
                }
                // Called even when Cfg was not replaced.
                ConfigSync.Broadcast();
            }
            catch (Exception e) { Log.LogWarning("Settings change not applied: " + e.Message); }
        }

        /// <summary>Back to this machine's own config, after leaving a server.</summary>
        public static void UseLocalConfig()
        {
            // Returning early keeps CfgEpoch unchanged when nothing switches.
            if (!OnServerCfg) return;
            OnServerCfg = false;
            Cfg = LocalCfg;
            CfgEpoch++;
        }

        /// <summary>The default mutation config, shipped inside the plug-in.</summary>
        public static string DefaultText()
        {
            if (_defaultText == null)
            {
                // A missing resource leaves s null and makes StreamReader throw. In Awake that
                // exception ends up in Degraded.
                using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("MutagenicWilds.DefaultConfig.json"))
                using (StreamReader r = new StreamReader(s))
                    _defaultText = r.ReadToEnd();
            }
            return _defaultText;
        }
    }
}
