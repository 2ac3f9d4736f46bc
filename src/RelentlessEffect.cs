using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>Tenacious: lock onto the first target and keep it until it dies or is gone.
    /// The lock is stored on the mob's ZDO, and each tick the AI is pointed at it and kept alerted.</summary>
    public static class RelentlessEffect
    {
        const string KLock = "pm_rel_t";

        public static void Load(MobEntry e)
        {
            if (e.nv == null || !e.nv.IsValid()) return;
            ZDOID id = e.nv.GetZDO().GetZDOID(KLock);
            e.hasLock = !id.IsNone();
            e.lockId = id;
        }

        static Character Resolve(ZDOID id)
        {
            if (ZNetScene.instance == null) return null;
            GameObject g = ZNetScene.instance.FindInstance(id);
            return g != null ? g.GetComponent<Character>() : null;
        }

        // The locked target no longer exists anywhere in the world.
        static bool Gone(ZDOID id) => ZDOMan.instance == null || ZDOMan.instance.GetZDO(id) == null;

        static void SetLock(MobEntry e, ZDOID id, bool on)
        {
            e.hasLock = on; e.lockId = id;
            if (e.nv != null && e.nv.IsValid() && e.nv.IsOwner()) e.nv.GetZDO().Set(KLock, on ? id : ZDOID.None);
        }

        /// <summary>The baseline asks for whatever it would have attacked. Return that, or a held lock over it.</summary>
        public static Character Apply(MobEntry e, Character candidate)
        {
            // Only the owner reloads from the ZDO, since only it can write the lock; other peers
            // keep their in-memory copy.
            if (e.nv != null && e.nv.IsValid() && e.nv.IsOwner()) Load(e);
            if (e.hasLock)
            {
                Character held = Resolve(e.lockId);
                if (held != null && !held.IsDead()) return held;
                // The lock is gone (dead, or despawned): release it, and take the candidate if there is one.
                if ((held != null && held.IsDead()) || Gone(e.lockId)) { SetLock(e, ZDOID.None, false); return candidate; }
                // Returns null rather than the candidate so the mob does not switch to someone
                // else while the locked target is just out of range of this peer.
                return null;                           // not loaded here: no target this tick, lock intact
            }
            if (candidate != null && !candidate.IsDead())
            {
                ZNetView nv = candidate.GetComponent<ZNetView>();
                // A candidate without a valid net view is returned but never locked.
                if (nv != null && nv.IsValid()) SetLock(e, nv.GetZDO().m_uid, true);
            }
            return candidate;
        }

        /// <summary>Called right after the base step, so it has the last word of the tick.</summary>
        public static void Tick(MobEntry e)
        {
            if (!e.hasLock) return;
            Character held = Resolve(e.lockId);
            if (held == null)
            {
                if (Gone(e.lockId)) SetLock(e, ZDOID.None, false);
                return;                                              // not loaded here: keep it for when it is
            }
            if (held.IsDead()) { SetLock(e, ZDOID.None, false); return; }
            if (!(e.ai is MonsterAI m)) return;

            AiAccess.SetTarget(m, held);                  // the pull: walk this way, every tick
            AiAccess.SetAlerted(m, true);
            AiAccess.ResetSensedTimer(m);                 // hold the grudge open
            AiAccess.SetLastKnown(m, held.transform.position);
            // No chase distance limit while locked.
            if (m.m_maxChaseDistance != 0f) m.m_maxChaseDistance = 0f;
        }
    }
}
