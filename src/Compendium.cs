using System;
using System.Collections.Generic;
using System.Linq;

namespace MutagenicWilds
{
  public sealed class ExodiaRecord
  {
    public string key;
    public string[] ids;
    public string mob;
    public string world;
    public long found;
    public long slain;

    /// <summary>
    /// Separators are blanked so a value can never split a field, an id list or a book token on
    /// reload.
    /// </summary>
    static string Clean(string s) => (s ?? "").Replace(";", " ").Replace("|", " ").Replace(",", " ").Trim();

    public string Serialize()
    {
      return "x:" + Clean(key) + "|" + string.Join(",", ids.Select(Clean)) + "|" + Clean(mob) + "|" + Clean(world)
        + "|" + found.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + "|" + slain.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // Unknown or torn tokens are dropped rather than invented.
    public static ExodiaRecord Parse(string token)
    {
      if (token == null || !token.StartsWith("x:", StringComparison.Ordinal)) return null;
      string[] f = token.Substring(2).Split('|');
      // Six fields exactly and a nonempty key; any other shape is treated as torn.
      if (f.Length != 6 || f[0].Length == 0) return null;
      long found, slain;
      if (!long.TryParse(f[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out found)) return null;
      if (!long.TryParse(f[5], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out slain)) return null;
      return new ExodiaRecord
      {
        key = f[0],
        ids = f[1].Length == 0 ? new string[0] : f[1].Split(','),
        mob = f[2], world = f[3], found = found, slain = slain
      };
    }
  }

  // A character's record of every mutation, combination, and unique it has ever held.
  public sealed class CompendiumBook
  {
    public const string DataKey = "pm_compendium";

    // Tokens: "m:<id>" mutation, "c:<sorted ids joined by +>" combination, "u:<id>" unique.
    readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
    readonly HashSet<string> _hidden = new HashSet<string>(StringComparer.Ordinal);

    // Keyed so a signature appears once however many times it is built. Record only ever adds,
    // and a slain stamp is never overwritten.
    readonly Dictionary<string, ExodiaRecord> _exodia = new Dictionary<string, ExodiaRecord>(StringComparer.Ordinal);

    public const string Ancient = "immortal";
    public const string Loyal = "loyal";
    public const string Mimic = "mimic";
    public const string Golden = "golden";

    // Modifiers that carry a badge glyph of their own.
    static readonly string[] GlyphIds = new string[]
    {
      "glass_cannon", "rabid", "relentless", "undying", "vampiric",
      "all_consuming", "radiating", "drenching", "volatile", "moronic", "diplomat", "friendly",
      "mannequin", "mother", "impregnator", "alpha", "shedding",
      Golden, Loyal, Mimic,
    };

    // The glyph a creature wears, or null where none exists.
    public static string GlyphKey(string id)
    {
      if (id == null) return null;
      // The immortal modifier wears the "ancient" glyph under a different key.
      if (id == Ancient) return "ancient";
      return Array.IndexOf(GlyphIds, id) < 0 ? null : id;
    }

    public int Count => _seen.Count;
    public int Revision => _rev;
    int _rev;
    string _prunedFor;
    public int ExodiaCount => _exodia.Count;

    public static bool IsExodia(IList<string> ids) => ids != null && MutationConfig.IsExodia(ids);

    // Every assembly this character has made, oldest first.
    public List<ExodiaRecord> Exodias()
    {
      return _exodia.Values.OrderBy(e => e.found).ThenBy(e => e.key, StringComparer.Ordinal).ToList();
    }

    // Writes the record the first time a signature is seen and refuses ever after.
    public bool RecordExodia(string key, IList<string> ids, string mob, string world, long found)
    {
      // Returns false for an empty key or a signature already held, leaving the first record
      // untouched.
      if (string.IsNullOrEmpty(key) || _exodia.ContainsKey(key)) return false;
      _exodia[key] = new ExodiaRecord
      {
        key = key,
        ids = ids.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
        mob = mob ?? "", world = world ?? "", found = found, slain = 0
      };
      _rev++;
      return true;
    }

    // Stamped when the creature that assembled it goes down. Only the first death is recorded.
    public bool MarkSlain(string key, long when)
    {
      ExodiaRecord r;
      if (key == null || !_exodia.TryGetValue(key, out r) || r.slain != 0) return false;
      // Zero means not yet slain, so a stamp of zero or less is raised to 1 to keep the record
      // marked.
      r.slain = Math.Max(1, when);
      _rev++;
      return true;
    }

    /// <summary>
    /// Duplicates are removed and ids sorted ordinally, so order and repeats do not change the key.
    /// </summary>
    public static string Key(IEnumerable<string> ids) => string.Join("+", ids.Distinct().OrderBy(x => x, StringComparer.Ordinal));

    public static CompendiumBook Parse(string text)
    {
      var book = new CompendiumBook();
      if (string.IsNullOrEmpty(text)) return book;
      foreach (var t in text.Split(';'))
      {
        // A token of just "m:" with no id is dropped. Duplicates collapse in the set.
        if (t.Length > 2 && (t.StartsWith("m:", StringComparison.Ordinal) || t.StartsWith("c:", StringComparison.Ordinal) || t.StartsWith("u:", StringComparison.Ordinal)))
        {
          book._seen.Add(t);
          continue;
        }
        if (t.StartsWith("x:", StringComparison.Ordinal))
        {
          var e = ExodiaRecord.Parse(t);
          // A later record with the same key replaces an earlier one.
          if (e != null) book._exodia[e.key] = e;
        }
      }
      return book;
    }

    public string Serialize()
    {
      // Hidden tokens are written out too, so a later config can restore them. Sorting keeps the
      // text stable for a given set of finds.
      return string.Join(";", _seen.Concat(_hidden).Concat(_exodia.Values.Select(e => e.Serialize())).OrderBy(x => x, StringComparer.Ordinal));
    }

    public bool HasMutation(string id) => _seen.Contains("m:" + id);
    public bool HasUnique(string id) => _seen.Contains("u:" + id);
    public bool HasCombo(IEnumerable<string> ids) => _seen.Contains("c:" + Key(ids));
    // A single id is looked up as a mutation, an id joined by '+' as a combination.
    public bool HasKey(string key) => key.IndexOf('+') < 0 ? _seen.Contains("m:" + key) : _seen.Contains("c:" + key);

    // The regular modifiers in a set: everything but the four uniques and, on a loyal creature,
    // the loyal's own epithets.
    public static List<string> Regular(IList<string> ids)
    {
      bool loyal = MutationNamer.IsLoyal(ids);
      // On a loyal creature "friendly" and "rabid" are dropped as the loyal's own epithets.
      return ids.Distinct().Where(i => i != Ancient && i != Mimic && i != Golden && i != Loyal && (!loyal || (i != "friendly" && i != "rabid"))).ToList();
    }

    public List<CompendiumFind> Record(IList<string> ids)
    {
      var fresh = new List<CompendiumFind>();
      if (ids == null || ids.Count == 0) return fresh;
      // The revision moves on every nonempty call, even when nothing new is found.
      _rev++;

      if (ids.Contains(Ancient) && _seen.Add("u:immortal")) fresh.Add(new CompendiumFind { unique = Ancient });
      // Loyalty is judged by MutationNamer rather than by the presence of the "loyal" id.
      if (MutationNamer.IsLoyal(ids) && _seen.Add("u:loyal")) fresh.Add(new CompendiumFind { unique = Loyal });
      if (ids.Contains(Mimic) && _seen.Add("u:mimic")) fresh.Add(new CompendiumFind { unique = Mimic });
      if (ids.Contains(Golden) && _seen.Add("u:golden")) fresh.Add(new CompendiumFind { unique = Golden });

      var reg = Regular(ids);
      foreach (var id in reg)
        if (_seen.Add("m:" + id)) fresh.Add(new CompendiumFind { ids = new[] { id } });

      // Sizes take no part in a combination.
      var combo = reg.Where(i => !MutationConfig.IsSize(i)).ToList();
      // A single regular modifier is only a mutation, never a combination.
      if (combo.Count >= 2)
      {
        // Ids are sorted ordinally so the same set always yields the same token.
        var key = combo.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        if (_seen.Add("c:" + string.Join("+", key))) fresh.Add(new CompendiumFind { ids = key });
      }
      return fresh;
    }

    // How many combinations of exactly n regular modifiers this character has met.
    public int CombosOfSize(int n)
    {
      int c = 0;
      foreach (var t in _seen)
        if (t.StartsWith("c:", StringComparison.Ordinal) && Size(t) == n) c++;
      return c;
    }

    // How many of a scope's regular modifiers this character has met.
    public int MutationsFound(IEnumerable<string> all) => all.Count(HasMutation);

    public List<string[]> CombosFound(int n)
    {
      var l = new List<string[]>();
      foreach (var t in _seen)
        if (t.StartsWith("c:", StringComparison.Ordinal) && Size(t) == n)
          l.Add(t.Substring(2).Split('+'));
      return l;
    }

    static int Size(string token)
    {
      int n = 1;
      // Counting starts after the "c:" prefix; n separators mean n+1 ids, e.g. "c:a+b+c" gives 3.
      for (int i = 2; i < token.Length; i++) if (token[i] == '+') n++;
      return n;
    }

    // Marks every regular mutation, every combination the current config allows and the four
    // uniques as seen. The Exodia records stay as they are.
    public void RevealAll(MutationConfig cfg)
    {
      foreach (var id in CompendiumRules.RegularIds(cfg)) _seen.Add("m:" + id);
      var ids = CompendiumRules.ComboIds(cfg);
      for (int a = 0; a < ids.Length; a++)
        for (int b = a + 1; b < ids.Length; b++)
          if (cfg.ExactPairPossible(ids[a], ids[b])) _seen.Add("c:" + MutationConfig.PairKey(ids[a], ids[b]));
      // Combinations of 3 to 5.
      for (int n = 3; n <= 5; n++)
        CompendiumRules.ForEachSet(cfg, n, set => _seen.Add("c:" + string.Join("+", set)));
      // Exodia records are left alone; only the seen set and revision change.
      _seen.Add("u:immortal"); _seen.Add("u:loyal"); _seen.Add("u:mimic"); _seen.Add("u:golden");
      _rev++;
    }

    // Hides discoveries the server's configuration cannot make, once per config. Hidden tokens
    // are restored first, so a config change can bring them back.
    public int Prune(MutationConfig cfg)
    {
      // The hash check makes repeat calls for the same config free; a changed hash re-runs the
      // pass and returns how many tokens it hid plus any immortal unique it added.
      if (_prunedFor == cfg.Hash) return 0;
      _prunedFor = cfg.Hash;
      _rev++;
      // Restoring hidden tokens before the pass lets finds hidden under an earlier config come
      // back if this one can produce them.
      _seen.UnionWith(_hidden);
      _hidden.Clear();
      // A combination is kept when its parts are what this configuration rolls and they are
      // compatible; a combination holding a size falls back to its compatible core.
      var regular = new HashSet<string>(CompendiumRules.RegularIds(cfg));
      int hidden = 0;
      // A stored "m:immortal" token is promoted to the unique token and counted in the return
      // value; it is then hidden below, since immortal is not among the regular ids.
      if (_seen.Contains("m:immortal") && _seen.Add("u:immortal")) hidden++;
      foreach (var t in _seen.ToList())
      {
        if (t.StartsWith("u:", StringComparison.Ordinal))
        {
          if (t != "u:immortal" && t != "u:loyal" && t != "u:mimic" && t != "u:golden")
          {
            _seen.Remove(t); _hidden.Add(t);
            hidden++;
          }
          continue;
        }
        var ids = t.Substring(2).Split('+');
        bool hasSize = ids.Any(MutationConfig.IsSize);
        // Single mutations need only be rolled by this config; combinations must also be
        // compatible and hold no size, since Record never builds size combinations.
        if (ids.All(regular.Contains) && (ids.Length == 1 || (CompendiumRules.Compatible(cfg, ids) && !hasSize))) continue;
        _seen.Remove(t);
        _hidden.Add(t);
        hidden++;
        // The size-bearing token stays hidden, but its core of two or more compatible regular ids
        // is added back as a plain combination, e.g. "a+b+size" yields "c:a+b".
        if (hasSize)
        {
          var core = ids.Where(i => !MutationConfig.IsSize(i)).ToArray();
          if (core.Length >= 2 && core.All(regular.Contains) && CompendiumRules.Compatible(cfg, core))
            _seen.Add("c:" + Key(core));
        }
      }
      return hidden;
    }

    public void Clear()
    {
      _seen.Clear();
      _hidden.Clear();
      _exodia.Clear();
      _rev++;
    }

    public bool AnyUnique => HasUnique(Ancient) || HasUnique(Loyal) || HasUnique(Mimic) || HasUnique(Golden);
  }
}
