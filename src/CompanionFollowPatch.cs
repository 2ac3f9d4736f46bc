/*
 * Takes over BaseAI's Follow for characters the registry marks as companions, choosing each call
 * between running, walking, wandering near the target or stopping. The game's MoveTo and
 * StopMoving are bound once to delegates in Build, which runs on the first Follow call and keeps
 * its result, so a mismatch means every later call falls back to the game's own follow. Each
 * companion's follow state and wander point live on its registry entry and carry over between
 * calls.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds;

// The game's follow for Loyals, driven through BaseAI.MoveTo and StopMoving with the banding
// and idle behaviour of CompanionRules. A build whose methods do not match keeps the vanilla
// follow for everyone.
[HarmonyPatch(typeof(BaseAI), "Follow")]
internal static class CompanionFollowPatch
{
    /// <summary>
    /// Looked up by exact parameter list; no match gives null, which Build treats as not found.
    /// </summary>
    private static readonly MethodInfo MMove = AccessTools.Method(
        typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    private static readonly MethodInfo MStop = AccessTools.Method(typeof(BaseAI), "StopMoving");

    private static Func<BaseAI, float, Vector3, float, bool, bool> _move;
    private static Action<BaseAI> _stop;
    private static bool _built, _logged;

    private static bool Build()
    {
        // _built is set before the attempt, so a failed binding is never retried.
        if (_built) return _move != null && _stop != null;
        _built = true;
        try
        {
            if (MMove != null && MStop != null && MMove.ReturnType == typeof(bool))
            {
                // Open-instance delegate: the BaseAI is the first argument, so one delegate serves
                // every instance.
                _move = (Func<BaseAI, float, Vector3, float, bool, bool>)Delegate.CreateDelegate(
                    typeof(Func<BaseAI, float, Vector3, float, bool, bool>), MMove);
                _stop = (Action<BaseAI>)Delegate.CreateDelegate(typeof(Action<BaseAI>), MStop);
            }
        }
        catch (Exception e) { _move = null; _stop = null; Plugin.Log.LogWarning($"Companion follow: the game's movement methods did not match, so Loyals use the game's own follow ({e.Message})"); }
        if (_move == null && !_logged)
        {
            _logged = true;
            Plugin.Log.LogWarning("Companion follow: BaseAI.MoveTo/StopMoving not found as expected; Loyals use the game's own follow. (Verify against this game version.)");
        }
        return _move != null && _stop != null;
    }

    private static bool Prefix(BaseAI __instance, GameObject go, float dt)
    {
        try
        {
            if (go == null || Plugin.Cfg == null || !Build()) return true;
            Character c = __instance.GetComponent<Character>();
            if (c == null || !MobRegistry.TryGet(c, out MobEntry e) || !e.IsCompanion) return true;
            float dist = CompanionRules.StopDistance(Plugin.Cfg.EffectFloat("rabid", "companionFollowDistance", 4f), c.GetRadius());
            if (dist <= 0f) return true;          // zero or negative means the game's own follow
            Vector3 pos = __instance.transform.position;
            Vector3 t = go.transform.position;
            float gap = Vector3.Distance(t, pos);
            // Step updates e.follow by reference, so its state carries into the next call.
            switch (CompanionRules.Step(ref e.follow, gap, dist, Time.timeAsDouble, UnityEngine.Random.value))
            {
                // Passes 80% of the stop distance to MoveTo, for example 3.2 when dist is 4.
                case FollowStep.Run: _move(__instance, dt, t, dist * 0.8f, true); break;
                case FollowStep.Walk: _move(__instance, dt, t, dist * 0.8f, false); break;
                case FollowStep.Wander:
                    // A wander spot is chosen only on a fresh step; otherwise the stored point is
                    // reused.
                    if (e.follow.fresh)
                    {
                        CompanionRules.WanderSpot(pos.x, pos.z, t.x, t.z, dist,
                            UnityEngine.Random.value * (float)(Math.PI * 2), 1.5f + UnityEngine.Random.value * 1.5f,
                            out float wx, out float wz);
                        e.wanderPoint = new Vector3(wx, pos.y, wz);
                    }
                    _move(__instance, dt, e.wanderPoint, 0.3f, false);
                    break;
                default: _stop(__instance); break;
            }
            // False skips the game's Follow for this call; on an exception the catch returns true
            // and the game's follow runs.
            return false;
        }
        catch (Exception e) { Safe.Err("CompanionFollow", e); return true; }
    }
}
