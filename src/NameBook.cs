using System;
using System.Collections.Generic;

namespace MutagenicWilds
{
    /// <summary>
    /// The words a prefix is built from, registered as localisation keys with their
    /// English text, and a translated view of the configuration built from them.
    /// </summary>
    public static class NameBook
    {
        /// <summary>The shipped spellings, used as the reference a saved word is
        /// measured against.</summary>
        private static MutationConfig? _defaults;
        public static MutationConfig? Defaults
        {
            get
            {
                if (_defaults == null)
                {
                    // Parsed once on first use; a failed parse is logged and leaves null, so every
                    // read tries again.
                    try { _defaults = MutationConfig.FromText(Plugin.DefaultText()); }
                    catch (Exception ex)
                    {
                        Safe.Err("NameBook.Defaults", ex);
                    }
                }
                return _defaults;
            }
            set => _defaults = value;
        }
        /// <summary>The assembled view and the settings it was assembled from. Recomputed when the
        /// language table changes, or when a different configuration is asked for.</summary>
        static MutationConfig? _src, _view;

        public static string MutKey(string id) => "name_mut_" + id;
        public static string AdjKey(string id) => "name_adj_" + id;
        /// <summary>
        /// A plus sign in a pair key is turned into a double underscore so it can sit in a
        /// localisation key.
        /// </summary>
        public static string PairKey(string key) => "name_pair_" + key.Replace("+", "__");
        public static string ElementPairKey(string element, string other)
            => "name_epair_" + element + "_" + other;
        public static string ElementKey(string element) => "name_el_" + element;

        /// <summary>Registers the English text of every name key.</summary>
        public static void RegisterNames()
        {
            MutationConfig? d = Defaults;
            if (d == null) return;
            foreach (KeyValuePair<string, MutationDef> kv in d.mutations)
            {
                if (!string.IsNullOrEmpty(kv.Value.label)) Loc.Add(MutKey(kv.Key), kv.Value.label);
                if (!string.IsNullOrEmpty(kv.Value.adjective)) Loc.Add(AdjKey(kv.Key), kv.Value.adjective);
            }
            if (d.pairs != null)
                foreach (KeyValuePair<string, object[]> kv in d.pairs)
                {
                    string? n = NameOf(kv.Value);
                    if (n != null) Loc.Add(PairKey(kv.Key), n);
                }
            if (d.elementalPairs != null)
                foreach (KeyValuePair<string, Dictionary<string, object[]>> el in d.elementalPairs)
                    foreach (KeyValuePair<string, object[]> other in el.Value)
                    {
                        string? n = NameOf(other.Value);
                        if (n != null) Loc.Add(ElementPairKey(el.Key, other.Key), n);
                    }
            foreach (string e in ElementalEffect.All)
                Loc.Add(ElementKey(e), ElementalEffect.WordOf(e));
        }

        static string? NameOf(object[]? def)
            => def != null && def.Length > 0 ? def[0] as string : null;

        /// <summary>The config with every name that is still the shipped English replaced by
        /// the game's translation of it. Names the player reworded are kept. Falls back to
        /// the config itself when the translation fails.</summary>
        public static MutationConfig? View(MutationConfig? cfg)
        {
            if (cfg == null) return null;
            // The cached view is reused only for the same config object under the same language
            // revision.
            if (ReferenceEquals(cfg, _src) && _rev == Loc.Revision && _view != null) return _view;
            _src = cfg; _rev = Loc.Revision;
            try { _view = Translate(cfg, Defaults); }
            catch (Exception ex)
            {
                Safe.Err("NameBook.View", ex);
                // If translation fails, the untranslated config itself becomes the view, cached
                // for this revision.
                _view = cfg;
            }
            return _view;
        }

        /// <summary>Whether a view is the one last assembled, under the language table
        /// still in force.</summary>
        public static bool Current(MutationConfig? view)
            => ReferenceEquals(view, _view) && _rev == Loc.Revision;

