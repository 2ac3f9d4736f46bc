using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MutagenicWilds
{
    // Thin wrappers over the BaseAI/MonsterAI fields, written by reflection.
    public static class AiAccess
    {
        static readonly FieldInfo FTarget  = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        static readonly FieldInfo FStatic  = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        static readonly FieldInfo FFollow  = AccessTools.Field(typeof(MonsterAI), "m_follow");
        static readonly FieldInfo FSensed  = AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature");
        static readonly FieldInfo FLastKnown = AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos");
        static readonly FieldInfo FBeenAtLast = AccessTools.Field(typeof(MonsterAI), "m_beenAtLastPos");
        static readonly FieldInfo FAlerted = AccessTools.Field(typeof(BaseAI), "m_alerted");
        static readonly FieldInfo FPatrol = AccessTools.Field(typeof(BaseAI), "m_patrol");
        static readonly FieldInfo FPatrolPoint = AccessTools.Field(typeof(BaseAI), "m_patrolPoint");

        // single choke point for every AI field write: a missing field or a
        // failed write is silently ignored.
        static void Set(FieldInfo f, object o, object v)
        {
            if (f == null || o == null) return;
            // Every write failure is swallowed, so a renamed game field turns these setters into
            // no-ops rather than crashing the AI tick.
            try { f.SetValue(o, v); } catch (Exception) { }
        }

        public static Character Target(MonsterAI m)
        {
            // A failed read is reported as "no target".
            try { return FTarget != null && m != null ? FTarget.GetValue(m) as Character : null; }
            catch (Exception) { return null; }
        }

        public static void SetTarget(MonsterAI m, Character c) { Set(FTarget, m, c); }

        public static void ClearStatic(object ai)   // MonsterAI.m_targetStatic
            { Set(FStatic, ai, null); }

        public static void SetAlerted(BaseAI ai, bool on) { Set(FAlerted, ai, on); }

        // "it saw something": the last known target position, not yet visited
        public static void SetLastKnown(MonsterAI m, Vector3 where)
        {
            Set(FLastKnown, m, where);
            // Marking the position as not yet visited makes the mob walk to it.
            Set(FBeenAtLast, m, false);
        }

        public static void SetFollow(MonsterAI m, GameObject who) { Set(FFollow, m, who); }

        public static void ResetSensedTimer(MonsterAI m) { Set(FSensed, m, 0f); }

        // Every chase-memory field is cleared at once, so the mob neither
        // hunts nor walks back to a last known position.
        public static void ClearHunt(MonsterAI m)
        {
            if (m == null) return;
            Set(FTarget, m, null);
            Set(FStatic, m, null);
            Set(FAlerted, m, false);
            Set(FLastKnown, m, Vector3.zero);
            // Zero is written as a placeholder position; the been-there flag is what stops the mob
            // walking back.
            Set(FBeenAtLast, m, true);   // nothing to walk back to
        }

        // the patrol point, when the mob is patrolling
        public static bool PatrolPoint(BaseAI b, out Vector3 point)
        {
            point = Vector3.zero;
            try
            {
                // Patrol is read from the game's own flag; when that field is missing, this
                // reports no patrol point.
                if (b == null || FPatrol == null || FPatrolPoint == null
                    || !(bool)FPatrol.GetValue(b)) return false;
                point = (Vector3)FPatrolPoint.GetValue(b);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
