/*
 * Adds a set of mw_* console commands for testing the mod: listing mutation ids, reporting what
 * the mod holds, spawning creatures with chosen mutations, scanning and clearing nearby creatures,
 * triggering a Volatile countdown, previewing effects and sounds, and managing the Mutation
 * Compendium. A Harmony postfix on Terminal.InitTerminal calls DebugCommandsRegister.Run. Run
 * reads the terminal's static command table by reflection and constructs the ConsoleCommand
 * objects only when mw_list is not already there. Each handler reads its words from args.Args,
 * where index 0 is the command name, and replies to the calling terminal through Say. Handlers
 * share no state of their own; they read and change the mod's static stores (Plugin.Cfg,
 * MobRegistry, CompendiumStore, FxPlayer).
 */
using System;
using UnityEngine;

namespace MutagenicWilds
{
    /// F5 console commands for testing the mod.
    internal static class DebugCommands
    {
        /// <summary>
        /// Output is dropped when there is no terminal, so handlers can pass args.Context straight
        /// through without checking it themselves.
        /// </summary>
        static void Say(Terminal t, string s)
        {
            if (t != null) t.AddString(s);
        }

        /// <summary>mw_list: every mutation id with its weight and label.</summary>
        public static void List(Terminal.ConsoleEventArgs args)
        {
            // Rows come out in the order given by cfg.OrderedIds, and each id is used as a key
            // into cfg.mutations for its weight and label.
            MutationConfig cfg = Plugin.Cfg;
            Say(args.Context, "Mutation ids (weight):");
            foreach (string id in cfg.OrderedIds)
                Say(args.Context, "  " + id + "  (" + cfg.mutations[id].weight + ")  " + cfg.mutations[id].label);
        }

        /// <summary>normalised command input: lower case, spaces and hyphens become underscores</summary>
        static string Norm(string s)
        {
            // Trimming comes before the replacements, so outer spaces are removed rather than
            // turned into underscores: " Fire-Ball " becomes "fire_ball".
            return s.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        }

        /// <summary>mw_stats: what the mod is holding and doing, to compare across builds
        /// (mutated creatures by mutation, the colour cache, how many effect messages it
        /// is putting up).</summary>
        public static void Stats(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            try
            {
                // The whole report sits inside one try, so a failure in any counter prints its
                // message on the console instead of escaping from the command.
                Say(t, "Mutagenic Wilds " + Plugin.Version + ": " + MobRegistry.ByChar.Count + " mutated creature(s) loaded, "
                    + MobRegistry.Companions.Count + " companion(s), " + MobRegistry.Wardens.Count + " diplomat(s)");
                // Counts are keyed by mutation name across every loaded mutated creature, so a
                // creature with two mutations adds one to each of the two counts.
                System.Collections.Generic.Dictionary<string, int> byMut = new System.Collections.Generic.Dictionary<string, int>();
                foreach (MobEntry me in MobRegistry.ByChar.Values)
                    foreach (Mut m in Enum.GetValues(typeof(Mut)))
                        if (m != Mut.None && me.Has(m))
                        {
                            int c;
                            // A missing key leaves c at 0, so the first hit stores 1, the next
                            // stores 2, and so on.
                            byMut.TryGetValue(m.ToString(), out c);
                            byMut[m.ToString()] = c + 1;
                        }
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
                foreach (System.Collections.Generic.KeyValuePair<string, int> kv in byMut)
                    lines.Add(kv.Key + " " + kv.Value);
                // Sorting puts the "name count" lines in alphabetical order, so the output order
                // does not depend on how the dictionary enumerates.
                lines.Sort();
                // The line is left out entirely when no loaded creature has any mutation.
                if (lines.Count > 0) Say(t, "  by mutation: " + string.Join(", ", lines.ToArray()));
                Say(t, "  recolouring: " + Visuals.CacheReport());
                Say(t, "  effect messages: " + FxPlayer.ShownCount + " shown, " + FxPlayer.RefusedCount + " turned away");
                Say(t, "  load time: start-up " + Plugin.StartupMs + " ms (settings " + Plugin.SettingsMs + ", hooks " + Plugin.PatchMs
                    + "), glyph sheet when the world opened " + Plugin.WorldSetupMs + " ms");
                // The fps part is guarded because a zero frame time would divide by zero; it
                // prints "?" instead. For example, 0.020 s prints "20.0 ms (50 fps)".
                Say(t, "  frame time now: " + (UnityEngine.Time.unscaledDeltaTime * 1000f).ToString("0.0") + " ms ("
                    + (UnityEngine.Time.unscaledDeltaTime > 0 ? (1f / UnityEngine.Time.unscaledDeltaTime).ToString("0") : "?") + " fps)");
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the stack trace is not printed.
                Say(t, "mw_stats failed: " + ex.Message);
            }
        }

