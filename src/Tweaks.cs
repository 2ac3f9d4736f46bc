/*
 * Runs for each mutated mob on every peer. A one-time setup scales movement and animation speed,
 * gives glass cannons a tint and glow, and attaches a rabid driver, and the mannequin effect then
 * ticks on every call. GlassGlow drives a flickering point light whose brightness follows config
 * and the plugin's VFX brightness.
 */
using System;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // Tweaks applied on every peer: move and attack speed from the mutations' config,
    // the glass cannon's tint and glow, the rabid driver, and the mannequin tick.
    public static class MobTweaks
    {
        public static void EveryPeer(MobEntry e)
        {
            Character c = e.c;
            if (c == null)
            {
                return;
            }
            // Setup runs once per entry because the speed changes multiply the character's own
            // values and would compound if repeated.
            if (!e.tweaked)
            {
                e.tweaked = true;
                float mov = 1f;
                float atk = 1f;
                MutationConfig cfg = Plugin.Cfg;
                // Multipliers from every mutation on the mob multiply together: 1.2 and 0.5 give
                // 0.6.
                foreach (string id in MutationStore.GetIds(e.nv.GetZDO()))
                {
                    mov *= cfg.EffectFloat(id, "moveSpeed", 1f);
                    atk *= cfg.EffectFloat(id, "attackSpeed", 1f);
                }
                // Values within float tolerance of 1 change nothing.
                if (!Mathf.Approximately(mov, 1f))
                {
                    c.m_walkSpeed *= mov;
                    c.m_runSpeed *= mov;
                    c.m_swimSpeed *= mov;
                }
                if (!Mathf.Approximately(atk, 1f))
                {
                    // An existing driver is reused and its speed overwritten.
                    AnimSpeedDriver d = c.GetComponent<AnimSpeedDriver>() ?? c.gameObject.AddComponent<AnimSpeedDriver>();
                    d.speed = atk;
                }
                if (e.Has(Mut.GlassCannon))
                {
                    Color red = new Color(
                        cfg.EffectFloat("glass_cannon", "tintR", 0.78f),
                        cfg.EffectFloat("glass_cannon", "tintG", 0.2f),
                        cfg.EffectFloat("glass_cannon", "tintB", 0.3f),
                        1f);
                    GlassSkin skin = c.GetComponent<GlassSkin>() ?? c.gameObject.AddComponent<GlassSkin>();
                    skin.color = red;
                    Visuals.Tint(c.gameObject, red);
                    Visuals.TintHeld(c.gameObject, red);
                    if (ZNet.instance == null || !ZNet.instance.IsDedicated()) // no lights on a dedicated server
                    {
                        // A character gets only one glow, and none when the configured intensity
                        // is at or below 0.01.
                        if (c.GetComponent<GlassGlow>() == null && cfg.EffectFloat("glass_cannon", "glowIntensity", 1f) > 0.01f)
                        {
                            c.gameObject.AddComponent<GlassGlow>().color = red;
                        }
                    }
                }
                // Moronic and AllConsuming animals get the rabid driver as well.
                bool run = (e.Has(Mut.Moronic) || e.Has(Mut.AllConsuming)) && c.GetComponent<AnimalAI>() != null;
                // Companions and young forms never get the driver, and a character keeps at most
                // one.
                if ((e.Has(Mut.Rabid) || run) && !e.IsCompanion && !e.YoungForm && c.GetComponent<RabidDriver>() == null)
                {
                    c.gameObject.AddComponent<RabidDriver>();
                }
            }
            // Ticks on every call, not just the first.
            if (e.Has(Mut.Mannequin))
            {
                MannequinEffect.Tick(e);
            }
        }
    }

    // Marks particle systems that keep their own colour.
    public class NoRecolour : MonoBehaviour
    {
    }

    // The glass cannon's tint colour.
    public class GlassSkin : MonoBehaviour
    {
        public Color color;
    }

    // A flickering point light inside a glass cannon, client side only.
    public class GlassGlow : MonoBehaviour
    {
        /// <summary>
        /// The default matches the glass cannon's default tint, and EveryPeer overwrites it right
        /// after adding the component.
        /// </summary>
        public Color color = new Color(0.78f, 0.2f, 0.3f);
        private Light _l;
        private float _t;
        private float _k = 1f;
        private float _next;

        private void Awake()
        {
            try
            {
                GameObject go = new GameObject("pm_glass_glow");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 1f, 0f);
                _l = go.AddComponent<Light>();
                _l.type = LightType.Point;
                _l.range = 3.5f;
                _l.shadows = LightShadows.None;
                // A random phase in 0..6 keeps glows on different mobs from flickering in step.
                // The intensity scale is held to 0..3.
                _t = UnityEngine.Random.value * 6f;
                _k = Mathf.Clamp(Plugin.Cfg.EffectFloat("glass_cannon", "glowIntensity", 1f), 0f, 3f);
            }
            catch (Exception ex)
            {
                Safe.Err("Glass glow", ex);
            }
        }

        private void Update()
        {
            if (_l == null)
            {
                return;
            }
            if (Time.time >= _next) // twice a second: the light is off beyond the LOD range
            {
                _next = Time.time + 0.5f;
                Camera cam = Camera.main;
                // With no main camera the light stays on. Colour changes are picked up at this
                // half-second rate.
                bool near = cam == null || LodRules.LightsOn(Vector3.Distance(cam.transform.position, transform.position));
                if (_l.enabled != near) _l.enabled = near;
                _l.color = color;
            }
            if (!_l.enabled)
            {
                return;
            }
            // The flicker clock only advances while the light is on. Intensity swings between 0.24
            // and 0.36, that is 0.3 plus or minus 0.06, times the intensity scale and the VFX
            // brightness.
            _t += Time.deltaTime;
            float b = Plugin.VfxBrightness != null ? Plugin.VfxBrightness.Value : 1f;
            _l.intensity = _k * b * (0.3f + 0.06f * Mathf.Sin(_t * 1.3f));
        }
    }
}
