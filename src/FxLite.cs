/*
 * FxLite describes effect objects as text and makes them cheaper to render. Dump walks the
 * particle systems, lights and non-particle renderers under an object, inactive ones included, and
 * builds a multi-line summary; it returns a placeholder on null or on any exception. Trim turns
 * off costly light and particle features and adds to static counters, which Report formats.
 * Nothing in this class resets the counters, so they add up across every Trim call.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace MutagenicWilds
{
    public static class FxLite
    {
        /// <summary>
        /// Trim counts each non-null call here, before any other work, so a call that throws
        /// partway still counts.
        /// </summary>
        static int _trimmed;
        /// <summary>
        /// Counts every light Trim visits, including calls made with lightsOnly.
        /// </summary>
        static int _lights;
        /// <summary>
        /// Counts particle systems only for calls that get past the lightsOnly return.
        /// </summary>
        static int _systems;

        /// <summary>A readable description of the particle systems, lights and renderers under an object.</summary>
        public static string Dump(GameObject go)
        {
            if (go == null) return "(none)";
            try
            {
                var sb = new StringBuilder(go.name);
                // Passing true includes inactive children, so disabled parts of an effect are
                // listed too.
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    var shape = ps.shape;
                    var psr = ps.GetComponent<ParticleSystemRenderer>();
                    // For a constant start size, constantMax is that size; for a random range, it
                    // is the upper bound.
                    sb.Append("\n    ps ").Append(ps.name)
                      .Append(": shape ").Append(shape.enabled ? shape.shapeType.ToString() : "off")
                      .Append(" space ").Append(main.simulationSpace)
                      .Append(" scaling ").Append(main.scalingMode)
                      .Append(" max ").Append(main.maxParticles)
                      .Append(" size ").Append(main.startSize.constantMax.ToString("0.##"));
                    if (psr != null)
                    {
                        sb.Append(" render ").Append(psr.renderMode)
                          .Append(" shader ").Append(psr.sharedMaterial != null && psr.sharedMaterial.shader != null
                              ? psr.sharedMaterial.shader.name : "?")
                          .Append(" maxSize ").Append(psr.maxParticleSize.ToString("0.##"))
                          .Append(" mask ").Append(psr.maskInteraction);
                    }
                }
                foreach (var light in go.GetComponentsInChildren<Light>(true))
                {
                    sb.Append("\n    light ").Append(light.name).Append(": ").Append(light.type)
                      .Append(" range ").Append(light.range.ToString("0.#"))
                      .Append(light.cookie != null ? " cookie " + light.cookie.name : "");
                }
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are skipped because each one is already listed under its
                    // particle system.
                    if (r is ParticleSystemRenderer) continue;
                    sb.Append("\n    renderer ").Append(r.GetType().Name).Append(' ').Append(r.name).Append(": ")
                      .Append(r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "?");
                }
                return sb.ToString();
            }
            catch (System.Exception ex)
            {
                // Any exception is turned into text, so a caller printing the result never has to
                // handle one.
                return "(could not describe: " + ex.Message + ")";
            }
        }

        public static string Report() =>
            _trimmed + " effect copies, " + _systems + " particle systems, " + _lights + " lights";

        /// <summary>
        /// Makes an effect copy cheaper: lights lose shadows and cookies (or are switched off),
        /// particle systems are capped, paused off screen and lose collision, lights and shadows.
        /// </summary>
        public static void Trim(GameObject go, int maxParticles = 0, bool lightsOff = false,
            bool pauseOffScreen = true, bool lightsOnly = false)
        {
            if (go == null) return;
            try
            {
                _trimmed++;
                foreach (var light in go.GetComponentsInChildren<Light>(true))
                {
                    if (light == null) continue;
                    _lights++;
                    // With lightsOff the light is disabled outright. Otherwise it keeps shining
                    // but loses its shadows and cookie.
                    if (lightsOff)
                    {
                        light.enabled = false;
                    }
                    else
                    {
                        light.shadows = LightShadows.None;
                        light.cookie = null;
                    }
                }
                // Returning here leaves particle systems untouched, and _systems is not
                // incremented.
                if (lightsOnly) return;

                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    _systems++;
                    // The module is a struct handle, and setting its properties writes through to
                    // the particle system, so it is never assigned back.
                    var main = ps.main;
                    // Only lowers the cap: with maxParticles 50, a system of 200 becomes 50 and
                    // one of 30 stays 30. A value of 0 means no cap.
                    if (maxParticles > 0 && main.maxParticles > maxParticles) main.maxParticles = maxParticles;
                    // Pause culling stops the simulation while the system is not visible.
                    if (pauseOffScreen) main.cullingMode = ParticleSystemCullingMode.Pause;
                    var collision = ps.collision;
                    if (collision.enabled) collision.enabled = false;
                    var lights = ps.lights;
                    if (lights.enabled) lights.enabled = false;
                    var psr = ps.GetComponent<ParticleSystemRenderer>();
                    // Particle renderers stop casting and receiving shadows and stop sampling
                    // light and reflection probes.
                    if (psr != null)
                    {
                        psr.shadowCastingMode = ShadowCastingMode.Off;
                        psr.receiveShadows = false;
                        psr.lightProbeUsage = LightProbeUsage.Off;
                        psr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    }
                }
            }
            catch (System.Exception ex) { Safe.Err("FxLite.Trim", ex); }
        }
    }
}
