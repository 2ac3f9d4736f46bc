/*
 * Runs the per-frame side of a creature's Volatile Charge, read from its network object each pass.
 * Update wakes at most every quarter second, and wakes sooner when the end of the period or the
 * next beat is close. When the period runs out, only the owner resolves it through
 * VolatileEffect.Tick and then reads the charge state again. Until then, each client shows beats
 * through Pulse and warns its own local player. The fields _lethal, _warmed and _pulse carry state
 * from one charge to the next pass, and are reset once no charge is running.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>
/// Volatile Charge, as the creature carries it. While the charge runs it beats on a
/// fixed rhythm, each beat a sound and a small burst that grow as the end nears. Once
/// the period is up, the owner resolves it. A nearby player who would be caught and
/// killed by the blast is warned, at most once every few seconds.
/// </summary>
public class VolatileCharge : MonoBehaviour
{
    private Character _c;
    private ZNetView _nv;
    private MobEntry _e;
    /// <summary>
    /// Earliest Time.time at which Update does work again. The end of the pass lowers it so that
    /// the next beat or the end of the period is not missed.
    /// </summary>
    private float _next;
    private bool _lethal;
    private bool _warmed;
    private int _pulse;
    /// <summary>
    /// Starts far in the past so that the first lethal warning is never held back by the
    /// three-second gap.
    /// </summary>
    private float _msgAt = -99f;

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }

        _next = Time.time + 0.25f;
        try
        {
            if (_c == null)
            {
                _c = GetComponent<Character>();
            }

            if (_nv == null)
            {
                _nv = GetComponent<ZNetView>();
            }

            if (_c == null || _nv == null || !_nv.IsValid())
            {
                return;
            }

            ZDO z = _nv.GetZDO();
            float elapsed;
            bool charging = VolatileEffect.Charging(z, out elapsed);
            float period = Mathf.Max(1f, VolatileEffect.F("periodSec", 5f));
            // Only the live owner resolves an expired charge. Other clients only stop showing it
            // once elapsed reaches the period.
            if (charging && !_c.IsDead() && _nv.IsOwner())
            {
                if (elapsed >= period)
                {
                    if (_e == null)
                    {
                        MobRegistry.TryGet(_c, out _e);
                    }

                    if (_e != null)
                    {
                        VolatileEffect.Tick(_e);
                    }

                    // Tick may end or restart the charge, so the rest of this pass works from
                    // fresh values.
                    charging = VolatileEffect.Charging(z, out elapsed);
                }
                else if (period - elapsed < 0.3f)
                {
                    // This wakes the owner right at the deadline. With a period of 5 and elapsed
                    // at 4.8, the next pass runs 0.2 s later instead of 0.25 s later; a floor of
                    // 0.02 s applies.
                    _next = Time.time + Mathf.Max(0.02f, period - elapsed);
                }
            }

            // Any stop clears the per-charge state, so a later charge warms again, counts beats
            // from zero and can warn again.
            if (_c.IsDead() || MimicEffect.IsHidden(_c) || !charging || elapsed >= period)
            {
                _lethal = false;
                _warmed = false;
                _pulse = 0;
                return;
            }

            // A chargeSparks value under 0.5 turns off the prewarm, the warning and the beats
            // together.
            if (VolatileEffect.F("chargeSparks", 1f) < 0.5f)
            {
                return;
            }

            if (!_warmed)
            {
                _warmed = true;
                VolatileEffect.Prewarm(z);
            }

            Player p = Player.m_localPlayer;
            // 1600 is 40 m squared. Beyond that distance, neither beats nor warnings are worked
            // out for this client.
            if (p == null || (p.transform.position - transform.position).sqrMagnitude > 1600f)
            {
                return;
            }

            float threat = 0f;
            if (_e == null)
            {
                MobRegistry.TryGet(_c, out _e);
            }

            float reach = VolatileEffect.Radius(_c) + 0.5f;
            if (_e != null && VolatileEffect.InBlast(_c.GetCenterPoint(), p, reach) && VolatileEffect.HarmsPlayer(_e, _c, p))
            {
                threat = ChargeRules.Threat(VolatileEffect.EstimateOn(p, VolatileEffect.For(p, VolatileEffect.StoredBlast(z))), p.GetHealth());
            }

            // ChargeRules.Lethal also gets the previous state. The message goes out only on a
            // change to lethal, and at most once in three seconds.
            bool lethal = ChargeRules.Lethal(_lethal, threat);
            if (lethal && !_lethal && Time.time - _msgAt > 3f)
            {
                _msgAt = Time.time;
                p.Message(MessageHud.MessageType.Center, Loc.T("msg_volatile_lethal"), 0, null, false);
            }

            _lethal = lethal;
            int due = ChargeRules.PulsesDue(elapsed, period);
            if (due > _pulse)
            {
                // After a gap, for example when the player comes back into range, several beats
                // can be due at once. _pulse jumps to the latest one, but that beat plays only if
                // it is less than 0.5 s old, so missed beats are never replayed.
                bool fresh = elapsed - ChargeRules.PulseTime(due, period) < 0.5f;
                _pulse = due;
                if (fresh)
                {
                    Pulse(z, due, period, elapsed, threat, lethal);
                }
            }

            int nextBeat = _pulse + 1;
            // The wait runs to the next beat, or to the end of the period after the last beat. It
            // is clamped to between 0.01 and 0.25 s.
            float wait = (nextBeat < ChargeRules.Beats(period) ? ChargeRules.PulseTime(nextBeat, period) : period) - elapsed;
            _next = Time.time + Mathf.Clamp(wait, 0.01f, 0.25f);
        }
        catch (Exception ex)
        {
            Safe.Err("Volatile charge", ex);
        }
    }

    private void Pulse(ZDO z, int i, float period, float elapsed, float threat, bool lethal)
    {
        string element = ElementalEffect.Of(z);
        Vector3 at = _c.GetCenterPoint();
        // On a lethal charge the threat fed to the intensity is raised to at least 1.
        float intensity = ChargeRules.Intensity(elapsed, period, lethal ? Mathf.Max(1f, threat) : threat);
        VolatileEffect.WindSound(at, element, intensity, lethal);
        string fx = VolatileEffect.ExplosionFx();
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = fx != null && scene != null ? scene.GetPrefab(fx) : null;
        // The wind sound has already played at this point. Only the visual burst needs a prefab
        // and an on-screen position.
        if (prefab == null || !VolatileEffect.OnScreen(at))
        {
            return;
        }

        float scale = VolatileEffect.Vis(_c) * ChargeRules.PulseScale(i, period);
        FxPlayer.SpawnCached(prefab, fx, at, scale, 3f, VolatileEffect.PulseTint(z, lethal), true, 1f, false, 8, 2, 400);
    }
}