        /// <summary>mw_blast [damage]: start the nearest Volatile creature's countdown
        /// straight away, with a blast of the given size, so the warning effect can be
        /// watched without waiting. Damage defaults to 60.</summary>
        public static void Blast(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            Player me = Player.m_localPlayer;
            if (me == null) { Say(t, "mw_blast: no player in the world"); return; }
            float size = 60f;
            // Args[0] is the command word itself, so the optional damage is the second entry and
            // is parsed with the invariant culture, which means "60.5" works whatever the system
            // locale.
            if (args.Args != null && args.Args.Length > 1)
                float.TryParse(args.Args[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out size);
            // The nearest creature is found by comparing squared distances, which keeps the same
            // order without a square root per creature; the root is taken once, for the message.
            MobEntry best = null;
            float bestDist = float.MaxValue;
            foreach (MobEntry e in MobRegistry.ByChar.Values)
            {
                // Null entries, destroyed characters, creatures without Volatile and dead ones are
                // all passed over.
                if (e == null || e.c == null || !e.Has(Mut.Volatile) || e.c.IsDead()) continue;
                float d = (e.c.transform.position - me.transform.position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = e; }
            }
            if (best == null) { Say(t, "mw_blast: no Volatile creature around (mw_spawn boar volatile)"); return; }
            // The blast size is divided by the configured volatile damageRatio (default 0.5)
            // before arming, with the divisor floored at 0.01 so it is never zero. For example,
            // the default 60 with ratio 0.5 passes 120. A false return from Arm is reported as the
            // creature being owned by another game.
            if (!VolatileEffect.Arm(best, size / Mathf.Max(0.01f, Plugin.Cfg.EffectFloat("volatile", "damageRatio", 0.5f))))
            { Say(t, "mw_blast: that creature is owned by another player's game, so it cannot be armed from here"); return; }
            // The delay shown is read again from the volatile periodSec setting (default 5), and
            // the reach comes from VolatileEffect.Radius for that creature.
            Say(t, "mw_blast: " + Utils.GetPrefabName(best.c.gameObject) + " " + Math.Sqrt(bestDist).ToString("0.0")
                + " m away will go off in " + Plugin.Cfg.EffectFloat("volatile", "periodSec", 5f).ToString("0.#")
                + " s with a blast of " + size.ToString("0") + " (reach " + VolatileEffect.Radius(best.c).ToString("0.0")
                + " m); the log has where it went off and what it hit");
        }

        /// <summary>mw_book [open|reveal|reset|give]: open your Mutation Compendium, mark
        /// everything found, wipe the record, or get a new copy.</summary>
        public static void Book(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            Player me = Player.m_localPlayer;
            // Plugin.Cfg is checked here because the reveal branch passes it to RevealAll.
            if (me == null || Plugin.Cfg == null) { Say(t, "mw_book: no player in the world"); return; }
            // With no word given the command opens the book. The word is lower-cased, so "Reveal"
            // and "reveal" behave the same, but any other word falls through to the usage line.
            string what = args.Args != null && args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "open";
            // The player's book is fetched before branching, so every branch, including open and
            // give, goes through CompendiumStore.Get.
            CompendiumBook book = CompendiumStore.Get(me);
            if (what == "reveal")
            {
                book.RevealAll(Plugin.Cfg);
                // The change is saved straight after it is made; the reply then reads book.Count
                // after the reveal.
                CompendiumStore.Save(me);
                Say(t, "Compendium: everything revealed, all mutations, pairs and combos (" + book.Count + " entries)");
            }
            else if (what == "reset")
            {
                book.Clear();
                CompendiumStore.Save(me);
                // Besides wiping and saving the book, reset also empties CompendiumStore.Noted.
                CompendiumStore.Noted.Clear();
                Say(t, "Compendium: record wiped");
            }
            else if (what == "open")
            {
                CompendiumWindow.Open();
            }
            else if (what == "give")
            {
                // The reply depends only on Give's return value; a false return is shown with a
                // guess that the inventory is full.
                Say(t, CompendiumItem.Give(me) ? "Compendium: a new Mutation Compendium is in your inventory (the game's own \"spawn mw_book\" drops one at your feet)"
                    : "Compendium: could not add it (inventory full?)");
            }
            else Say(t, "usage: mw_book [open|reveal|reset|give]");
        }

        /// <summary>mw_fx list &lt;word&gt; | mw_fx play &lt;prefab&gt; [scale] - find and
        /// preview effect prefabs.</summary>
        public static void Fx(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            Player me = Player.m_localPlayer;
            string[] a = args.Args;
            // Both subcommands need a third word, so "mw_fx list" on its own prints the usage
            // line.
            if (a == null || a.Length < 3)
            {
                Say(t, "usage: mw_fx list <word> | mw_fx play <prefab> [scale]");
                return;
            }
            // The subcommand is compared exactly here, so "List" is not recognised, unlike the
            // lower-cased words of mw_book and mw_sound.
            if (a[1] == "list")
            {
                // The results of Find are copied into a list so they can be counted and then cut
                // down.
                System.Collections.Generic.List<string> found = new System.Collections.Generic.List<string>(FxPlayer.Find(a[2]));
                Say(t, found.Count + " prefabs contain '" + a[2] + "':");
                // At most 60 names are printed, followed by a count of the rest; for example, 75
                // matches print 60 lines and "... and 15 more".
                foreach (string n in System.Linq.Enumerable.Take(found, 60)) Say(t, "  " + n);
                if (found.Count > 60) Say(t, "  ... and " + (found.Count - 60) + " more");
            }
            else if (a[1] == "play")
            {
                // Only play needs a player, for placing the effect; list works without one.
                if (me == null) { Say(t, "mw_fx: no player in the world"); return; }
                float scale = 1f;
                if (a.Length > 3) float.TryParse(a[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale);
                // The effect is placed 5 m in front of the player at foot height.
                Vector3 at = me.transform.position + me.transform.forward * 5f;
                // A fifth word "white" tints the effect white; otherwise no colour is passed.
                // Because the words are positional, a scale has to be typed before "white".
                GameObject fx = FxPlayer.SpawnLocal(at, a[2], scale, 6f,
                    a.Length > 4 && a[4] == "white" ? (Color?)Color.white : null, false, 1f, false);
                // A null result from SpawnLocal is reported as no effect prefab having that name.
                Say(t, fx != null ? "playing " + a[2] : "no effect prefab called '" + a[2] + "'");
            }
            else Say(t, "usage: mw_fx list <word> | mw_fx play <prefab> [scale]");
        }

        /// <summary>mw_sound mimic [prefab] | mw_sound undying: plays the sounds this mod
        /// adds, so they can be heard without waiting for one in the world. Mimic plays
        /// the named creature's own sounds (default Greydwarf), undying plays the
        /// Oozer's.</summary>
        public static void Sound(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            Player me = Player.m_localPlayer;
            string[] a = args.Args;
            // The same usage text is printed for a missing subcommand and for an unknown one.
            string usage = "usage: mw_sound mimic [creature prefab, default Greydwarf] | undying | countdown [element] | flash [how many at once] | blast [scale]";
            // ZNetScene is required because mimic and undying look up prefabs through it.
            if (me == null || ZNetScene.instance == null)
            {
                Say(t, "mw_sound: no player in the world");
                return;
            }
            if (a == null || a.Length < 2)
            {
                Say(t, usage);
                return;
            }
            // Every subcommand places its sound 5 m in front of the player.
            Vector3 at = me.transform.position + me.transform.forward * 5f;
            // The subcommand is lower-cased, so "Mimic" works too.
            string what = a[1].ToLowerInvariant();
            if (what == "mimic")
            {
                string prefab = a.Length > 2 ? a[2] : "Greydwarf";
                // This is a plain GetPrefab lookup, so the name must match exactly; mw_spawn's
                // FindPrefab also falls back to a case-insensitive search.
                GameObject g = ZNetScene.instance.GetPrefab(prefab);
                // The prefab must carry a BaseAI, because the alerted effects and the idle sound
                // that are played come from it.
                BaseAI ai = g != null ? g.GetComponent<BaseAI>() : null;
                if (ai == null) { Say(t, "mw_sound: no creature prefab called '" + prefab + "'"); return; }
                // Cue.Play is given a label for the call and the two sound sources, and returns
                // whether anything was played; the reply is chosen from that result.
                bool any = Cue.Play("mimic reveal (" + prefab + ")", at + Vector3.up, ai.m_alertedEffects, ai.m_idleSound);
                Say(t, any ? "mimic reveal: playing the " + prefab + "'s own call" : "that creature has no call of its own to play");
            }
            else if (what == "undying")
            {
                // The Oozer prefab comes from the undying section of the config (key oozerPrefab),
                // and "BlobElite" is used both as the default and when no config is loaded.
                string oozerPrefab = Plugin.Cfg != null
                    ? Plugin.Cfg.EffectString("undying", "oozerPrefab", "BlobElite")
                    : "BlobElite";
                GameObject g = ZNetScene.instance.GetPrefab(oozerPrefab);
                Character ch = g != null ? g.GetComponent<Character>() : null;
                if (ch == null) { Say(t, "mw_sound: no oozer prefab called '" + oozerPrefab + "'"); return; }
                // The Oozer's hit and death effects are played, and the reply depends on whether
                // any of them played.
                bool any = Cue.Play("undying to oozer (" + oozerPrefab + ")", at, ch.m_hitEffects, ch.m_deathEffects);
                Say(t, any ? "undying: playing the Oozer's own splash" : "the Oozer has no sound of its own to play");
            }
            else if (what == "countdown")
            {
                // A new GameObject is created only to host the SoundDemo coroutine; the demo
                // destroys it after its last beat.
                GameObject r = new GameObject("MutagenicWilds_sounddemo");
                // The optional element word is lower-cased and passed on; an empty string selects
                // the plain tint. The period is the same volatile periodSec setting that mw_blast
                // uses.
                r.AddComponent<SoundDemo>().Run(at,
                    Plugin.Cfg != null ? Plugin.Cfg.EffectFloat("volatile", "periodSec", 5f) : 5f,
                    a.Length > 2 ? a[2].ToLowerInvariant() : "");
                Say(t, "countdown" + (a.Length > 2 ? " (" + a[2] + ")" : "") + ": the charging crackle for the Volatile period, growing as a blast that ends at 1.5 times your health would, red from the point it would kill, then the blast");
            }
            else if (what == "flash")
            {
                int n = 3;
                // A word that cannot be parsed sets n to 0, which the clamp below raises to 1;
                // asking for 50 gives 12.
                if (a.Length > 2) int.TryParse(a[2], out n);
                n = Mathf.Clamp(n, 1, 12);
                string fx = ShockDot.FlashFx();
                // An empty name from FlashFx means no lightning effect was found.
                if (fx.Length == 0) { Say(t, "mw_sound: the game has no lightning effect to play"); return; }
                Color tint = ElementalEffect.ColourOf("lightning");
                // The lightning colour is used at 0.8 opacity for every flash.
                tint.a = 0.8f;
                for (int i = 0; i < n; i++)
                {
                    // Each flash gets a random offset of up to 2 m on both ground axes and is
                    // raised 1 m, so they do not stack on one point.
                    Vector3 p = at + new Vector3(UnityEngine.Random.Range(-2f, 2f), 1f, UnityEngine.Random.Range(-2f, 2f));
                    FxPlayer.SpawnLocal(p, fx, 0.5f, 1.2f, tint, false, 1f, false);
                }
                Say(t, n + " lightning flashes at once (" + fx + "): they all show, the sound is paced");
            }
            else if (what == "blast")
            {
                float scale = 1f;
                // A scale that cannot be parsed becomes 0; the clamp below then plays the effect
                // at the smallest allowed scale, 0.05.
                if (a.Length > 2) float.TryParse(a[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out scale);
                string fx = VolatileEffect.ExplosionFx();
                // ExplosionFx signals that there is no effect with null, where FlashFx uses an
                // empty string.
                if (fx == null) { Say(t, "mw_sound: no explosion effect found"); return; }
                // The scale passed to the effect is kept between 0.05 and 10.
                FxPlayer.SpawnLocal(at, fx, Mathf.Clamp(scale, 0.05f, 10f), 6f, null, false, 1f, false);
                Say(t, "blast (" + fx + ") at scale " + scale.ToString("0.##") + ": it should sound once, a Giant a little louder, a Tiny a little quieter");
            }
            else
            {
                Say(t, usage);
            }
        }

        /// <summary>The countdown played over the Volatile period: the crackle builds,
        /// turns red from the point the blast would kill, and the blast plays on the
        /// last beat.</summary>
        sealed class SoundDemo : MonoBehaviour
        {
            /// <summary>
            /// Holds the element name for the tint and the wind sound; an empty string means plain.
            /// </summary>
            string kind = "";

            public void Run(Vector3 at, float period, string element = "")
            {
                // A null element is turned into an empty string, so the Length checks in Go are
                // always safe to make.
                kind = element ?? "";
                // The period is floored at 1 second before the coroutine starts.
                StartCoroutine(Go(at, Mathf.Max(1f, period)));
            }

            System.Collections.IEnumerator Go(Vector3 at, float period)
            {
                bool lethal = false;
                // Prewarm is called with no creature before the effect name is fetched and the
                // first beat plays.
                VolatileEffect.Prewarm(null);
                string fx = VolatileEffect.ExplosionFx();
                // the same beats the countdown keeps, spread over one period
                Color c = kind.Length > 0 ? ElementalEffect.ColourOf(kind) : VolatileEffect.PlainWindTint(false);
                // The opacity comes from the vfxOpacity setting (default 0.85), clamped to 0..1,
                // and is reused for the red colour below.
                c.a = Mathf.Clamp01(VolatileEffect.F("vfxOpacity", 0.85f));
                // The number of beats comes from ChargeRules.Beats for this period, so the demo
                // keeps the same rhythm as a real countdown.
                int n = ChargeRules.Beats(period);
                for (int i = 1; i <= n; i++)
                {
                    // Each beat waits period/n first, so the last beat falls exactly at the end of
                    // the period; with a period of 5 and 10 beats, one plays every 0.5 s.
                    yield return new WaitForSeconds(period / n);
                    float elapsed = period * i / n;
                    // r rises in a straight line from 0.1 to 1.5 over the period; at beat 5 of 10
                    // the elapsed time is 2.5 of 5, so r = 0.1 + 1.4 * 0.5 = 0.8.
                    float r = Mathf.Lerp(0.1f, 1.5f, elapsed / period);
                    // The previous lethal value is passed back into ChargeRules.Lethal on every
                    // beat.
                    lethal = ChargeRules.Lethal(lethal, r);
                    // Once lethal, the pulse takes the RGB of VolatileEffect.Danger but keeps the
                    // configured opacity.
                    Color col = lethal ? new Color(VolatileEffect.Danger.r, VolatileEffect.Danger.g, VolatileEffect.Danger.b, c.a) : c;
                    // Every beat except the last plays the wind sound and a pulse sized by
                    // ChargeRules.PulseScale. The last beat plays the full blast at scale 1 in the
                    // base colour, not the red one.
                    if (i < n)
                    {
                        VolatileEffect.WindSound(at + Vector3.up, kind, ChargeRules.Intensity(elapsed, period, r), lethal);
                        if (fx != null) FxPlayer.SpawnLocal(at + Vector3.up, fx,
                            ChargeRules.PulseScale(i, period), 3f, col, true, 1f, false);
                    }
                    else if (fx != null) FxPlayer.SpawnLocal(at + Vector3.up, fx, 1f, 6f, c, false, 1f, false);
                }
                // Destroying the host object ends the demo and cleans up the object made in Sound.
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>mw_spawn Boar loyal 1 1: spawns a creature a few paces ahead with a
        /// chosen mutation set. 'plain' means none; 'random' (or leaving it off, so use
        /// plain for none) uses the normal roll; 'loyal' adds friendly on top.</summary>
        public static void Spawn(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            string[] a = args.Args;
            // Creatures are placed 4 m ahead unless a distance term is given.
            float dist = 4f;
            // pull a "dist=".."/distance=" term out first, so the count/level
            // positions stay put whether or not it is set
            if (a != null && a.Length >= 2)
            {
                // The arguments are rebuilt without the distance terms, and only words from index
                // 2 on are checked, so the command word and prefab are never taken as a distance.
                // For example, "mw_spawn Boar dist=10 rabid 2" becomes [mw_spawn, Boar, rabid, 2]
                // with dist 10. If more than one distance term is given, the last one wins.
                var keep = new System.Collections.Generic.List<string>();
                for (int i = 0; i < a.Length; i++)
                {
                    float d;
                    if (i >= 2 && SpawnRules.TryDistance(a[i], out d)) dist = d;
                    else keep.Add(a[i]);
                }
                a = keep.ToArray();
            }
            // The check runs after the distance terms are removed, so a prefab word is still
            // required.
            if (a == null || a.Length < 2)
            {
                Say(t, "usage: mw_spawn <prefab> [mutation,mutation|plain|random] [level] [count] [dist=metres]   (mw_list shows the ids; loyal = a Loyal companion of yours; fire, frost, lightning, poison or spirit = an Elemental of that element)");
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null || ZNetScene.instance == null) { Say(t, "mw_spawn: no player in the world"); return; }
            // FindPrefab tries an exact name first and then any case, so "boar" finds "Boar".
            GameObject prefab = FindPrefab(a[1]);
            if (prefab == null || prefab.GetComponent<Character>() == null) { Say(t, "mw_spawn: no creature prefab called '" + a[1] + "'"); return; }

            // A null ids list means the creature keeps the normal roll; an empty list means plain,
            // with no mutations.
            System.Collections.Generic.List<string> ids = null;
            // A null elder means undecided, so the store makes the choice itself.
            bool? elder = null;
            bool loyal = false;
            string element = "";
            // When the mutation word is missing or is "random", ids stays null.
            if (a.Length >= 3 && Norm(a[2]) != "random")
            {
                ids = new System.Collections.Generic.List<string>();
                string spec = Norm(a[2]);
                // "none" is accepted as another word for plain.
                if (spec != "plain" && spec != "none")
                {
                    // The original word is split on commas and each piece is normalised, so
                    // "Rabid,Loyal" and "rabid, loyal" give the same tokens, and empty pieces such
                    // as the middle of "a,,b" are skipped.
                    foreach (string raw in a[2].Split(','))
                    {
                        string token = Norm(raw);
                        if (token.Length == 0) continue;
                        // "elder" only sets the flag and is never added to ids. "loyal" sets loyal
                        // and adds "friendly" once.
                        if (token == "elder") elder = true;
                        else if (token == "loyal") { loyal = true; if (!ids.Contains("friendly")) ids.Add("friendly"); }
                        else
                        {
                            // "electric" and "shock" are treated as "lightning" before the element
                            // check.
                            if (token == "electric" || token == "shock") token = "lightning";
                            // An element name adds the "elemental" mutation once and records the
                            // element. When several element names are given, the last one is the
                            // one stored.
                            if (Array.IndexOf(ElementalEffect.All, token) >= 0)
                            {
                                // A refusal here returns before anything is spawned, even if other
                                // tokens were fine.
                                if (!Plugin.Cfg.IsOn("elemental")) { Say(t, "mw_spawn: Elemental is switched off"); return; }
                                element = token;
                                if (!ids.Contains("elemental")) ids.Add("elemental");
                            }
                            else
                            {
                                // IsOn is false both for unknown ids and for ones switched off, so
                                // both give the same refusal, which quotes the token as typed.
                                if (!Plugin.Cfg.IsOn(token)) { Say(t, "mw_spawn: unknown or disabled mutation '" + raw + "' (mw_list shows the ids)"); return; }
                                // Repeated ids are added only once.
                                if (!ids.Contains(token)) ids.Add(token);
                            }
                        }
                    }
                    // loyal wins over rabid
                    if (ids.Contains("friendly") && ids.Contains("rabid")) { loyal = true; ids.Remove("rabid"); }
                    // passive animals cannot take a mutation that needs attacking on its
                    // own: say what was added so the result matches the ask
                    try
                    {
                        // The prefab's own Character is classified, not a spawned instance, so the
                        // check runs once for all copies.
                        MobTraits traits = MobClassifier.Classify(prefab.GetComponent<Character>());
                        // AddNeeded returns the ids it reports as added for this kind of creature;
                        // they are announced on the console and in the log.
                        System.Collections.Generic.List<string> added = MutationRoller.AddNeeded(Plugin.Cfg, traits, ids);
                        if (added.Count > 0)
                        {
                            string note = "note: a " + prefab.name + " is a passive animal: added " + string.Join(", ", added.ToArray())
                                + " so it keeps what you asked for";
                            Say(t, note);
                            Plugin.Log.LogInfo("mw_spawn " + note);
                        }
                        // and say when what was asked for still cannot be kept (a mutation
                        // turned off, or two that conflict), so a result without one is not a mystery
                        System.Collections.Generic.List<string> check = new System.Collections.Generic.List<string>(ids);
                        // RepairPassive works on a copy, so ids keeps the full request. When it
                        // returns true, the ids missing from the copy are the ones named in the
                        // warning.
                        if (MutationRoller.RepairPassive(Plugin.Cfg, traits, check))
                            Say(t, "warning: a " + prefab.name + " can't keep " + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(ids, x => !check.Contains(x)))) + " here (it needs a mutation that is switched off or can't go with the others); it will be removed on its first tick");
                    }
                    catch (Exception ex) { Safe.Err("mw_spawn passive check", ex); }
                    // An ordinal sort gives a fixed order for the pair check and for the final
                    // reply, whatever order the ids were typed in.
                    ids.Sort(StringComparer.Ordinal);
                    // say when the two mutations asked for cannot occur together, so a
                    // result that lost one is not mysterious
                    for (int i = 0; i < ids.Count; i++)
                        for (int j = i + 1; j < ids.Count; j++)
                            if (Plugin.Cfg.IsInvalidPair(ids[i], ids[j]))
                                Say(t, "note: " + ids[i] + " + " + ids[j] + " can't happen naturally, spawning it anyway");
                }
            }

            int level = 1, count = 1;
            // && binds tighter than ||, so level is parsed only when a fourth word exists and
            // count only when a fifth does; either failing prints usage. For example, "mw_spawn
            // Boar rabid 2 x" fails on the count.
            if (a.Length >= 4 && !int.TryParse(a[3], out level) || a.Length >= 5 && !int.TryParse(a[4], out count))
            {
                Say(t, "usage: mw_spawn <prefab> [mutation,mutation|plain|random] [level] [count] [dist=metres]");
                return;
            }
            // The count is clamped to 1..20; the level is not clamped and is applied only when it
            // is above 1.
            count = Mathf.Clamp(count, 1, 20);

            // The row is centred on a point dist metres straight ahead of the player.
            Vector3 ahead = me.transform.position + me.transform.forward * dist;
            for (int i = 0; i < count; i++)
            {
                // Creatures are spaced 2 m apart sideways around that point: a count of 3 gives
                // offsets -2, 0 and 2, and a count of 2 gives -1 and 1.
                Vector3 pos = ahead + me.transform.right * ((i - (count - 1) / 2f) * 2f);
                // Each position is lifted to the solid ground height plus 0.3 m, so a creature
                // does not start inside the terrain.
                pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 0.3f;
                // Each copy faces a random direction around the vertical axis.
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character c = go.GetComponent<Character>();
                ZNetView nv = go.GetComponent<ZNetView>();
                if (level > 1 && c != null) c.SetLevel(level);
                // Mutations are written only when they were chosen and the net view is valid;
                // otherwise the creature is left to the normal roll.
                if (ids != null && nv != null && nv.IsValid())
                {
                    // pass elder through only when decided, otherwise leave it to the store
                    if (elder.HasValue) MutationStore.AssignRolled(nv.GetZDO(), ids, elder.Value);
                    else MutationStore.AssignRolled(nv.GetZDO(), ids);
                }
                // The element is written under the key "pm_elem" first, and MutationStore.Rename
                // runs after that.
                if (element.Length > 0 && nv != null && nv.IsValid()) { nv.GetZDO().Set("pm_elem", element); MutationStore.Rename(nv.GetZDO()); }
                // make it this player's loyal companion
                if (ids != null && nv != null && nv.IsValid() && loyal && ids.Contains("friendly"))
                    CompanionEffect.SetOwner(nv.GetZDO(), me.GetPlayerID(), me.GetPlayerName());
            }
            // The summary reads "random roll" for a null list, "plain" for an empty one, and
            // otherwise the sorted ids.
            string what = ids == null ? "random roll" : (ids.Count == 0 ? "plain" : string.Join(", ", ids.ToArray()));
            // The distance is mentioned only when it differs from the default 4 m by more than
            // 0.01.
            Say(t, "spawned " + count + " x " + prefab.name + " (" + what + ")" + (Mathf.Abs(dist - 4f) > 0.01f ? ", " + dist.ToString("0.#") + " m away" : ""));
        }

        static GameObject FindPrefab(string name)
        {
            // ZNetScene.instance is not checked here; Spawn checks it before calling.
            ZNetScene scene = ZNetScene.instance;
            GameObject direct = scene.GetPrefab(name);
            if (direct != null) return direct;
            // The fallback walks every registered prefab and returns the first whose name matches
            // ignoring case.
            foreach (GameObject p in scene.m_prefabs)
                if (p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>mw_scan [radius]: what is around you and what, if anything, it rolled.</summary>
        public static void Scan(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            Player me = Player.m_localPlayer;
            if (me == null) { Say(t, "mw_scan: no player in the world"); return; }
            // The radius defaults to 40 m; a word that cannot be parsed prints usage instead of
            // scanning.
            float radius = 40f;
            if (args.Args != null && args.Args.Length >= 2 && !float.TryParse(args.Args[1],
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out radius))
            { Say(t, "usage: mw_scan [radius in metres]"); return; }
            // seen counts non-player creatures within range that have a valid net view. Of those,
            // stale counts the ones not rolled yet, and mutated counts the ones with at least one
            // id. Rolled but plain creatures count only toward seen.
            int seen = 0, mutated = 0, stale = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                // The real distance is used here because it is also printed for each creature.
                float d = Vector3.Distance(c.transform.position, me.transform.position);
                if (d > radius) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                seen++;
                ZDO z = nv.GetZDO();
                // Creatures that have not been rolled are counted as stale and skipped.
                if (!MutationStore.IsRolled(z)) { stale++; continue; }
                var got = MutationStore.GetIds(z);
                if (got.Count == 0) continue;
                mutated++;
                // The list from AllConsumingEffect.Eaten is shown only when it is not empty.
                System.Collections.Generic.List<string> eaten = AllConsumingEffect.Eaten(z);
                // The distance is cut to whole metres by the int cast, so 12.9 m prints as 12m.
                Say(t, "  " + MobClassifier.PrefabName(c) + "  " + ((int)d) + "m  [" + string.Join(", ", got.ToArray()) + "]  \""
                    + MutationStore.GetPrefix(z) + "\"" + (eaten.Count > 0 ? "  ate: " + string.Join(", ", eaten.ToArray()) : ""));
            }
            // The radius in the summary is cut to a whole number in the same way.
            Say(t, seen + " creatures within " + ((int)radius) + "m: " + mutated + " mutated, " + stale + " not rolled yet");
        }

        /// <summary>mw_food &lt;prefab&gt;: what a Loyal companion of that kind is fed to breed.</summary>
        public static void Food(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            // A prefab word is required; the text itself comes entirely from
            // CompanionBreeding.Describe.
            if (args.Args == null || args.Args.Length < 2)
            {
                Say(t, "mw_food <prefab> - the breeding food of a Loyal companion of that kind (Drake, Fuling, Boar...)");
                return;
            }
            Say(t, CompanionBreeding.Describe(args.Args[1]));
        }

        /// <summary>
        /// Remove every wild creature near the player WITHOUT dropping anything: ownership
        /// is claimed and the object destroyed directly, so the death path never runs.
        /// Tamed animals, Loyal companions, bosses and traders are left alone. Afterwards
        /// the game's removedrops command runs.
        /// </summary>
        public static void Clear(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            Player me = Player.m_localPlayer;
            if (me == null) { Say(t, "mw_clear: no player in the world"); return; }
            // The radius works as in mw_scan: 40 m by default, and usage is printed for a word
            // that cannot be parsed.
            float radius = 40f;
            if (args.Args != null && args.Args.Length >= 2 && !float.TryParse(args.Args[1],
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out radius))
            { Say(t, "usage: mw_clear [radius in metres]"); return; }
            int cleared = 0;
            // The characters are copied into a new list first, so destroying them during the loop
            // does not change the sequence being walked.
            foreach (Character c in new System.Collections.Generic.List<Character>(Character.GetAllCharacters()))
            {
                // Players, tamed creatures and bosses are skipped first, then Loyal companions
                // found in MobRegistry, then traders, and only then the distance is checked.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsBoss()) continue;
                MobEntry entry;
                if (MobRegistry.TryGet(c, out entry) && entry.IsCompanion) continue;
                if (c.GetComponent<Trader>() != null) continue;
                if (Vector3.Distance(c.transform.position, me.transform.position) > radius) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                // Only creatures with a valid net view can be claimed and destroyed.
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed before the destroy, so it is issued from the owning side.
                // The death path, and so any drop, never runs.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                cleared++;
            }
            Say(t, "removed " + cleared + " creature(s) within " + ((int)radius)
                + "m (no drops; tames, Loyals, bosses and traders are left alone)");
            // The game's removedrops command runs afterwards through the terminal; if it throws,
            // the error message is shown instead.
            try { t.TryRunCommand("removedrops", false, false); }
            catch (Exception e) { Say(t, "mw_clear: removedrops did not run (" + e.Message + ")"); }
        }
    }

    /// <summary>
    /// Register the console commands when the terminal initialises, once, and log what
    /// was done.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class DebugCommandsRegisterPatch
    {
        /// <summary>
        /// This runs after every InitTerminal call; Run's mw_list check stops the commands being
        /// added more than once.
        /// </summary>
        static void Postfix() { DebugCommandsRegister.Run("InitTerminal"); }
    }

    static class DebugCommandsRegister
    {
        /// <summary>
        /// where is used only as a label in the log line.
        /// </summary>
        public static void Run(string where)
        {
            // The terminal's static "commands" table is read by reflection. If the field is not
            // found, dict is null, exists is false and the commands are constructed again.
            var f = HarmonyLib.AccessTools.Field(typeof(Terminal), "commands");
            var dict = f != null ? f.GetValue(null) as System.Collections.IDictionary : null;
            // mw_list stands in for all ten commands: if it is present, none of them is
            // constructed again.
            bool exists = dict != null && dict.Contains("mw_list");
            if (!exists)
            {
                // Each command is constructed with its name, help text, a handler cast to
                // Terminal.ConsoleEvent, and true. Nothing is kept here; constructing the object
                // is all this code does to add it.
                new Terminal.ConsoleCommand("mw_list", "list the mutation ids",
                    (Terminal.ConsoleEvent)DebugCommands.List, true);
                new Terminal.ConsoleCommand("mw_spawn",
                    "mw_spawn <prefab> [mutation,mutation|plain|random] [level] [count] - spawn a creature with chosen mutations",
                    (Terminal.ConsoleEvent)DebugCommands.Spawn, true);
                new Terminal.ConsoleCommand("mw_food", "mw_food <prefab> - what a Loyal companion of that kind is fed to breed",
                    (Terminal.ConsoleEvent)DebugCommands.Food, true);
                new Terminal.ConsoleCommand("mw_clear",
                    "mw_clear [radius] - remove every wild creature around you with no drops (works on an Immortal), then run removedrops",
                    (Terminal.ConsoleEvent)DebugCommands.Clear, true);
                new Terminal.ConsoleCommand("mw_blast", "mw_blast [damage] - the nearest Volatile creature starts its countdown with a blast of that much (default 60)",
                    (Terminal.ConsoleEvent)DebugCommands.Blast, true);
                new Terminal.ConsoleCommand("mw_book", "mw_book [open|reveal|reset|give] - open, fill in or wipe your Mutation Compendium, or get a new one",
                    (Terminal.ConsoleEvent)DebugCommands.Book, true);
                new Terminal.ConsoleCommand("mw_fx",
                    "mw_fx list <word> | play <prefab> [scale] - find and preview effect prefabs (Volatile blast)",
                    (Terminal.ConsoleEvent)DebugCommands.Fx, true);
                new Terminal.ConsoleCommand("mw_sound",
                    "mw_sound mimic [prefab] | undying | countdown [fire|frost|lightning|poison|spirit] | flash [n] | blast [scale] - plays the sounds this mod adds, next to you",
                    (Terminal.ConsoleEvent)DebugCommands.Sound, true);
                new Terminal.ConsoleCommand("mw_stats", "mw_stats - what the mod is holding and doing right now (mutated creatures, cached textures, effect messages)",
                    (Terminal.ConsoleEvent)DebugCommands.Stats, true);
                new Terminal.ConsoleCommand("mw_scan", "mw_scan [radius] - list the mutated creatures around you",
                    (Terminal.ConsoleEvent)DebugCommands.Scan, true);
            }
            // The log says whether the commands were added or already there, the size of the table
            // (or "?" when it could not be read), and whether mw_list is present after
            // registering.
            Plugin.Log.LogInfo("Debug commands (" + where + "): " + (exists ? "already there" : "registered")
                + ", console knows " + (dict == null ? "?" : dict.Count.ToString()) + " commands, mw_list present: " + (dict != null && dict.Contains("mw_list")));
        }
    }
}