        /// <summary>As <see cref="View"/>, against an explicit reference.</summary>
        public static MutationConfig? Translate(MutationConfig? cfg, MutationConfig? defaults)
        {
            if (cfg == null || defaults == null) return cfg;
            MutationConfig v = Newtonsoft.Json.JsonConvert.DeserializeObject<MutationConfig>(
                cfg.RawText ?? Newtonsoft.Json.JsonConvert.SerializeObject(cfg))!;
            foreach (KeyValuePair<string, MutationDef> kv in v.mutations)
            {
                if (!defaults.mutations.TryGetValue(kv.Key, out MutationDef d)) continue;
                kv.Value.label = Pick(kv.Value.label, d.label, MutKey(kv.Key));
                kv.Value.adjective = Pick(kv.Value.adjective, d.adjective, AdjKey(kv.Key));
            }
            if (v.pairs != null)
                foreach (string key in new List<string>(v.pairs.Keys))
                    if (defaults.pairs != null && defaults.pairs.TryGetValue(key, out var d))
                        v.pairs[key][0] = Pick(NameOf(v.pairs[key]), NameOf(d), PairKey(key));
            if (v.elementalPairs != null)
                foreach (KeyValuePair<string, Dictionary<string, object[]>> el in v.elementalPairs)
                    foreach (string other in new List<string>(el.Value.Keys))
                        if (defaults.elementalPairs != null && defaults.elementalPairs.TryGetValue(el.Key, out Dictionary<string, object[]>? d)
                            && d.TryGetValue(other, out object[]? dv))
                            el.Value[other][0] = Pick(NameOf(el.Value[other]), NameOf(dv), ElementPairKey(el.Key, other));
            // The flag switches the word helpers below to their localisation keys.
            v.Localised = true;
            v.Rebuild();
            return v;
        }

        /// <summary>The translation replaces a configured name only while it is still the
        /// shipped English; a reworded name is kept.</summary>
        static string? Pick(string? configured, string? dflt, string key)
            => configured != null && dflt != null && string.Equals(configured, dflt, StringComparison.Ordinal)
                ? Loc.T(key) : configured;

        public static string ElementWord(MutationConfig? cfg, string element)
            => cfg is { Localised: true } ? Loc.T(ElementKey(element)) : ElementalEffect.WordOf(element);

        public static string Exodia(MutationConfig? cfg)
            => cfg is { Localised: true } ? Loc.T("name_exodia") : "Exodia";

        /// <summary>The word used for the loyal title.</summary>
        public static string LoyalTitle(MutationConfig? cfg)
            => cfg is { Localised: true } ? Loc.T("name_loyal") : "Loyal";

        public static string Join(MutationConfig? cfg, string modifier, string name)
            => cfg is { Localised: true }
                ? Loc.T("name_join", modifier, name) : modifier + " " + name;

        public static string Title(MutationConfig? cfg, string name, string title)
        {
            // No base name at all yet.
            if (name.Length == 0) return title;
            // A name with no base returns the bare title, so the format never leaves a stray
            // space.
            return cfg is { Localised: true }
                ? Loc.T("name_title", name, title) : name + " " + title;
        }

        public static string Elder(MutationConfig? cfg, string name)
            => cfg is { Localised: true } ? Loc.T("name_elder", name) : "Elder " + name;

        /// <summary>Registers the fixed words and the formats names are joined with.</summary>
        public static void RegisterWords()
        {
            Loc.Add("name_exodia", "Exodia");
            Loc.Add("name_loyal", "Loyal");
            // $1 and $2 are placeholders filled with the arguments passed to Loc.T, in order.
            Loc.Add("name_join", "$1 $2");
            Loc.Add("name_title", "$1 $2");
            Loc.Add("name_elder", "Elder $1");
        }

        static int _rev = -1;
    }
}
