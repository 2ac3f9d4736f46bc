/*
 * Keeps each Warden creature locked on whoever struck a nearby victim. A shared TargetBook holds
 * the locked target. Provoke fills the book and points the creature's MonsterAI at the attacker.
 * Tick and Pick drop targets that are dead or beyond giveUpDistance, and Tick pulls the AI back
 * when it has turned to something else. Announce finds every warden near a victim: the owner
 * provokes it on the spot, and every other warden gets a routed RPC to its owner. OnProvoked
 * handles that RPC on the owner's side. Register must run once ZRoutedRpc.instance exists, or no
 * such request is ever handled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>
/// Warden. A creature with this mutation that is near a victim when it is struck
/// turns on the attacker and holds that target until it dies or gets too far away.
///
/// Setting the target and alerting the creature belong to the creature's owner. An
/// owner provokes its own wardens directly; for any other warden a routed RPC asks
/// its owner to do it, so whoever sees the hit raises every warden near it.
/// </summary>
public static class WardenEffect
{
    private const string Rpc = "pm_diplomat";

    /// <summary>
    /// A static book shared by every warden on this client, with one held target per creature.
    /// </summary>
    public static readonly TargetBook Targets = new TargetBook();

    private static float F(string key, float fallback)
    {
        return Plugin.Cfg.EffectFloat("diplomat", key, fallback);
    }

    public static void Forget(MobEntry e)
    {
        Targets.Forget(e.c);
    }

    /// <summary>
    /// The target stays valid while it lives and within giveUpDistance. The squares are compared,
    /// so the default of 60 m gives a limit of 3600.
    /// </summary>
    private static bool Valid(MobEntry e, Character t)
    {
        if (!t || Vital.Dead(t))
        {
            return false;
        }

        float cut = F("giveUpDistance", 60f);
        return (t.transform.position - e.c.transform.position).sqrMagnitude <= cut * cut;
    }

    /// <summary>
    /// Returns the held target only while it is still valid. An invalid one is forgotten here, so
    /// later calls return null until a new provocation.
    /// </summary>
    public static Character Pick(MobEntry e)
    {
        Character held = Targets.Get(e.c);
        if (held is null)
        {
            return null;
        }

        if (Valid(e, held))
        {
            return held;
        }

        Forget(e);
        return null;
    }

    public static void Provoke(MobEntry e, Character attacker)
    {
        if (e == null || !e.c || !attacker || attacker == e.c)
        {
            return;
        }

        if (Vital.Dead(e.c) || Vital.Dead(attacker))
        {
            return;
        }

        if (e.NoTargeting)
        {
            return;
        }

        // A warden that already holds a valid target ignores new attackers. It first struck keeps
        // the lock.
        Character held = Targets.Get(e.c);
        if (held && Valid(e, held))
        {
            return;
        }

        // The book is written before the AI check, so even a warden without a MonsterAI holds the
        // target.
        Targets.Set(e.c, attacker);
        MonsterAI ai = e.ai as MonsterAI;
        if (ai == null)
        {
            return;
        }

        AiAccess.SetTarget(ai, attacker);
        AiAccess.SetAlerted(ai, true);
    }

    public static void Tick(MobEntry e)
    {
        Character t = Targets.Get(e.c);
        if (t is not null && !Valid(e, t))
        {
            Forget(e);
            t = null;
        }

        MonsterAI ai = e.ai as MonsterAI;
        if (ai == null)
        {
            return;
        }

        // Only an AI that already has a different target is corrected, and it may be set to null
        // when the held target was dropped. An AI with no target is left alone.
        Character cur = AiAccess.Target(ai);
        if (cur != null && cur != t)
        {
            AiAccess.SetTarget(ai, t);
        }

        AiAccess.ClearStatic(ai);
    }

    public static void Announce(Character victim, ZDOID attackerId, Character attacker)
    {
        List<MobEntry> all = MobRegistry.Wardens;
        if (all.Count == 0)
        {
            return;
        }

        float radius = F("noticeRadius", 25f);
        float radiusSq = radius * radius;
        Vector3 at = victim.transform.position;
        // The radius is measured from the victim's position and not the attacker's. A warden can
        // be nearby while the attacker is far off.
        for (int k = 0; k < all.Count; k++)
        {
            MobEntry e = all[k];
            if (e.c == null || e.nv == null || !e.nv.IsValid())
            {
                continue;
            }

            if (e.c == attacker || Vital.Dead(e.c))
            {
                continue;
            }

            if (e.NoTargeting)
            {
                continue;
            }

            if ((e.c.transform.position - at).sqrMagnitude > radiusSq)
            {
                continue;
            }

            // The owner can act at once. An attacker that is not resolved on this client is
            // skipped here, while remote wardens still get its id.
            if (e.nv.IsOwner())
            {
                if (attacker != null)
                {
                    Provoke(e, attacker);
                }
                continue;
            }

            if (ZRoutedRpc.instance != null)
            {
                // The RPC goes to the ZDO's current owner and carries the warden's uid and the
                // attacker's id, which the receiver looks up in its own scene.
                ZRoutedRpc.instance.InvokeRoutedRPC(e.nv.GetZDO().GetOwner(), Rpc, e.nv.GetZDO().m_uid, attackerId);
            }
        }
    }

    public static void Register()
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        // A failed registration is only logged. The mod goes on without remote provocation.
        try
        {
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(Rpc, OnProvoked);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Warden: could not register RPC: " + e.Message);
        }
    }

    private static void OnProvoked(long sender, ZDOID diplomatId, ZDOID attackerId)
    {
        try
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            GameObject dg = ZNetScene.instance.FindInstance(diplomatId);
            GameObject ag = ZNetScene.instance.FindInstance(attackerId);
            if (dg == null || ag == null)
            {
                return;
            }

            Character d = dg.GetComponent<Character>();
            Character a = ag.GetComponent<Character>();
            MobEntry e;
            if (d == null || a == null || !MobRegistry.TryGet(d, out e))
            {
                return;
            }

            // Ownership or the mutation may have changed while the request was on its way. Only a
            // current owner of a real warden acts on it.
            if (!e.Has(Mut.Warden) || e.nv == null || !e.nv.IsValid() || !e.nv.IsOwner())
            {
                return;
            }

            Provoke(e, a);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Warden RPC failed: " + e.Message);
        }
    }
}
