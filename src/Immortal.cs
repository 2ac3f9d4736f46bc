/*
 * Lets creatures with the Immortal mutation be killed only by hits stamped as allblack. When
 * Character.Damage runs, a hit is judged allblack from the projectile's ammo or weapon, recorded
 * per thread around Projectile.OnHit, or else from the attacker's current weapon, and its
 * m_toolTier is set to a marker. When RPC_Damage runs, that marker scales the damage and, for an
 * immortal victim, adds it to the shared Marked set. CheckDeath then lets an immortal die only if
 * it is in that set, and otherwise holds it at 1 health.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    public static class ImmortalRules
    {
        /// <summary>
        /// The hit carries this value in m_toolTier from Damage to RPC_Damage; 778 also counts as
        /// allblack there, but it does not have its damage scaled.
        /// </summary>
        public const short Marker = 777;
        public const short KinMarker = 778;
        public const int ContextNone = 0;
        public const int ContextOther = 1;
        public const int ContextAllblack = 2;
        /// <summary>
        /// Set only while Projectile.OnHit runs, so ContextNone makes FromAllblack fall back to the
        /// attacker's weapon.
        /// </summary>
        [ThreadStatic] public static int ProjectileContext;
        [ThreadStatic] public static bool CurrentHitIsAllblack;
        /// <summary>
        /// Immortals that took an allblack hit since their last CheckDeath.
        /// </summary>
        public static readonly HashSet<Character> Marked = new HashSet<Character>();

        private static readonly FieldInfo FAmmo = AccessTools.Field(typeof(Projectile), "m_ammo");
        private static readonly FieldInfo FWeapon = AccessTools.Field(typeof(Projectile), "m_weapon");

        public static bool IsImmortal(Character c) =>
            c != null && MobRegistry.TryGet(c, out var e) && e.Has(Mut.Immortal);

        private static bool IsAllblack(ItemDrop.ItemData it) =>
            it != null && it.m_shared != null && AllblackItems.IsAllblackWeapon(it.m_shared.m_name);

        public static bool FromAllblack(HitData hit)
        {
            if (ProjectileContext == ContextAllblack) return true;
            if (ProjectileContext == ContextOther) return false;
            var att = hit.GetAttacker() as Humanoid;
            if (att == null) return false;
            return IsAllblack(att.GetCurrentWeapon());
        }

        public static bool ProjectileIsAllblack(Projectile p)
        {
            var ammo = FAmmo != null ? FAmmo.GetValue(p) as ItemDrop.ItemData : null;
            if (IsAllblack(ammo)) return true;
            var w = FWeapon != null ? FWeapon.GetValue(p) as ItemDrop.ItemData : null;
            return IsAllblack(w);
        }
    }

    [HarmonyPatch]
    internal static class ImmortalProjectilePatch
    {
        static MethodBase TargetMethod() => AccessTools.Method(typeof(Projectile), "OnHit");

        static bool Prepare() => TargetMethod() != null;

        static void Prefix(Projectile __instance) =>
            ImmortalRules.ProjectileContext = ImmortalRules.ProjectileIsAllblack(__instance)
                ? ImmortalRules.ContextAllblack : ImmortalRules.ContextOther;

        static void Finalizer() => ImmortalRules.ProjectileContext = ImmortalRules.ContextNone;
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class ImmortalStampPatch
    {
        static void Prefix(HitData hit)
        {
            try
            {
                if (hit == null) return;
                // Without this stamp, RPC_Damage cannot tell that the hit came from an allblack
                // weapon.
                if (ImmortalRules.FromAllblack(hit)) hit.m_toolTier = ImmortalRules.Marker;
            }
            catch (Exception e) { Safe.Err(e); }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ImmortalRpcPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            ImmortalRules.CurrentHitIsAllblack = false;
            if (hit != null)
            {
                ImmortalRules.CurrentHitIsAllblack = hit.m_toolTier == ImmortalRules.Marker
                    || hit.m_toolTier == ImmortalRules.KinMarker;
                if (hit.m_toolTier == ImmortalRules.Marker) ApplyAllblackType(__instance, hit);
            }
        }

        static void ApplyAllblackType(Character victim, HitData hit)
        {
            float dmg = hit.m_damage.m_damage;
            // Hits with zero or negative damage are left unchanged.
            if (dmg <= 0f) return;

            bool isMutant = MobRegistry.TryGet(victim, out var entry)
                && (entry.Has(Mut.Immortal) || entry.Has(Mut.Vampiric));

            hit.m_damage.m_damage = AllblackRules.Resolve(
                dmg, victim.IsPlayer(), isMutant,
                Plugin.Cfg.allblack.weaknessMultiplier);
        }

        static void Finalizer(Character __instance)
        {
            // A Harmony finalizer runs even when RPC_Damage throws, so the per-thread flag is
            // always reset here.
            if (ImmortalRules.CurrentHitIsAllblack && ImmortalRules.IsImmortal(__instance))
                ImmortalRules.Marked.Add(__instance);
            ImmortalRules.CurrentHitIsAllblack = false;
        }
    }

    [HarmonyPatch(typeof(Character), "CheckDeath")]
    internal static class ImmortalDeathPatch
    {
        static bool Prefix(Character __instance)
        {
            if (!ImmortalRules.IsImmortal(__instance)) return true;
            // The mark is removed before the health check, so it lasts only until the next
            // CheckDeath, whether or not that call is fatal.
            bool allblackKill = ImmortalRules.Marked.Remove(__instance);
            if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
            if (allblackKill) return true;
            // For example, a plain weapon that takes it from 10 to -5 health leaves it at 1, and
            // the game's own death check is skipped.
            __instance.SetHealth(1f);
            return false;
        }
    }
}
