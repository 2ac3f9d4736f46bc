using System;
using System.Collections.Generic;

namespace MutagenicWilds
{
    // A step in one default changing, from `Version` on.
    public sealed class ConfigStep
    {
        public int Version;
        public string Section;
        public string Key;
        public string OldDefault;   // the value that used to ship; the only stored value replaced
        public string NewDefault;   // the value that ships now
        public string Note;
    }

    // How a config file that was last read at an older `ConfigVersion` than
    // this is brought across to the current defaults.
    //
    // Outcome is determined per key, "replaced only when the current value is
    // the old default". Comparison is exact, ordinal string equality.
    public static class ConfigVersionRules
    {
        // The version whose defaults these steps bring an older file to.
        public const int Latest = 7;

        // Every default-changing step that exists, in version order.
        public static readonly ConfigStep[] Steps = new[]
        {
            new ConfigStep { Version = 2,
                Section = "07 - Display",
                Key = "Glyph linger seconds", OldDefault = "3", NewDefault = "6",
                Note = "Glyphs stay longer after a mob leaves the middle of the view." },
            new ConfigStep { Version = 2,
                Section = "Mutation - Drenching",
                Key = "Aura opacity", OldDefault = "0.45", NewDefault = "0.7",
                Note = "The Drenching mist is more solid." },
            new ConfigStep { Version = 2,
                Section = "Mutation - Drenching",
                Key = "Tint colour", OldDefault = "#26948C", NewDefault = "#1AEBA8",
                Note = "The Drenching mist is brighter and more different from frost and lightning." },
            new ConfigStep { Version = 3,
                Section = "Mutation - Elemental",
                Key = "Freeze seconds", OldDefault = "3", NewDefault = "5",
                Note = "Every frost debuff lasts 5 seconds, the slow at full strength for the first 2." },
            new ConfigStep { Version = 3,
                Section = "Mutation - Volatile",
                Key = "Vfx opacity", OldDefault = "0.5", NewDefault = "0.85",
                Note = "The blast is more solid." },
            new ConfigStep { Version = 3,
                Section = "Mutation - Volatile",
                Key = "Vfx scale", OldDefault = "0.35", NewDefault = "0.5",
                Note = "The blast is bigger; its reach is unchanged (see Blast radius)." },
            new ConfigStep { Version = 3,
                Section = "Mutation - Volatile",
                Key = "Blast radius", OldDefault = "6", NewDefault = "4.2",
                Note = "Keeps the blast's reach the same with the bigger picture (4.2 x 0.5 is 6 x 0.35)." },
            new ConfigStep { Version = 3,
                Section = "Mutation - Volatile",
                Key = "Blast sound", OldDefault = "0.9", NewDefault = "1",
                Note = "The blast is louder." },
            new ConfigStep { Version = 3,
                Section = "Mutation - Drenching",
                Key = "Tint colour", OldDefault = "#1AEBA8", NewDefault = "#295CFF",
                Note = "The Drenching mist is water blue, no longer close to poison green." },
            new ConfigStep { Version = 3,
                Section = "Mutation - Golden",
                Key = "Flee speed", OldDefault = "1.25", NewDefault = "1.1",
                Note = "A Golden creature runs less far above its normal speed." },
            new ConfigStep { Version = 4,
                Section = "Mutation - Golden",
                Key = "Spot distance", OldDefault = "25", NewDefault = "30",
                Note = "A Golden creature is seen from a little further away." },
            new ConfigStep { Version = 4,
                Section = "Mutation - All-consuming",
                Key = "Prey radius", OldDefault = "60", NewDefault = "35",
                Note = "An All-consuming mob looks for food closer to it." },
            new ConfigStep { Version = 4,
                Section = "Mutation - All-consuming",
                Key = "Max pursuit distance", OldDefault = "120", NewDefault = "70",
                Note = "An All-consuming mob gives up a chase sooner." },
            new ConfigStep { Version = 4,
                Section = "Mutation - Golden",
                Key = "Startle seconds", OldDefault = "0.5", NewDefault = "1",
                Note = "A Golden creature holds still for a full second when it is seen." },
            new ConfigStep { Version = 5,
                Section = "08 - Items",
                Key = "Mutation Compendium - ingredients", OldDefault = "Wood:10,DeerHide:4,LeatherScraps:8", NewDefault = "Wood:5,Resin:5,LeatherScraps:2",
                Note = "The Mutation Compendium is cheaper: 5 Wood, 5 Resin and 2 Leather Scraps." },
            new ConfigStep { Version = 5,
                Section = "Mutation - Undying",
                Key = "Oozer hp pct of base", OldDefault = "0.35", NewDefault = "0.5",
                Note = "The Oozer has half the creature's normal health (was 35%), and more for a creature with extra health from mutations." },
            new ConfigStep { Version = 5,
                Section = "Mutation - Undying",
                Key = "Oozer min hp", OldDefault = "20", NewDefault = "30",
                Note = "Even a small creature's Oozer has at least 30 health (was 20)." },
            new ConfigStep { Version = 6,
                Section = "Mutation - Golden",
                Key = "Flee speed", OldDefault = "1.1", NewDefault = "1.08",
                Note = "A Golden creature runs a touch slower (8% above its normal speed)." },
            new ConfigStep { Version = 6,
                Section = "Mutation - Undying",
                Key = "Oozer grace sec", OldDefault = "1.5", NewDefault = "0.5",
                Note = "The Oozer is protected for half a second after it appears (was 1.5)." },
            new ConfigStep { Version = 7,
                Section = "Mutation - Vampiric",
                Key = "Elder chance", OldDefault = "0.5", NewDefault = "0.25",
                Note = "A quarter of Vampiric mobs are Elders (was half): a plain Vampiric, which burns in the sun, is the common one." },
        };

