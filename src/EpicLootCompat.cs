/*
 * Links to Epic Loot only when its plugin is loaded. The Helper property finds the plugin through
 * the BepInEx chainloader, loads its drops helper type by name and caches the reflected methods.
 * Every later call goes through those cached handles inside try/catch, so a missing or changed
 * member only turns its own feature off. Three Harmony patches use it: one narrows Epic Loot's own
 * can-drop answer with Allows, one rolls a per-corpse count stored under KExtra when a ragdoll
 * spawns loot, and one rolls ExtraRolls at death while Epic Loot drops instantly. The lookup must
 * run before any cached handle is read, and each patch's TargetMethod triggers it by checking
 * Active.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>
/// Optional bridge to Epic Loot, found by reflection: decides per creature whether it may
/// drop magic loot, and rolls extra drops for mutated creatures.
/// </summary>
internal static class EpicLootCompat
{
    private const string HelperType = "EpicLoot.EpicLootDropsHelper";
    /// <summary>
    /// ZDO key for the stored allow decision: absent reads as -1 (undecided), 1 means allowed, 0
    /// refused.
    /// </summary>
    private const string KDecided = "pm_elok";
    /// <summary>
    /// ZDO key holding how many extra Epic Loot rolls a corpse still owes; the corpse patch reads
    /// it and resets it to 0.
    /// </summary>
    public const string KExtra = "pm_elx";

    private static Type? _helper;
    /// <summary>
    /// Set before the lookup starts, so the search runs only once even when Epic Loot is absent or
    /// the lookup throws.
    /// </summary>
    private static bool _looked;
    private static MethodInfo? _canDrop;
    private static MethodInfo? _rollByName;
    private static MethodInfo? _rollForDrop;
    private static MethodInfo? _instantGet;
    private static bool _warned;

    /// <summary>
    /// Resolves the helper type on first read and caches the result, null included; the method
    /// fields are filled as a side effect, so they stay null until this getter has run.
    /// </summary>
    public static Type? Helper
    {
        get
        {
            if (_looked)
            {
                return _helper;
            }

            _looked = true;
            try
            {
                var plugins = Chainloader.PluginInfos;
                // A missing plugin entry or a plugin with no live instance leaves every feature
                // off.
                if (plugins == null || !plugins.ContainsKey(Compat.EpicLootGuid) || plugins[Compat.EpicLootGuid].Instance == null)
                {
                    return null;
                }

                // The type is found by full name inside the plugin's own assembly; if it isn't
                // there, none of the methods get cached.
                _helper = plugins[Compat.EpicLootGuid].Instance.GetType().Assembly.GetType(HelperType);
                if (_helper == null)
                {
                    return null;
                }

                // Each member is resolved on its own and may come back null, so a changed
                // signature disables only the calls that need it; the two OnCharacterDeath
                // overloads are told apart by their parameter types.
                _canDrop = AccessTools.Method(_helper, "CanCharacterDropLoot", new[] { typeof(Character) });
                _rollByName = AccessTools.Method(_helper, "OnCharacterDeath", new[] { typeof(string), typeof(int), typeof(Vector3) });
                _rollForDrop = AccessTools.Method(_helper, "OnCharacterDeath", new[] { typeof(CharacterDrop) });
                var instant = AccessTools.Property(_helper, "InstantDropsEnabled");
                _instantGet = instant != null ? instant.GetGetMethod() : null;

                // The "limited" note depends only on CanCharacterDropLoot and the name-based
                // OnCharacterDeath; the CharacterDrop overload and the instant-drop getter are not
                // checked here.
                Plugin.Log.LogInfo("Epic Loot compatibility: found " + HelperType +
                                   (_canDrop != null && _rollByName != null ? "" : " (some of its methods have changed: loot sharing is limited)"));
            }
            catch (Exception e)
            {
                Warn("lookup", e);
                // A failure part-way through clears the helper, so Active stays false even if some
                // methods were already cached.
                _helper = null;
            }

            return _helper;
        }
    }

    public static bool Active => Helper != null;

    /// <summary>
    /// Reading Active first forces the lookup, so this works as a patch target before anything else
    /// has touched Helper; a null result leaves that patch off.
    /// </summary>
    public static MethodBase? CanDropMethod()
    {
        if (!Active)
        {
            return null;
        }

        return _canDrop;
    }

    /// <summary>
    /// Reads Epic Loot's static InstantDropsEnabled property without forcing the lookup; false when
    /// the getter wasn't found, the lookup hasn't run yet, or the call throws.
    /// </summary>
    public static bool InstantDropsNow()
    {
        try
        {
            return _instantGet != null && (bool)_instantGet.Invoke(null, null);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // only the first failure is reported
    private static void Warn(string what, Exception e)
    {
        if (_warned)
        {
            return;
        }

        _warned = true;
        Plugin.Log.LogWarning("Epic Loot compatibility (" + what + "): " + e.Message + ". The mod carries on without it.");
    }

    /// <summary>
    /// True when the ZDO holds a non-empty BountyID or BountyTarget string; false for a missing or
    /// invalid ZNetView or on any exception.
    /// </summary>
    public static bool IsBountyCreature(Character c)
    {
        try
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                return false;
            }

            var zdo = nv.GetZDO();
            return zdo.GetString("BountyID", "").Length > 0 || zdo.GetString("BountyTarget", "").Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether this creature may drop magic loot. Decided once and kept in the ZDO by the owner.
    /// </summary>
    public static bool Allows(Character c)
    {
        try
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                return true;
            }

            var zdo = nv.GetZDO();
            // Example: a stored 0 returns false at once with no new roll, so the answer stays
            // fixed after the owner has written it.
            int decided = zdo.GetInt(KDecided, -1);
            if (decided >= 0)
            {
                return decided == 1;
            }

            bool allowed;
            // Oozers never get magic loot; with scaling off, every other creature is allowed;
            // otherwise one uniform random value is tested against the creature's loot multiplier.
            if (UndyingEffect.IsOozer(zdo))
            {
                allowed = false;
            }
            else if (!Plugin.Cfg.loot.scaleEpicLoot)
            {
                allowed = true;
            }
            else
            {
                allowed = EpicLootRules.Rolls(LootPatch.MultiplierFor(zdo), UnityEngine.Random.value);
            }

            // Only the owner stores the decision; a non-owner with no stored value rolls afresh on
            // each call, so its answers can differ until the owner's value is present.
            if (nv.IsOwner())
            {
                zdo.Set(KDecided, allowed ? 1 : 0);
            }

            return allowed;
        }
        catch (Exception e)
        {
            Warn("drop check", e);
            // On failure the creature is allowed, leaving Epic Loot's own answer in place.
            return true;
        }
    }

    /// <summary>
    /// Derives a count from the loot multiplier and a fresh random value; 0 when scaling is off,
    /// for a null or invalid creature, for an oozer, or on error. Nothing is stored, so repeated
    /// calls may differ.
    /// </summary>
    public static int ExtraRolls(Character c)
    {
        try
        {
            if (!Plugin.Cfg.loot.scaleEpicLoot || c == null)
            {
                return 0;
            }

            var nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                return 0;
            }

            var zdo = nv.GetZDO();
            if (UndyingEffect.IsOozer(zdo))
            {
                return 0;
            }

            return EpicLootRules.ExtraRolls(LootPatch.MultiplierFor(zdo), UnityEngine.Random.value);
        }
        catch (Exception e)
        {
            Warn("extra rolls", e);
            return 0;
        }
    }

    public static void RollAt(string name, int level, Vector3 pos)
    {
        try
        {
            // Nothing happens when the name-based overload wasn't found or the name is empty.
            if (Active && _rollByName != null && !string.IsNullOrEmpty(name))
            {
                _rollByName.Invoke(null, new object[] { name, level, pos });
            }
        }
        catch (Exception e)
        {
            Warn("extra roll", e);
        }
    }

    public static void RollFor(CharacterDrop cd)
    {
        try
        {
            if (Active && _rollForDrop != null)
            {
                _rollForDrop.Invoke(null, new object[] { cd });
            }
        }
        catch (Exception e)
        {
            Warn("extra roll", e);
        }
    }
}

[HarmonyPatch]
internal static class EpicLootCanDropPatch
{
    private static MethodBase? TargetMethod()
    {
        return EpicLootCompat.CanDropMethod();
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    /// <summary>
    /// Runs after other postfixes and only ever turns true into false, so it never grants loot Epic
    /// Loot refused; __0 is the Character argument.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Character __0, ref bool __result)
    {
        if (!__result || __0 == null)
        {
            return;
        }

        if (!EpicLootCompat.Allows(__0))
        {
            __result = false;
        }
    }
}

/// <summary>
/// Rolls the extra drops stored on a corpse when its loot spawns.
/// </summary>
[HarmonyPatch]
internal static class EpicLootCorpseRollsPatch
{
    private static MethodBase? TargetMethod()
    {
        if (!EpicLootCompat.Active)
        {
            return null;
        }

        // Reached only when Epic Loot is present, so the ragdoll stays unpatched otherwise.
        return AccessTools.Method(typeof(Ragdoll), "SpawnLoot");
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    [HarmonyAfter(Compat.EpicLootGuid)]
    private static void Postfix(Ragdoll __instance, Vector3 __0)
    {
        try
        {
            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                return;
            }

            var zdo = nv.GetZDO();
            int extra = zdo.GetInt(EpicLootCompat.KExtra, 0);
            if (extra <= 0)
            {
                return;
            }

            // The counter is cleared before rolling, so a second SpawnLoot on the same ragdoll
            // rolls nothing, and an empty name leaves it cleared with no rolls. Example: a stored
            // 3 gives three RollAt calls with the same name and level.
            zdo.Set(EpicLootCompat.KExtra, 0);
            string name = zdo.GetString("characterName", "");
            if (name.Length == 0)
            {
                return;
            }

            int level = zdo.GetInt("level", 0);
            for (int i = 0; i < extra; i++)
            {
                // Each roll is placed 0.75 units above the position passed to SpawnLoot.
                EpicLootCompat.RollAt(name, level, __0 + Vector3.up * 0.75f);
            }
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Rolls the extra drops at death when Epic Loot drops its loot instantly.
/// </summary>
[HarmonyPatch]
internal static class EpicLootInstantRollsPatch
{
    private static MethodBase? TargetMethod()
    {
        if (!EpicLootCompat.Active)
        {
            return null;
        }

        return PatchUtil.FirstMethod(typeof(CharacterDrop), "OnDeath");
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    [HarmonyAfter(Compat.EpicLootGuid)]
    private static void Postfix(CharacterDrop __instance)
    {
        try
        {
            // Acts only while Epic Loot reports instant drops.
            if (!EpicLootCompat.InstantDropsNow())
            {
                return;
            }

            var c = __instance.GetComponent<Character>();
            if (c == null || c.IsPlayer() || c.IsTamed())
            {
                return;
            }

            // ExtraRolls is evaluated once, in the loop initializer, and each of its rolls reuses
            // this CharacterDrop.
            for (int n = EpicLootCompat.ExtraRolls(c), i = 0; i < n; i++)
            {
                EpicLootCompat.RollFor(__instance);
            }
        }
        catch (Exception)
        {
        }
    }
}
