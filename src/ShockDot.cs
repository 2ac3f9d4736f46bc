/*
 * Amount sizes a strike's shock from the mob's base attack and config, Add pours it into a
 * component on the victim, and Update on the victim's owner spends it in one-second pulses. The
 * pool, the remaining time and the next pulse time live on that component. The lightning status
 * hash and the flash effect name are looked up once and kept in statics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // Shock: lightning damage over time.
    //
    // Each strike adds its damage to a pool on the victim and resets the debuff duration.
    // Once a second the owner of the victim deals an even share of what is left as
    // lightning damage, keeps the vanilla lightning status effect running and plays a
    // flash. When the duration runs out the rest is dealt at once.
    //
    // The component removes itself when the pool is empty or the victim dies.
    public class ShockDot : MonoBehaviour
    {
        /// <summary>How much shock to seed. Uncapped by level.</summary>
        public static float Amount(Character mob)
        {
            float basePower = RadiatingEffect.BaseAttack(mob);
            float scaling = Mathf.Clamp(Plugin.Cfg.EffectFloat("elemental", "shockPower", 0.4f), 0f, 1f);
            float mult = Mathf.Max(0f, Plugin.Cfg.EffectFloat("elemental", "shockMultiplier", 0.8f));
            // Mobs with no measurable attack get a flat value. At the default multiplier of 0.8
            // this is 1.5, and it moves in proportion to the multiplier.
            if (basePower <= 0.01f)
            {
                return Mathf.Max(0.5f, 1.5f * mult / 0.8f);
            }
            // The exponent is clamped to 0..1. At the defaults a base attack of 32 gives 0.8 *
            // 32^0.4 = 0.8 * 4 = 3.2. The 0.5 floor holds even when the multiplier is 0.
            return Mathf.Max(0.5f, mult * Mathf.Pow(basePower, scaling));
        }

        /// <summary>Record a strike's worth of shock on someone.</summary>
        public static void Add(Character victim, float damage)
        {
            // Dead or missing victims and non-positive damage leave any existing pool untouched.
            if (victim == null || victim.IsDead() || damage <= 0f)
            {
                return;
            }
            ShockDot d = victim.GetComponent<ShockDot>();
            if (d == null)
            {
                d = victim.gameObject.AddComponent<ShockDot>();
            }
            // Strikes stack: the damage accumulates and the timer restarts at the full debuff
            // length, so the larger pool is spread over a fresh window.
            d._left += damage;
            d._ttl = ElementalEffect.DebuffSeconds;
            // Only a new component has no pulse scheduled. Setting it to now makes its first pulse
            // fire on the next Update, while an existing schedule is kept, so extra strikes
            // neither delay nor hurry the pulses.
            if (d._next <= 0f)
            {
                d._next = Time.time;
            }
            d.SyncStatus();
        }

        /// <summary>
        /// Zero marks the hash as not yet looked up. SEMan's own static field is read by reflection
        /// first, any failure there is swallowed, and the hash of the effect name is the fallback.
        /// </summary>
        private static int LightningHash
        {
            get
            {
                if (_hash == 0)
                {
                    try
                    {
                        FieldInfo f = AccessTools.Field(typeof(SEMan), "s_statusEffectLightning");
                        if (f != null)
                        {
                            _hash = (int)f.GetValue(null);
                        }
                    }
                    catch
                    {
                    }
                    if (_hash == 0)
                    {
                        _hash = "Lightning".GetStableHashCode();
                    }
                }
                return _hash;
            }
        }

        private void SyncStatus()
        {
            try
            {
                SEMan sem = (_c != null) ? _c.GetSEMan() : null;
                if (sem == null)
                {
                    return;
                }
                // Reuses a running lightning effect or starts one. It then stretches the effect's
                // lifetime to the shock's remaining time, held between 0.3 s and the full debuff
                // length, and restarts its clock so the vanilla effect ends about when the pool
                // does.
                StatusEffect se = sem.GetStatusEffect(LightningHash) ?? sem.AddStatusEffect(LightningHash, true, 0, 0f);
                if (se == null)
                {
                    return;
                }
                se.m_ttl = Mathf.Max(0.3f, Mathf.Min(_ttl, ElementalEffect.DebuffSeconds));
                se.ResetTime();
            }
            catch (Exception ex)
            {
                Safe.Err("Shock status", ex);
            }
        }

        private float _left;
        /// <summary>
        /// Seconds left in the debuff. It can go below zero between the last frame and the final
        /// catch-up pulse.
        /// </summary>
        private float _ttl;
        /// <summary>
        /// Time.time of the next pulse; 0 means none is scheduled yet.
        /// </summary>
        private float _next;
        private Character _c;
        private ZNetView _nv;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Only the owning peer drains the pool. On any other peer, or once the victim is gone
            // or dead, the component removes itself and whatever was pooled there is dropped.
            if (_c == null || _c.IsDead() || _nv == null || !_nv.IsValid() || !_nv.IsOwner())
            {
                Destroy(this);
                return;
            }
            _ttl -= Time.deltaTime;
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 1f;
            if (_left <= 0.01f)
            {
                Destroy(this);
                return;
            }
            // Splits what is left evenly over the pulses still to come, counting this one. With
            // 4.2 s left, ceil(5.2) = 6 pulses, so a pool of 12 deals 2 now. Once the timer has
            // run out, the whole remainder goes in this pulse.
            int pulses = Mathf.Max(1, Mathf.CeilToInt(_ttl + 1f));
            float share = _left / pulses;
            if (_ttl <= 0f)
            {
                share = _left;
            }
            // The share leaves the pool before the Ignores check, so a skipped pulse is not paid
            // out later.
            _left -= share;

            HitData hit = new HitData();
            hit.m_damage.m_lightning = share;
            hit.m_point = _c.transform.position + Vector3.up;
            hit.m_dir = Vector3.up;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_toolTier = GlassCannonEffect.EffectMarker;
            if (!GlassCannonEffect.Ignores(_c, hit))
            {
                _c.ApplyDamage(hit, true, false); // showDamageText = true
            }
            SyncStatus();
            Flash(_c);
            // Ends right after the catch-up pulse or when the pool is spent, rather than waiting
            // another second.
            if (_ttl <= 0f || _left <= 0.01f)
            {
                Destroy(this);
            }
        }

        public static string FlashFx()
        {
            if (_fx == null)
            {
                // Chosen once per session. Names starting with fx_ or vfx_ are preferred, and
                // among the chosen set the shortest wins. An empty result is cached too, so the
                // search is not repeated.
                List<string> names = FxPlayer.Find("lightning", "shock", "thunder").ToList();
                List<string> real = names.Where(n => n.StartsWith("fx_", StringComparison.OrdinalIgnoreCase) || n.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)).ToList();
                _fx = (real.Count > 0 ? real : names).OrderBy(n => n.Length).FirstOrDefault() ?? "";
                Plugin.Log.LogInfo("Shock: flash effect = '" + (_fx.Length == 0 ? "(none found)" : _fx) + "'. Candidates: " + string.Join(", ", names.Take(20).ToArray()));
            }
            return _fx;
        }

        private static void Flash(Character c)
        {
            try
            {
                string fx = FlashFx();
                if (fx.Length == 0)
                {
                    return;
                }
                // Failures are only logged, so a broken flash never stops the damage pulse.
                Color blue = ElementalEffect.ColourOf("lightning");
                blue.a = 0.8f;
                FxPlayer.Broadcast(c.transform.position + Vector3.up, fx, 0.5f, blue, 1.2f);
            }
            catch (Exception ex)
            {
                Safe.Err("Shock flash", ex);
            }
        }

        // The vanilla lightning status effect's hash, read from SEMan or computed from its name.
        private static int _hash;

        private static string _fx;
    }
}