        // `stored` is the file's own version. `current` is what a key presently
        // holds, `null` when the key is not there at all. The result is one
        // entry per step above the file's version up to `latest`: a later step
        // re-reads what an earlier one wrote, and a key a step names but a file
        // does not have is reported rather than assumed.
        public static List<Change> Plan(
            IList<ConfigStep> steps,
            int stored,
            int latest,
            Func<string, string, string> current)
        {
            var result = new List<Change>();
            // A null step list or lookup yields an empty plan, never an exception.
            if (steps == null || current == null) return result;

            // A copy is sorted so the caller's list keeps its order.
            var sorted = new List<ConfigStep>(steps);
            // List.Sort is not stable, so two steps for the same key at the same version may run
            // in either order; only differing versions give a fixed order.
            sorted.Sort((x, y) => x.Version.CompareTo(y.Version));

            // The value this file will hold once this run has saved it, per
            // key: so the step after the one that replaced a value reads the
            // value this file will hold, and not the file's old one.
            var setHere = new Dictionary<string, string>();

            foreach (ConfigStep s in sorted)
            {
                // Only steps newer than the file and not beyond `latest` apply; a file at or above
                // `latest` gets an empty plan.
                if (s == null || s.Version <= stored || s.Version > latest) continue;
                // The separator keeps "a"+"bc" and "ab"+"c" as different keys.
                string key = s.Section + "\u0001" + s.Key;
                string now;
                bool hasSet = setHere.TryGetValue(key, out now);
                // A value written earlier in this run wins over the file's own, so the Drenching
                // tint goes #26948C to #1AEBA8 at version 2 and then to #295CFF at version 3 in
                // one pass.
                if (!hasSet) now = current(s.Section, s.Key);
                // A missing key is reported and never written, so a later step for that key is
                // also reported missing.
                if (now == null)
                {
                    result.Add(new Change { Step = s, Outcome = Outcome.Missing });
                    continue;
                }
                // Ordinal and exact: "0.50" or "0.5 " differ from "0.5" and count as a custom
                // value.
                if (string.Equals(now, s.OldDefault, StringComparison.Ordinal))
                {
                    setHere[key] = s.NewDefault;
                    result.Add(new Change { Step = s, Outcome = Outcome.Replaced, Was = now });
                }
                else
                {
                    // A value the user set is left untouched, and later steps for that key compare
                    // against it.
                    result.Add(new Change { Step = s, Outcome = Outcome.KeptCustom, Was = now });
                }
            }
            return result;
        }

        public static bool AnyReplaced(IList<Change> plan)
        {
            // A null plan counts as nothing replaced.
            if (plan != null) foreach (Change c in plan) if (c.Outcome == Outcome.Replaced) return true;
            return false;
        }

        // The version a file is saved at afterwards: what it carries, or the
        // latest if that is older, never less.
        public static int After(int stored, int latest) { return Math.Max(stored, latest); }

        public sealed class Change
        {
            public ConfigStep Step;
            public Outcome Outcome;
            /// <summary>
            /// Null for Missing.
            /// </summary>
            public string Was;   // the value the file held, raw; only for Replaced and KeptCustom
        }

        public enum Outcome { Replaced, KeptCustom, Missing }
    }
}
