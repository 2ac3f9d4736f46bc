/*
 * Turns impregnator hits into queued children and births them. OnHit snapshots the attacker into a
 * PregnancyEntry. On a killing hit it spawns that entry at once; otherwise it pushes the entry
 * onto the victim's ZDO through PregnancyStore, subject to Childfree, a per-victim cooldown and a
 * stack cap. Tick keeps the Pregnant and sickness effects in step with the stored count and hands
 * due entries to OffspringSpawner. The Harmony patches empty the whole queue when a creature dies,
 * when the server's own player logs out, or when a peer disconnects from the server.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // A hit from an impregnator adds a stack to the victim; each stack becomes one child
    // when its gestation runs out. A killing hit births at once.
    public static class Pregnancy
    {
        /// <summary>
        /// Shared budget for info logs: every logged message increments it, so at most 15 are
        /// written in total across all branches.
        /// </summary>
        static int _logged;

        public static void OnHit(Character victim, ZNetView victimNv, Character attacker, ZNetView attackerNv,
            bool died, HitData hit = null)
        {
            // Only an attacker with a valid view and the impregnator mutation stored on its ZDO
            // can add stacks.
            if (attackerNv == null || !attackerNv.IsValid()) return;
            ZDO az = attackerNv.GetZDO();
            if (!MutationStore.Has(az, "impregnator")) return;
            // Hits whose m_toolTier carries GlassCannonEffect.EffectMarker never add a stack.
            if (hit != null && hit.m_toolTier == GlassCannonEffect.EffectMarker) return;

            SEMan sm = victim.GetSEMan();
            if (sm != null && sm.HaveStatusEffect(SE_Childfree.Hash))
            {
                if (_logged++ < 15)
                    Plugin.Log.LogInfo("Pregnancy: no stack on " + victim.GetHoverName() + " (Childfree in effect)");
                return;
            }

            // The child is later spawned from this snapshot of the attacker's prefab name, ids,
            // multipliers and level, not from the attacker itself.
            PregnancyEntry e = new PregnancyEntry
            {
                prefab = Utils.GetPrefabName(attacker.gameObject),
                ids = MutationStore.GetIds(az),
                mult = StatMods.Read(az),
                level = attacker.GetLevel(),
            };
            if (died)
            {
                // A killing hit bypasses the cooldown and the cap and spawns one child at the
                // victim's position, with the victim's ZDO as mother.
                OffspringSpawner.Spawn(victim.transform.position, e, victimNv.GetZDO());
                return;
            }

            bool frenzy = sm != null && sm.HaveStatusEffect(SE_Frenzy.Hash);
            // Frenzy can only raise the cap: maxStacks 5 with frenzyMaxStacks 10 gives 10, while
            // maxStacks 12 keeps 12.
            int maxStacks = frenzy
                ? Mathf.Max(SE_Frenzy.MaxStacks, Plugin.Cfg.EffectInt("impregnator", "maxStacks", 5))
                : Plugin.Cfg.EffectInt("impregnator", "maxStacks", 5);
            long now = ZNet.instance.GetTime().Ticks;
            // A negative config is clamped to zero. With the default of 1.5 s, a hit 1 s after the
            // last stored stack is dropped.
            long cooldown = TimeSpan.FromSeconds(
                Mathf.Max(0f, Plugin.Cfg.EffectFloat("impregnator", "stackCooldownSec", 1.5f))).Ticks;
            // A cooling hit returns before TryAdd, so it is neither added nor logged.
            if (PregnancyStore.Cooling(victimNv.GetZDO(), now, cooldown)) return;

            // TryAdd starts the birth clock only on the first stack; for later stacks the
            // gestation passed here is ignored.
            if (PregnancyStore.TryAdd(victimNv.GetZDO(), e, maxStacks, OffspringSpawner.GestationTicks(frenzy), now))
            {
                // The timestamp is set only after a successful add, so hits refused by the cap
                // don't extend the cooldown.
                PregnancyStore.MarkHit(victimNv.GetZDO(), now);
                if (_logged++ < 15)
                    Plugin.Log.LogInfo("Pregnancy: " + Utils.GetPrefabName(attacker.gameObject) + " added a stack to "
                        + victim.GetHoverName() + " (now " + PregnancyStore.Count(victimNv.GetZDO()).ToString()
                        + ", tool tier " + (hit != null ? hit.m_toolTier.ToString() : "?") + ")");
                // If the victim has a MutagenHost component, its Tick runs right after the stack
                // lands.
                MutagenHost host = victim.GetComponent<MutagenHost>();
                if (host != null) host.Tick();
            }
            else if (_logged++ < 15)
            {
                Plugin.Log.LogInfo("Pregnancy: no stack on " + victim.GetHoverName()
                    + " (already carrying the most stacks: " + maxStacks.ToString() + ")");
            }
        }

        // Keeps the status effects in step with the stack count and births whatever is due.
        public static void Tick(Character c, ZDO z, ref bool effectsMayExist)
        {
            // Read from the stored count key, which PregnancyStore keeps equal to the queue
            // length.
            int count = PregnancyStore.Count(z);
            SEMan sm = c.GetSEMan();
            if (count <= 0)
            {
                // effectsMayExist lets the caller skip SEMan work on every empty tick once the
                // effects are gone; any tick with stacks sets it back to true.
                if (!effectsMayExist || sm == null) return;
                effectsMayExist = false;
                Remove(sm, SE_Pregnant.Hash);
                Remove(sm, SE_PrepartumSickness.Hash);
                return;
            }
            effectsMayExist = true;

            if (sm != null)
            {
                SE_Pregnant se = sm.GetStatusEffect(SE_Pregnant.Hash) as SE_Pregnant;
                if (se == null)
                {
                    sm.AddStatusEffect(SE_Pregnant.Create());
                    // Looked up again after adding, so se is the instance SEMan actually holds.
                    se = sm.GetStatusEffect(SE_Pregnant.Hash) as SE_Pregnant;
                }
                if (se != null)
                {
                    // The icon count and name are refreshed every tick, so they follow both new
                    // stacks and births.
                    se.stacks = count;
                    se.m_name = count > 1 ? Loc.T("se_pregnant_n", count.ToString()) : Loc.Token("se_pregnant");
                }

                // Sickness sets in at enough stacks, unless the Remedy or Frenzy is active.
                bool sick = count >= Plugin.Cfg.EffectInt("impregnator", "sicknessAtStacks", 2)
                    && !sm.HaveStatusEffect(SE_Childfree.Hash) && !sm.HaveStatusEffect(SE_Frenzy.Hash);
                StatusEffect nausea = sm.GetStatusEffect(SE_PrepartumSickness.Hash);
                if (sick && nausea == null) sm.AddStatusEffect(SE_PrepartumSickness.Create());
                else if (!sick && nausea != null) sm.RemoveStatusEffect(nausea, false);
            }

            long now = ZNet.instance.GetTime().Ticks;
            bool frenzy = sm != null && sm.HaveStatusEffect(SE_Frenzy.Hash);
            long gestation = OffspringSpawner.GestationTicks(frenzy);
            // Frenzy only pulls the next birth earlier. With a due time 40 s away and a 10 s
            // Frenzy gestation, it moves to now + 10 s; a due time 5 s away is kept.
            if (frenzy && PregnancyStore.NextTicks(z) > now + gestation)
                PregnancyStore.SetNext(z, now + gestation);

            // At most ten births per tick; each next birth is timed from the last one's due time.
            for (int i = 0; i < 10 && PregnancyStore.Count(z) > 0 && now >= PregnancyStore.NextTicks(z); i++)
            {
                // Scheduling from due rather than now keeps births evenly spaced. Due at 100 s,
                // with 50 s gestation and the tick at 130 s, the next is set to 150 s, not 180 s.
                // A long-overdue queue can therefore birth up to ten in one tick.
                long due = PregnancyStore.NextTicks(z);
                // A malformed entry parses to null and is dropped with no birth, but the next time
                // is still set if stacks remain.
                PregnancyEntry e = PregnancyStore.PopFirst(z);
                if (e != null) OffspringSpawner.Spawn(c.transform.position, e, z);
                if (PregnancyStore.Count(z) > 0) PregnancyStore.SetNext(z, due + gestation);
            }
        }

        static void Remove(SEMan sm, int hash)
        {
            StatusEffect se = sm.GetStatusEffect(hash);
            if (se != null) sm.RemoveStatusEffect(se, false);
        }

        public static void BirthAll(Character c)
        {
            if (c == null) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            // Only the peer owning the creature's network view spawns the children.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            BirthAllFromZdo(nv.GetZDO(), c.transform.position);
        }

        // Births every carried child, one per stack.
        public static void BirthAllFromZdo(ZDO z, Vector3 pos)
        {
            if (z == null || PregnancyStore.Count(z) <= 0) return;
            List<PregnancyEntry> entries = new List<PregnancyEntry>();
            // n bounds the loop, and Count is rechecked, so the loop stops even if the stored
            // count and the queue disagree.
            int n = PregnancyStore.Count(z);
            for (int i = 0; i < n && PregnancyStore.Count(z) > 0; i++)
                entries.Add(PregnancyStore.PopFirst(z));
            // Everything is popped and the store cleared before any spawn. Clear resets only the
            // queue and count; the next-birth and last-hit times stay as they were.
            PregnancyStore.Clear(z);
            foreach (PregnancyEntry e in entries)
                if (e != null) OffspringSpawner.Spawn(pos, e, z);
        }
    }

    [HarmonyPatch]
    static class DeathBirthPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return PatchUtil.OnDeathOf(new Type[] { typeof(Character), typeof(Humanoid), typeof(Player) });
        }

        /// <summary>
        /// Low priority lets most other prefixes run first. __runOriginal is false when an earlier
        /// prefix cancelled the death, and then no births happen.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Prefix(Character __instance, bool __runOriginal)
        {
            if (!__runOriginal) return;
            Pregnancy.BirthAll(__instance);
        }
    }

    // The host's own player is birthed before logging out.
    [HarmonyPatch]
    static class LogoutBirthPatch
    {
        static MethodBase TargetMethod()
        {
            return PatchUtil.FirstMethod(typeof(Game), "Logout");
        }

        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        static void Prefix()
        {
            // Only on a server, which includes a host, and only when a local player exists.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Player.m_localPlayer != null) Pregnancy.BirthAll(Player.m_localPlayer);
        }
    }

    // A disconnecting peer's pregnant player is birthed on the server.
    [HarmonyPatch]
    static class DisconnectBirthPatch
    {
        static MethodBase TargetMethod()
        {
            return PatchUtil.FirstMethod(typeof(ZNet), "Disconnect");
        }

        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// The peer is taken from whichever argument is a ZNetPeer, so the patch does not depend on
        /// Disconnect's exact parameter list.
        /// </summary>
        static void Prefix(object[] __args)
        {
            ZNetPeer peer = null;
            if (__args != null)
            {
                foreach (object arg in __args)
                {
                    peer = arg as ZNetPeer;
                    if (peer != null) break;
                }
            }
            if (peer == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // A peer with no character id has no ZDO to birth from.
            if (peer.m_characterID.IsNone()) return;
            ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (z == null || PregnancyStore.Count(z) <= 0) return;
            // Uses the ZDO's stored position, so no Character object is needed.
            Pregnancy.BirthAllFromZdo(z, z.GetPosition());
        }
    }
}
