using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>
///   "They eat their own". A hungry creature hunts nearby creatures, and its hits on them become
///   lethal. Each kill is recorded as a meal (name and mutation tier) and grants part of the prey's
///   health and damage. While digesting, or once the meal cap is reached, it drops the hunt.
/// </summary>
public static class AllConsumingEffect
{
    /// <summary>
    /// Meals are stored as one comma-joined string of "tier:Name" tokens, so names must never
    /// contain a comma; CleanName turns commas into spaces for that reason.
    /// </summary>
    public const string KEaten = "pm_eaten";   // "tier:Name,tier:Name"
    private const string KLastMeal = "pm_eat_last";

    private static float F(string key, float fallback) =>
        Plugin.Cfg.EffectFloat("all_consuming", key, fallback);

    public static readonly TargetBook Targets = new();

    private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

    /// <summary>Called when the mob dies or despawns, so nothing below it can still be pointed at prey.</summary>
    public static void Forget(MobEntry e) => Targets.Forget(e.c);

    /// <summary>"Greyling (Clone)" -> "Greyling". Also strips an optional leading prefix word and
    /// the list separator.</summary>
    public static string CleanName(string name, string prefix = "")
    {
        if (name == null) return "";
        // Only the first " (" counts, so everything after it, including any later text, is
        // dropped.
        int cut = name.IndexOf(" (", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        if (!string.IsNullOrEmpty(prefix) && name.StartsWith(prefix + " ", StringComparison.Ordinal))
            name = name.Substring(prefix.Length + 1);
        return name.Replace(",", " ").Trim();   // the separator, not an empty split
    }

    public struct Meal
    {
        public string name;
        public int tier;
    }

    public struct State
    {
        public bool boosted;
        public float maxHp;
        public float damage;
        public string name;
        public int tier;
    }

    public static List<Meal> Meals(ZDO z)
    {
        var list = new List<Meal>();
        string raw = z.GetString(KEaten, "");
        // An empty string means no meals; splitting it would give one empty token instead.
        if (raw.Length == 0) return list;
        foreach (string tok in raw.Split(','))
        {
            int tier = 0;
            string name = tok;
            // A tier prefix is exactly one digit then a colon, e.g. "2:Boar" gives tier 2 and name
            // "Boar"; anything else is read as a bare name with tier 0.
            if (tok.Length > 2 && tok[0] >= '0' && tok[0] <= '9' && tok[1] == ':')
            {
                tier = tok[0] - '0';
                name = tok.Substring(2);
            }
            name = CleanName(name);
            // Tokens that clean down to nothing are dropped, so the list can be shorter than
            // MealCount, which counts separators.
            if (name.Length > 0) list.Add(new Meal { name = name, tier = tier });
        }
        return list;
    }

    public static List<string> Eaten(ZDO z) => Meals(z).Select(m => m.name).ToList();

    public static int MealsEaten(ZDO z) => z != null ? MealCount(z) : 0;

    /// <summary>
    /// Counts commas instead of parsing, e.g. "1:Boar,0:Neck" gives 2; it can differ from
    /// Meals(z).Count when a token is empty.
    /// </summary>
    private static int MealCount(ZDO z)
    {
        string raw = z.GetString(KEaten, "");
        if (raw.Length == 0) return 0;
        int n = 1;
        for (int i = 0; i < raw.Length; i++) if (raw[i] == ',') n++;
        return n;
    }

    /// <summary>
    /// The cap is truncated to an int, so a configured 2.9 allows 2 meals.
    /// </summary>
    private static bool CanEat(ZDO z) => MealCount(z) < (int)F("maxConsumed", 3f);

    /// <summary>
    /// The last meal time is stored in milliseconds and converted back to seconds here to match
    /// Now().
    /// </summary>
    private static bool Digesting(ZDO z) => AbsorbRules.Digesting(
        Now(), z.GetLong(KLastMeal, 0L) / 1000.0, F("digestSeconds", 45f));

    /// <summary>Hungry = below the meal cap and not digesting.</summary>
    private static bool Hungry(ZDO z) => CanEat(z) && !Digesting(z);

    /// <summary>Drop the prey and, if there was one, clear the hunt on the owning AI.</summary>
    private static void PutDown(MobEntry e, bool hadPrey)
    {
        Forget(e);
        if (!hadPrey) return;
        var m = e.ai as MonsterAI;
        // Only the owner of the network object clears the hunt, so the hunt state is only changed
        // where the AI actually runs.
        if (m != null && e.nv != null && e.nv.IsValid() && e.nv.IsOwner()) AiAccess.ClearHunt(m);
    }

    private static bool Eligible(MobEntry e, Character o)
    {
        if (o == null || o == e.c || o.IsDead()) return false;
        if (o.IsPlayer()) return false;                       // AllConsuming hunts creatures, not us.
        if (o.IsBoss() || MannequinEffect.Ignored(o)) return false;
        if (o.GetComponent<Trader>() != null) return false;
        if (F("excludeTamed", 1f) > 0.5f && o.IsTamed()) return false;
        if (Vital.SurvivesLethal(o)) return false;   // would not yield
        var mine = e.c.GetFaction();
        // Same-faction prey is refused unless both are ForestMonsters and eatOwnFaction is on.
        if (o.GetFaction() == mine && !(mine == Character.Faction.ForestMonsters && F("eatOwnFaction", 1f) > 0.5f))
            return false;                             // own faction only where configured.
        if (MobRegistry.ByChar.TryGetValue(o, out var other) && other.IsCompanion) return false;
        return true;
    }

    /// <summary>What to point at next. A held prey wins while it lives and stays in range, then the
    /// AI's own pick. Otherwise we search, but only every couple of seconds: this runs in Awake
    /// every tick, for every mob.</summary>
    public static Character PickPrey(MobEntry e, Character vanilla)
    {
        if (e.nv == null || !e.nv.IsValid())
        {
            Forget(e);
            return vanilla;
        }
        var held = Targets.Get(e.c);
        // This check runs before the held-prey check, so a sated or digesting creature lets go
        // even of live prey in range.
        if (!Hungry(e.nv.GetZDO()))   // sated or still digesting
        {
            PutDown(e, held != null);
            return vanilla;
        }
        if (held != null && !Vital.Dead(held) && !TooFar(e, held)) return held;
        PutDown(e, held != null);             // prey gone or led too far - let go, retarget
        // The AI's own target takes priority over a new search, but held prey is already forgotten
        // at this point.
        if (vanilla != null) return vanilla;
        // Returning null during the throttle means no target at all until the next search.
        if (Time.time < e.nextPreySearch) return null;   // throttled search
        e.nextPreySearch = Time.time + F("searchIntervalSec", 2f);

        // best starts at the radius squared, so only characters strictly inside the radius can be
        // picked, and the nearest eligible one wins.
        float radius = F("preyRadius", 60f), best = radius * radius;
        Character pick = null;
        var all = Character.GetAllCharacters();
        var p = e.c.transform.position;
        for (int i = 0; i < all.Count; i++)
        {
            var o = all[i];
            if (o == null) continue;
            var d = o.transform.position - p;
            float d2 = d.x * d.x + d.y * d.y + d.z * d.z;
            // The cheap distance test comes first so Eligible only runs on closer candidates.
            if (d2 >= best || !Eligible(e, o)) continue;
            best = d2;
            pick = o;
        }
        if (pick == null) return null;
        Targets.Set(e.c, pick);
        return pick;
    }

    private static bool TooFar(MobEntry e, Character prey)
    {
        float cap = F("maxPursuitDistance", 120f);
        // A cap of zero or less turns the pursuit limit off.
        if (cap <= 0f || prey == null) return false;
        var d = prey.transform.position - e.c.transform.position;
        return d.x * d.x + d.y * d.y + d.z * d.z > cap * cap;
    }

    /// <summary>Keeps the AI locked on the held prey every tick; lets go once the prey dies, the
    /// creature is no longer hungry, or the prey is too far away.</summary>
    public static void Tick(MobEntry e)
    {
        var c = Targets.Get(e.c);
        if (c == null) return;
        // With no valid network view, hunger cannot be read, so the prey is kept unless it dies or
        // strays too far.
        if (Vital.Dead(c) || (e.nv != null && e.nv.IsValid() && !Hungry(e.nv.GetZDO())))
        {
            PutDown(e, true);
            return;
        }
        if (TooFar(e, c))
        {
            PutDown(e, true);
            return;
        }
        var m = e.ai as MonsterAI;
        if (m == null) return;
        // Target, alert, sensed timer and last known position are all refreshed every tick so the
        // AI does not lose interest in the prey.
        AiAccess.SetTarget(m, c);
        AiAccess.SetAlerted(m, true);
        AiAccess.ResetSensedTimer(m);
        AiAccess.SetLastKnown(m, c.transform.position);
    }

    /// <summary>Highest total damage among the creature's weapons.</summary>
    public static float BestWeaponDamage(Character c)
    {
        // Non-humanoids have no weapon list and yield 0 damage.
        var h = c as Humanoid;
        float best = 0f;
        if (h != null)
            foreach (ItemDrop w in Weapons.Of(h))
                best = Mathf.Max(best, w.m_itemData.m_shared.m_damages.GetTotalDamage());
        return best;
    }

    /// <summary>Before a hungry eater's hit lands: remember what the prey is worth and make the hit lethal.</summary>
    public static State PreHit(Character victim, HitData hit, MobEntry eater)
    {
        var s = default(State);
        if (victim == null || Vital.Dead(victim)) return s;
        if (eater.nv == null || !eater.nv.IsValid() || !Hungry(eater.nv.GetZDO())) return s;
        var dmg = hit.m_damage;
        // Only hits that carry damage other than poison and the plain m_damage part count; for
        // example, a pure poison tick is not made lethal.
        if (dmg.GetTotalDamage() - dmg.m_poison - dmg.m_damage <= 0.01f) return s;
        if (victim.IsPlayer() || victim.IsBoss() || victim.GetComponent<Trader>() != null) return s;
        if (F("excludeTamed", 1f) > 0.5f && victim.IsTamed()) return s;
        if (MobRegistry.TryGet(victim, out var prey) && prey.IsCompanion) return s;
        if (Vital.SurvivesLethal(victim)) return s;

        s.boosted = true;
        s.maxHp = victim.GetMaxHealth();
        s.damage = BestWeaponDamage(victim);
        var view = victim.GetComponent<ZNetView>();
        ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
        s.tier = z != null ? MutationStore.Counted(z) : 0;
        string name = victim.GetHoverName();
        // An explicit age word wins; otherwise a young creature that has an adult name gets the
        // age word for 1; otherwise no word is used.
        string age = z != null
            ? (AgeGroups.Word(z).Length > 0 ? AgeGroups.Word(z)
                : HoverNamePatch.AdultNameOfYoung(victim, z) != null ? AgeRules.Word(AgeRules.Calf) : "")
            : "";
        if (age.Length > 0 && name.StartsWith(age + " ", StringComparison.Ordinal))
            name = name.Substring(age.Length + 1);
        s.name = CleanName(name, z != null ? MutationStore.DisplayPrefix(z, MutationNamer.MaxWords) : "");
        // Adds three times the victim's max health plus 1000, e.g. 1800 extra for a 200 HP victim,
        // so the hit kills through ordinary armour.
        hit.m_damage.m_damage += s.maxHp * 3f + 1000f;
        return s;
    }

    /// <summary>After the hit: if the prey died, record the meal and grant the eater its share.</summary>
    public static void PostHit(Character victim, MobEntry e, State s)
    {
        if (!s.boosted || victim == null || !Vital.Dead(victim)) return;
        if (e.nv == null || !e.nv.IsValid()) return;
        // Ownership is claimed before writing, because the ZDO writes below belong to the owner.
        if (!e.nv.IsOwner()) e.nv.ClaimOwnership();
        ZDO z = e.nv.GetZDO();
        var meals = Meals(z);
        // The cap is checked again here because PreHit's hunger check happens before the kill, and
        // several hits may land first.
        if (meals.Count >= (int)F("maxConsumed", 3f)) return;
        meals.Add(new Meal { name = CleanName(s.name), tier = s.tier });
        // Tiers are clamped to 9 because Meals reads back exactly one digit.
        z.Set(KEaten, string.Join(",", meals.Select(m => Math.Min(m.tier, 9) + ":" + m.name).ToArray()));
        z.Set(KLastMeal, (long)(Now() * 1000));
        // The HP gain depends on the eater's current base health and is limited by mealCap through
        // AbsorbRules.
        float hp = AbsorbRules.Gain(s.maxHp, F("gainHpRatio", 0.5f), e.c.m_health, F("mealCap", 1f));
        float dmg = AbsorbRules.Gain(s.damage, F("gainDamageRatio", 0.5f), e.BaseDamage(), F("mealCap", 1f));
        StatMods.AddFlat(z, hp, dmg);
        // Max health is raised before healing, so the heal below can use the new ceiling.
        StatMods.ApplyHealthOwner(e.c, z, StatMods.Current(z));
        e.c.SetHealth(Mathf.Min(e.c.GetMaxHealth(), e.c.GetHealth() + hp));
        PutDown(e, true);
    }
}
