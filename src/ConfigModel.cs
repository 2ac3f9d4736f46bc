/*
 * Plain data classes that hold the mutation settings read from a JSON file, with JsonIgnore
 * marking fields that stay out of that file. The field initializers are the values a fresh object
 * starts with. MobOverrides is the only class with logic: Build turns its string lists into sets
 * and maps for lookup, and BaseElementOf reads one of those maps. Build has to run after the lists
 * are filled, because the lookup fields stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MutagenicWilds;

public class PairDef {
    public string key;
    public string name;
    public bool isTitle;
    public int priority;
}

public class MutationDef {
    public string label;
    public string adjective;
    public int weight;
    public bool firstOnly;
    public string requiresBase;
    public string passiveNeeds;
    public bool passiveNeedsUnlessArmed;
    public string passiveBlockedBy;
    public bool passiveVariant;
    public bool wildLootOnly;
    public bool enabled = true;
    public float lootMultiplier = 1f;
    public Dictionary<string, object> effects = new();
    /// <summary>
    /// Newtonsoft.Json does not serialize non-public fields by default, so this dictionary is not
    /// read from the file or written to it; it only starts out empty.
    /// </summary>
    internal readonly Dictionary<string, KeyValuePair<object, float>> parsed = new();
}

public class EligibilityCfg {
    public bool excludeSummonedAndEventMobs;
    public bool excludePassive;
    public bool excludeBosses = true;
    public bool excludeTamed = true;
    public bool excludeMinibosses = true;
    public bool excludeEpicLootBounties = true;
}

public class MobOverrides {
    public List<string> passive = new();
    public List<string> hostile = new();
    public List<string> ranged = new();
    public List<string> neverMutate = new();
    public List<string> splitsInto = new();
    public List<string> miniboss = new();
    public List<string> elemental = new();

    /// <summary>
    /// These fields stay null until Build runs. JsonIgnore keeps them out of the file, so only the
    /// plain lists above are saved and loaded.
    /// </summary>
    [JsonIgnore] public HashSet<string> PassiveSet;
    [JsonIgnore] public HashSet<string> HostileSet;
    [JsonIgnore] public HashSet<string> RangedSet;
    [JsonIgnore] public HashSet<string> NeverSet;
    [JsonIgnore] public HashSet<string> MinibossSet;
    [JsonIgnore] public Dictionary<string, string[]> SplitMap;
    [JsonIgnore] public Dictionary<string, string> ElementalMap;

    /// <summary>Element a creature has without a listed one.</summary>
    private static readonly Dictionary<string, string> DefaultElement = new() {
        { "Surtling", "fire" },
        { "Hatchling", "frost" },
        { "Ghost", "spirit" },
        { "Fenring_Cultist", "fire" },
    };

    /// <summary>
    /// Returns "" both before Build has run and for a prefab that has no listed element, so callers
    /// cannot tell those two cases apart.
    /// </summary>
    public string BaseElementOf(string prefab) {
        if (ElementalMap == null || !ElementalMap.TryGetValue(prefab, out string element)) { return ""; }
        return element;
    }

    /// <summary>Builds the lookup sets and maps from the lists read from the file.</summary>
    public void Build() {
        // A list set to null in the file becomes an empty set here. Duplicate names collapse into
        // one entry, and matching is case-sensitive because the set uses the default string
        // comparer.
        PassiveSet = new HashSet<string>(passive ?? new List<string>());
        HostileSet = new HashSet<string>(hostile ?? new List<string>());
        RangedSet = new HashSet<string>(ranged ?? new List<string>());
        NeverSet = new HashSet<string>(neverMutate ?? new List<string>());
        MinibossSet = new HashSet<string>(miniboss ?? new List<string>());
        SplitMap = new Dictionary<string, string[]>();
        // "Parent:Child" lines; a parent may be listed more than once.
        foreach (string line in splitsInto ?? new List<string>()) {
            string[] parts = line.Split(':');
            // A line that does not split into exactly two non-blank parts is skipped. For example,
            // "A:B:C", "A:" and "Troll" are all ignored.
            if (parts.Length != 2 || parts[0].Trim().Length == 0 || parts[1].Trim().Length == 0) { continue; }
            string from = parts[0].Trim();
            string to = parts[1].Trim();
            // The children build up in the order they are listed. For example, "Troll:Greydwarf"
            // followed by "Troll : Skeleton" gives SplitMap["Troll"] = ["Greydwarf", "Skeleton"].
            SplitMap[from] = SplitMap.ContainsKey(from) ? SplitMap[from].Concat(new[] { to }).ToArray() : new[] { to };
        }
        ElementalMap = new Dictionary<string, string>();
        // "Prefab:element" lines, or a bare prefab that has a default element.
        foreach (string line in elemental ?? new List<string>()) {
            string[] parts = line.Split(':');
            string name = parts[0].Trim();
            // The element is lower-cased, so "Troll:Frost" becomes "frost". The default table is
            // used only when the line has no colon: "Surtling" gives "fire", but "Surtling:" gives
            // an empty element. A bare name that is not in the table also gets an empty element.
            string element = parts.Length > 1 ? parts[1].Trim().ToLowerInvariant() : DefaultElement.TryGetValue(name, out string known) ? known : "";
            // An entry is stored only when it has a name and its element appears in
            // ElementalEffect.All. If the same prefab is listed twice, the later line wins.
            if (name.Length > 0 && Array.IndexOf(ElementalEffect.All, element) >= 0) { ElementalMap[name] = element; }
        }
    }
}

public class ExtraCfg {
    public float chance = 0.1f;
    public Dictionary<string, float> biomeChance = new();
    public int maxTotal = 5;
}

public class CapCfg {
    public bool byBiome = true;
    public bool followProgress = true;
    public List<string> bossKeys = new();
    public Dictionary<string, int> maxByBiome = new();
    public int maxElsewhere = 5;
}

public class SpawnChanceCfg {
    public float immortalChance = 0.001f;
    public float goldenChance = 0.002f;
    public float sizeChance = 0.5f;
    public string immortalAfterKey = "defeated_bonemass";
    public float chanceMultiplier = 1f;
    public float eventChanceMultiplier = 1f;
    public float eventExtraMultiplier = 1f;
    public float defaultChance = 0.3f;
    public Dictionary<string, float> biomeChance = new();
    public ExtraCfg extraMutation = new();
    public CapCfg mutationCap = new();
    public List<string> mobKillerMutations = new() { "all_consuming", "moronic" };
    public Dictionary<string, bool> mobKillersAllowed = new();
    public bool mobKillersAllowedElsewhere = true;
}

public class LootCfg {
    public bool scaleFixedDrops;
    public float passiveVariantMultiplier = 0.5f;
    public float youngMultiplier = 0.5f;
    public bool scaleEpicLoot = true;
}

public class FirstFindsCfg {
    public bool announceMutations;
    public bool enabled = true;
    public bool announce = true;
}

public class AllblackCfg {
    public bool harmlessElderDrops;
    public float dropChance = 1f;
    public float weaknessMultiplier = 2f;
    public int dropAmount = 1;
    public bool kinSlayerOwnerOnly = true;
}

public class AgeGroupCfg {
    public bool enabled = true;
    public int groupSize = 3;
    public float radius = 10f;
    public float calfChance = 0.1f;
    public float ancientChance = 0.1f;
    public float undeadAncientMultiplier = 2f;
    public float demonAncientMultiplier = 2f;
    public float ancientMultiplier = 0.8f;
}

public class LoyalBreedingCfg {
    public bool enabled = true;
    public float loveSeconds = 120f;
    public float partnerRange = 10f;
    public float gestationSeconds = 180f;
    public float cooldownSeconds = 1800f;
    public string fallbackFood = "Carrot";
    public int maxNearby = 8;
    public float populationRadius = 40f;
}

public class OffspringCfg {
    public bool passOnAncientVampire;
    public bool passOnElder;
    public Dictionary<string, float> statMultiplierOfParentFinalStats = new();
    public bool bonusMutationRoll = true;
    public bool useVanillaCalves = true;
    public float growUpSec = 600f;
    public List<string> excludeFromBonusRoll = new() { "impregnator" };
}
