using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MutagenicWilds
{
    // Shared spawning of effect prefabs. Stripped clones have no ZNetView, so nothing is saved or
    // synced; they just sit where they were spawned.
    public static class FxPlayer
    {
        const string Rpc = "pm_fx";
        static GameObject _holder;
        static bool _warned;
        static float _winStart;
        static int _winCount;
        static bool _refusedLogged;
        internal static int ShownCount;
        internal static int RefusedCount;
        static int _flashCrowd;
        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<Vector3, string, float, Vector3>(Rpc, OnFx);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Effects: could not register RPC: " + e.Message);
            }
        }

        // The effect name carries the tint's alpha and, when given, the life after pipes; the tint's
        // colour travels as a Vector3, with (-1, -1, -1) meaning no tint.
        public static void Broadcast(Vector3 pos, string prefab, float scale, Color? tint = null, float life = 0f)
        {
            if (string.IsNullOrEmpty(prefab) || ZRoutedRpc.instance == null) return;
            // An opaque tint sends no alpha field, and OnFx then keeps its default alpha of 1. A
            // tint with alpha 0.5 gives "fx_a|0.5".
            string msg = prefab + (tint.HasValue && tint.Value.a < 0.999f
                ? "|" + tint.Value.a.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "");
            // Without a tint the alpha slot is filled with "1", so the life always lands in the
            // second pipe field where OnFx looks for it. Example: "fx_a" with life 2.5 becomes
            // "fx_a|1|2.5".
            if (life > 0f) msg += (msg.IndexOf('|') < 0 ? "|1" : "") + "|" + life.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            // Only players within 125 m are sent the message, and SpawnLocal then drops anything
            // farther than 120 m from the local player.
            FxNet.Send(pos, 125f, Rpc, new object[] { pos, msg, scale,
                tint.HasValue ? new Vector3(tint.Value.r, tint.Value.g, tint.Value.b) : new Vector3(-1f, -1f, -1f) });
        }

        // Whether a given effect name may be played from a routed message.
        internal static bool Approved(string name)
        {
            return FxRules.Approved(name, new[] { VolatileEffect.ExplosionFx(), ShockDot.FlashFx(), ToxicVisual.ApprovedCloud() });
        }

        static void OnFx(long sender, Vector3 pos, string name, float scale, Vector3 tint)
        {
            try
            {
                if (float.IsNaN(scale) || float.IsInfinity(scale)) return;
                // NaN and infinity are rejected before clamping, because Mathf.Clamp does not turn
                // NaN into a bound.
                scale = Mathf.Clamp(scale, 0.05f, 10f);
                // A client only ever plays a handful a second. A faster stream is a peer forcing effects.
                if (Time.unscaledTime - _winStart > 1f) { _winStart = Time.unscaledTime; _winCount = 0; }
                // The count is taken before the approval check, so refused names also use up the
                // 40-a-second window.
                if (++_winCount > 40) { RefusedCount++; return; }
                float alpha = 1f;
                float life = 6f;
                // The name is split at the first pipe, so the approval check below sees only the
                // bare prefab name and never the suffix. If the alpha fails to parse, TryParse
                // leaves it at 0 and the tint comes out fully transparent.
                int sep = name.IndexOf('|');
                if (sep >= 0)
                {
                    string[] parts = name.Substring(sep + 1).Split('|');
                    float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out alpha);
                    // A life that fails to parse, or is NaN, keeps the default of 6 s. Any other is
                    // clamped to 0.3–6 s, so a message cannot keep an effect alive longer than a
                    // local default.
                    if (parts.Length > 1 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out life)) life = float.IsNaN(life) ? 6f : Mathf.Clamp(life, 0.3f, 6f);
                    name = name.Substring(0, sep);
                }
                if (!Approved(name))
                {
                    RefusedCount++;
                    // Only the first refusal is logged, and the name is cut to 60 characters so a
                    // long name cannot flood the log.
                    if (!_refusedLogged) { _refusedLogged = true; Plugin.Log.LogWarning("Effects: refused an effect message naming '" + (name.Length > 60 ? name.Substring(0, 60) : name) + "' (not one of this mod's effects)"); }
                    return;
                }
                ShownCount++;
                // A negative x in the tint is the marker for no tint, as Broadcast sends it.
                SpawnLocal(pos, name, scale, life, tint.x < 0f ? (Color?)null : new Color(tint.x, tint.y, tint.z, alpha));
            }
            catch (Exception e)
            {
                // Only the first failure is logged. The same flag is shared with Recolor's
                // warning, so whichever fails first is the one reported.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Effects: could not show '" + name + "': " + e.Message); }
            }
        }

        // Plays an effect locally. Nothing is shown on a dedicated server or farther than 120 m
        // from the local player.
        //
        // silent builds the effect with its ZSFX and AudioSource components disabled; gain scales
        // the volume. A warning flash gets its own, shorter sound gap.
        public static GameObject SpawnLocal(Vector3 pos, string name, float scale, float life,
            Color? tint = null, bool silent = false, float gain = 1f, bool warning = false)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return null;
            var player = Player.m_localPlayer;
            // With no local player yet, the distance check is skipped and the effect still plays.
            if (player != null && (player.transform.position - pos).sqrMagnitude > 120f * 120f) return null;
            // Reduce flashing: a flash plays at most once every 1.5 s, and dimmed.
            if (Plugin.ReduceFlashing != null && Plugin.ReduceFlashing.Value
                && FxRules.SameName(name, ShockDot.FlashFx()))
            {
                float realT = Time.unscaledTime;
                // Real time is used, so the pause menu or a changed time scale does not change the
                // gap. The timestamp is only moved when a flash passes, so a steady stream of
                // blocked flashes never pushes the gap further out.
                if (!FlashRules.Allow(realT, _lastFlash, FlashRules.ReducedGap)) return null;
                _lastFlash = realT;
                if (tint.HasValue)
                {
                    Color c = tint.Value;
                    // The dimming only touches a tint. An untinted flash passes the gap check but
                    // keeps its full brightness.
                    c.a *= FlashRules.ReducedAlpha;
                    tint = c;
                }
            }
            bool isFlash = FxRules.SameName(name, ShockDot.FlashFx());
            if (!silent && isFlash)
            {
                // Flashes close together share one sound; the flashes that went unheard in between
                // are counted so the next sound can be weighted by the crowd.
                float realT = Time.unscaledTime;
                if (warning)
                {
                    // Warning flashes have their own clock, so they are not hushed by ordinary
                    // flashes, and ordinary flashes are not hushed by them.
                    if (FlashRules.Allow(realT, _lastWarnSound, SoundRules.WarnSoundGap)) _lastWarnSound = realT;
                    else silent = true;
                }
                else
                {
                    // The crowd count includes the flash that finally gets the sound, and it is
                    // reset only when a sound plays.
                    _flashCrowd++;
                    if (FlashRules.Allow(realT, _lastFlashSound, SoundRules.FlashSoundGap))
                    {
                        _lastFlashSound = realT;
                        // The 0.6 lowers every flash sound, and CrowdGain then weights it by the
                        // number of flashes heard and unheard since the last sound.
                        gain *= SoundRules.FlashGain * SoundRules.CrowdGain(_flashCrowd);
                        _flashCrowd = 0;
                    }
                    else
                    {
                        silent = true;
                    }
                }
            }
            var scene = ZNetScene.instance;
            var prefab = scene != null ? scene.GetPrefab(name) : null;
            // The sound gaps above have already been used up when the prefab is missing, so that
            // flash still counts against the next one's timing.
            if (prefab == null) return null;

            if (FxRules.SameName(name, VolatileEffect.ExplosionFx()))
            {
                // The cached copy, with its lights and particles trimmed.
                var blast = SpawnCached(prefab, name, pos, scale, life, tint, silent, gain, false,
                    maxLive: 0, maxLights: BlastLights, maxParticles: BlastParticles);
                // The blast sound is played separately and only when the effect is not silent.
                // SpawnCached is given silent so the template copy adds no sound of its own.
                if (!silent) VolatileEffect.PlayBlastSound(pos, scale);
                return blast;
            }
            return Build(prefab, name, pos, scale, life, tint, silent, gain, false);
        }

        // Cached effect templates: the first spawn of each effect builds a template the cleanup,
        // tint and light trimming have already run on, and every later spawn of that key
        // instantiates the template instead.
        //
        // maxLive caps the concurrent effects spawned through the cache.
        static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
        static float _lastFlash = -1f;
        static float _lastFlashSound = -1f;
        static float _lastWarnSound = -1f;

        static readonly List<GameObject> LiveSparks = new List<GameObject>();

        // Effect names whose sound sources were already reported, so each is logged once.
        static readonly HashSet<string> _soundLogged = new HashSet<string>();
        static string TemplateKey(string name, Color? tint, int lights, int maxParticles)
        {
            // Each colour channel is bucketed into 16 steps, so tints that differ only slightly
            // share a template. Example: r 0.50 and r 0.52 both give 7.
            return name + "|" + (tint.HasValue
                ? ((int)(tint.Value.r * 15)) + "." + ((int)(tint.Value.g * 15)) + "." + ((int)(tint.Value.b * 15))
                + "." + ((int)(tint.Value.a * 15)) : "-")
                // The colour settings are applied while a template is built, so a template has to be
                // rebuilt when they change rather than served from the copy made before.
                + "|" + lights + "|" + maxParticles + "|" + (Plugin.VfxSaturation != null
                    ? ((int)(Plugin.VfxSaturation.Value * 20)) + "." + ((int)(Plugin.VfxBrightness.Value * 20))
                        + "." + ((int)(Plugin.VfxOpacity.Value * 20)) : "");
        }
        // maxLights trims the template's lights to at most that many, and maxParticles caps each
        // emitter's particle count.
        static GameObject Template(GameObject prefab, string key, Color? tint, int maxLights, int maxParticles)
        {
            GameObject template;
            // A template destroyed by a scene unload reads as null in Unity, so it is rebuilt
            // rather than returned.
            if (Templates.TryGetValue(key, out template) && template != null) return template;
            // Past 80 templates the whole cache is thrown out rather than trimmed one by one.
            // Copies already spawned are separate instances and are not affected.
            if (Templates.Count > 80)
            {
                foreach (var t in Templates.Values) if (t != null) UnityEngine.Object.Destroy(t);
                Templates.Clear();
            }
            template = Clean(prefab);
            var lights = template.GetComponentsInChildren<Light>(true);
            // DestroyImmediate is needed because Instantiate copies the template straight
            // afterwards. A deferred Destroy would still let the lights be copied into the spawn.
            for (int i = Mathf.Max(0, maxLights); i < lights.Length; i++) UnityEngine.Object.DestroyImmediate(lights[i]);
            foreach (var ps in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Hierarchy scaling lets the transform scale made at spawn time resize the
                // particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                if (maxParticles > 0 && main.maxParticles > maxParticles) main.maxParticles = maxParticles;
            }
            // The colour settings are applied here, which is why they are part of TemplateKey.
            if (tint.HasValue) FxPlayer.Recolor(template, tint.Value, adjust: true);
            FxLite.Trim(template, 0, false, true, false);
            Templates[key] = template;
            return template;
        }

        public static void Prewarm(string name, Color? tint, int lights, int maxParticles = BlastParticles)
        {
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                var scene = ZNetScene.instance;
                var prefab = scene != null && !string.IsNullOrEmpty(name) ? scene.GetPrefab(name) : null;
                if (prefab != null) Template(prefab, TemplateKey(name, tint, lights, maxParticles), tint, lights, maxParticles);
            }
            catch (Exception e) { Safe.Err("Effect prewarm", e); }
        }

        internal const int BlastLights = 2;
        internal const int BlastParticles = 400;
        public static GameObject SpawnCached(GameObject prefab, string name, Vector3 pos, float scale, float life,
            Color? tint, bool silent, float gain, bool warning, int maxLive, int maxLights, int maxParticles)
        {
            try
            {
                if (prefab == null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return null;
                var player = Player.m_localPlayer;
                if (player != null && (player.transform.position - pos).sqrMagnitude > 120f * 120f) return null;
                // The same reduce-flashing gap and dimming as SpawnLocal.
                bool isFlash = FxRules.SameName(prefab.name, ShockDot.FlashFx());
                if (isFlash && Plugin.ReduceFlashing != null && Plugin.ReduceFlashing.Value)
                {
                    float realT = Time.unscaledTime;
                    if (!FlashRules.Allow(realT, _lastFlash, FlashRules.ReducedGap)) return null;
                    _lastFlash = realT;
                    if (tint.HasValue)
                    {
                        Color c = tint.Value;
                        c.a *= FlashRules.ReducedAlpha;
                        tint = c;
                    }
                }
                if (maxLive > 0)
                {
                    // At the cap nothing more spawns; from three live copies on they carry no light.
                    LiveSparks.RemoveAll(g => g == null);
                    if (LiveSparks.Count >= maxLive) return null;
                    // The light limit changes the key, so lightless copies come from a template of
                    // their own.
                    if (LiveSparks.Count >= 3) maxLights = 0;
                }
                if (!silent && (warning || isFlash))
                {
                    float realT = Time.unscaledTime;
                    if (warning)
                    {
                        if (FlashRules.Allow(realT, _lastWarnSound, SoundRules.WarnSoundGap)) _lastWarnSound = realT;
                        else silent = true;
                    }
                    else if (!FlashRules.Allow(realT, _lastFlashSound, SoundRules.FlashSoundGap)) silent = true;
                    else _lastFlashSound = realT;
                }
                // The template sits under an inactive holder, so the copy stays hidden until
                // SetActive below.
                var go = UnityEngine.Object.Instantiate(Template(prefab, TemplateKey(name, tint, maxLights, maxParticles), tint, maxLights, maxParticles));
                // Unparenting moves the copy out from under the inactive holder. SetActive(true)
                // further down then actually shows it.
                go.transform.SetParent(null, false);
                go.transform.position = pos;
                go.transform.rotation = Quaternion.identity;
                if (scale > 0f && !Mathf.Approximately(scale, 1f))
                {
                    go.transform.localScale *= scale;
                    // Light range does not follow the transform scale, so it is scaled by hand.
                    foreach (var l in go.GetComponentsInChildren<Light>(true)) l.range *= scale;
                }
                if (!silent) TameAudio(go, name, SoundRules.Loud(scale) * Mathf.Max(0f, gain), true, 0f);
                else
                {
                    Strip<ZSFX>(go);
                    foreach (var s in go.GetComponentsInChildren<AudioSource>(true)) { s.playOnAwake = false; s.enabled = false; }
                }
                go.SetActive(true);
                // TimedDestruction was stripped in Clean, so this is the only thing that removes
                // the copy. The 0.3 s floor keeps a zero or negative life from removing it at
                // once.
                UnityEngine.Object.Destroy(go, Mathf.Max(0.3f, life));
                if (maxLive > 0) LiveSparks.Add(go);
                return go;
            }
            catch (Exception e) { Safe.Err("Effect cached spawn", e); return null; }
        }

        // Plays a prefab at a spot as a one-shot effect, for a local player within 60 m.
        public static GameObject SpawnPrefab(GameObject prefab, Vector3 pos, float life = 4f,
            float gain = 1f, float pitch = 1f, float near = 0f)
        {
            if (prefab == null || ZNet.instance != null && ZNet.instance.IsDedicated()) return null;
            var player = Player.m_localPlayer;
            if (player != null && (player.transform.position - pos).sqrMagnitude > 60f * 60f) return null;
            // SpawnPrefab always passes oneShot true, so its looping sounds are made to play once.
            return Build(prefab, prefab.name, pos, 1f, life, null, false, gain, true, pitch, near);
        }

        static GameObject Build(GameObject prefab, string name, Vector3 pos, float scale, float life,
            Color? tint, bool silent, float gain, bool oneShot, float pitch = 1f, float near = 0f)
        {
            var go = Clean(prefab);
            go.transform.SetParent(null, false);
            go.transform.position = pos;
            // An effect stands upright whatever orientation its prefab was saved with.
            go.transform.rotation = Quaternion.identity;
            if (scale > 0f && !Mathf.Approximately(scale, 1f))
            {
                go.transform.localScale *= scale;
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                foreach (var l in go.GetComponentsInChildren<Light>(true)) l.range *= scale;
            }
            if (tint.HasValue) Recolor(go, tint.Value);
            // With a life under 3 s, looping emitters are made to play once, so they do not
            // restart just before the copy is destroyed.
            if (life < 3f) foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.loop = false;
            }

            FxLite.Trim(go, 0, false, true, false);
            // A sound that loops is also stopped from looping when the life is short, for the same
            // reason.
            if (!silent) TameAudio(go, name, SoundRules.Loud(scale) * Mathf.Max(0f, gain), life < 3f || oneShot, near);
            if (!silent && !Mathf.Approximately(pitch, 1f))
            {
                // ZSFX picks its pitch once, in Awake, so its range is shifted as well as the
                // sources' own pitch being set.
                foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
                {
                    // The original range is multiplied, so a pitch of 0.5 halves both ends of the
                    // range.
                    z.m_minPitch *= pitch;
                    z.m_maxPitch *= pitch;
                }
                foreach (var s in go.GetComponentsInChildren<AudioSource>(true))
                {
                    if (s == null) continue;
                    s.pitch = pitch;
                }
            }
            // A silent effect has its sound components taken away entirely.
            if (silent)
            {
                // ZSFX is destroyed outright, because it could otherwise play or re-enable sounds
                // in Awake once the copy is activated.
                Strip<ZSFX>(go);
                foreach (var s in go.GetComponentsInChildren<AudioSource>(true)) { s.playOnAwake = false; s.enabled = false; }
            }

            go.SetActive(true);
            UnityEngine.Object.Destroy(go, Mathf.Max(0.3f, life));
            return go;
        }

        static void TameAudio(GameObject go, string name, float gain, bool oneShot, float near = 0f)
        {
            try
            {
                var sources = go.GetComponentsInChildren<AudioSource>(true);
                // HashSet.Add returns true only the first time, so each effect name is logged once
                // per session.
                bool log = _soundLogged.Add(name);
                var shown = log ? new List<string>() : null;
                foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
                {
                    // The volume is reduced before Awake runs, because ZSFX picks its volume from
                    // this range at that point.
                    z.m_minVol = SoundRules.Gain(z.m_minVol, gain);
                    z.m_maxVol = SoundRules.Gain(z.m_maxVol, gain);
                }
                foreach (var s in sources)
                {
                    if (s == null) continue;
                    if (log) shown.Add((s.clip != null ? s.clip.name : "no clip") + (s.loop ? " loop" : "")
                        + " blend " + s.spatialBlend.ToString("0.0") + " reach " + s.maxDistance.ToString("0")
                        + (s.GetComponent<ZSFX>() != null ? " zsfx" : ""));
                    s.volume = SoundRules.Gain(s.volume, gain);
                    if (oneShot) s.loop = false;
                    // A sound is placed in the world, so it fades with distance.
                    if (s.spatialBlend < 0.5f) s.spatialBlend = 1f;
                    // The minimum distance is only ever raised, never lowered below what the
                    // prefab sets.
                    if (near > s.minDistance) s.minDistance = near;
                    // The maximum distance is derived from the minimum distance, so it is set
                    // after any change to the minimum.
                    s.maxDistance = SoundRules.Reach(s.maxDistance, s.minDistance);
                }
                if (log) Plugin.Log.LogInfo("Effect sound: '" + name + "' has " + sources.Length
                    + " sound source(s)" + (sources.Length > 0 ? ": " + string.Join("; ", shown.ToArray()) : ""));
            }
            catch (Exception e) { Safe.Err("Effect sound", e); }
        }

        // An inactive copy of a prefab under a hidden holder, with every component that would
        // deal damage, move, time itself out or network taken off.
        public static GameObject Clean(GameObject prefab)
        {
            // The holder is inactive, so clones under it never run Awake until they are moved out
            // and activated.
            if (_holder == null)
            {
                _holder = new GameObject("MutagenicWilds_fxholder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            var go = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            // The clone is kept inactive while its components are stripped, so none of them start
            // running first.
            go.SetActive(false);
            Strip<Aoe>(go);
            Strip<Projectile>(go);
            Strip<TimedDestruction>(go);
            Strip<ZSyncTransform>(go);
            Strip<ZSyncAnimation>(go);
            // The ZNetView is stripped last, after the components that may depend on it have
            // already been removed.
            Strip<ZNetView>(go);
            return go;
        }

        public static void Strip<T>(GameObject go) where T : Component
        {
            foreach (var c in go.GetComponentsInChildren<T>(true)) UnityEngine.Object.DestroyImmediate(c);
        }

        // Applies the saturation, brightness and opacity settings to a colour.
        public static Color Adjust(Color c)
        {
            if (Plugin.VfxSaturation == null) return c;
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // The settings are clamped to 0–1, so they can only reduce saturation, brightness and
            // opacity, never raise them.
            s *= Mathf.Clamp01(Plugin.VfxSaturation.Value);
            v *= Mathf.Clamp01(Plugin.VfxBrightness.Value);
            var adjusted = Color.HSVToRGB(h, s, v);
            adjusted.a = c.a * Mathf.Clamp01(Plugin.VfxOpacity.Value);
            return adjusted;
        }

        // Repaints an effect in a colour: its particle colours, its renderers' materials and its
        // lights. Anything under a NoRecolour keeps its own colours.
        public static void Recolor(GameObject go, Color col, HashSet<int> done = null, bool adjust = true)
        {
            try
            {
                if (adjust) col = Adjust(col);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // GetComponentInParent checks the object itself as well as its parents, so a
                    // NoRecolour on the emitter counts too.
                    if (ps.GetComponentInParent<NoRecolour>() != null) continue;
                    var main = ps.main;
                    main.startColor = Recolored(main.startColor, col, keepFade: false);
                    var cl = ps.colorOverLifetime;
                    if (cl.enabled) cl.color = Recolored(cl.color, col, keepFade: true);
                    var cs = ps.colorBySpeed;
                    if (cs.enabled) cs.color = Recolored(cs.color, col, keepFade: true);
                    var tr = ps.trails;
                    if (tr.enabled)
                    {
                        tr.colorOverLifetime = Recolored(tr.colorOverLifetime, col, keepFade: true);
                        tr.colorOverTrail = Recolored(tr.colorOverTrail, col, keepFade: true);
                    }
                }

                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    Visuals.RecolourMaterials(r, col, done, false, false);

                // A light takes the colour at full alpha; a translucent tint dims it instead.
                foreach (var l in go.GetComponentsInChildren<Light>(true))
                {
                    if (l.GetComponentInParent<NoRecolour>() != null) continue;
                    l.color = new Color(col.r, col.g, col.b, 1f);
                    // Example: a tint with alpha 0.5 halves the light's intensity.
                    if (col.a < 0.999f) l.intensity *= col.a;
                }
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Effects: recolour failed: " + e.Message); }
            }
        }
        static GradientAlphaKey[] Faded(GradientAlphaKey[] keys, float factor)
        {
            // The array is copied, so the original gradient's keys are left unchanged.
            var result = (GradientAlphaKey[])keys.Clone();
            for (int i = 0; i < result.Length; i++) result[i].alpha *= factor;
            return result;
        }
        static ParticleSystem.MinMaxGradient Recolored(ParticleSystem.MinMaxGradient old, Color col, bool keepFade)
        {
            switch (old.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.TwoGradients:
                    var source = old.mode == ParticleSystemGradientMode.Gradient ? old.gradient : old.gradientMax;
                    var g = new Gradient();
                    // Only the colour is replaced. The alpha curve, and so the fade, is kept and
                    // scaled by the tint's alpha.
                    g.SetKeys(new[] { new GradientColorKey(col, 0f), new GradientColorKey(col, 1f) },
                              Faded(source != null ? source.alphaKeys : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }, col.a));
                    return new ParticleSystem.MinMaxGradient(g);
                case ParticleSystemGradientMode.TwoColors:
                    var c = col;
                    // Both ends collapse to a single colour, and the alpha is taken from the max
                    // end.
                    c.a = old.colorMax.a * col.a;
                    return new ParticleSystem.MinMaxGradient(c);
                case ParticleSystemGradientMode.RandomColor:
                    var random = old.gradient;
                    var rg = new Gradient();
                    rg.SetKeys(new[] { new GradientColorKey(col, 0f), new GradientColorKey(col, 1f) },
                               Faded(random != null ? random.alphaKeys : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }, col.a));
                    return new ParticleSystem.MinMaxGradient(rg);
                default:
                    var c2 = col;
                    c2.a = old.color.a * col.a;
                    return new ParticleSystem.MinMaxGradient(c2);
            }
        }

        static readonly string[] Wanted = { "explosion", "explo", "bomb", "blast", "boom", "burst" };

        // The blast effect wanted: the configured one if it exists, else the shortest matching
        // name, preferring fx_ and vfx_ prefabs. The result is cached, and the candidates are
        // written to the log so they can be checked against what this install has.
        public static string ResolveExplosion(string configured, ref string cache)
        {
            // An empty string in the cache means an earlier search found nothing, so a failed
            // search is not repeated.
            if (cache != null) return cache.Length > 0 ? cache : null;
            var scene = ZNetScene.instance;
            if (scene == null) return null;
            if (!string.IsNullOrEmpty(configured))
            {
                if (scene.GetPrefab(configured) != null) { cache = configured; return cache; }
                Plugin.Log.LogWarning("Volatile: blast effect '" + configured + "' not found, searching by name instead");
            }
            var found = Find(Wanted).ToList();
            var pack = found.Where(n => n.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)).ToList();
            // Ties in length keep Find's alphabetical order, so the same install always gets the
            // same choice.
            string explosion = (pack.Count > 0 ? pack : found).OrderBy(n => n.Length).FirstOrDefault();
            cache = explosion ?? "";
            Plugin.Log.LogInfo("Volatile: blast effect = '" + (explosion ?? "(none found)")
                + "'. Candidates: " + string.Join(", ", found.Take(25).ToArray()));
            return explosion;
        }

        // Every prefab whose name contains any of the words, ordered by name.
        public static IEnumerable<string> Find(params string[] words)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return new string[0];
            var ws = words.Select(w => w.ToLowerInvariant()).ToArray();
            return scene.m_prefabs
                .Where(p => p != null && ws.Any(w => p.name.ToLowerInvariant().Contains(w)))
                .Select(p => p.name).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        }
    }

    internal static class FxNet
    {
        static readonly List<long> Targets = new List<long>();

        // Sends one routed message: on the server, to every ready peer within range of the effect
        // (and to the server's own player unless it is dedicated); otherwise, or when the peers
        // cannot be picked, to everybody.
        public static void Send(Vector3 pos, float range, string rpc, params object[] args)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            var net = ZNet.instance;
            // A client, or a failure to pick targets, sends the message to everybody instead.
            // Range is then enforced only by the receiver's 120 m check.
            if (net == null || !net.IsServer() || !PickTargets(net, pos, range))
            {
                routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpc, args);
                return;
            }
            for (int i = 0; i < Targets.Count; i++) routed.InvokeRoutedRPC(Targets[i], rpc, args);
        }

        static bool PickTargets(ZNet net, Vector3 pos, float range)
        {
            Targets.Clear();
            try
            {
                float maxSq = range * range;
                var peers = net.GetPeers();
                if (peers == null) return false;
                for (int i = 0; i < peers.Count; i++)
                {
                    var peer = peers[i];
                    if (peer == null || !peer.IsReady()) continue;
                    // The reference position is the peer's reported position, not necessarily
                    // where its player stands.
                    if ((peer.GetRefPos() - pos).sqrMagnitude > maxSq) continue;
                    Targets.Add(peer.m_uid);
                }
                // A server that is not dedicated has its own player to show the effect to.
                if (!net.IsDedicated()) Targets.Add(ZDOMan.GetSessionID());
                return true;
            }
            catch (Exception e)
            {
                Safe.Err("FxNet.PickTargets", e);
                // The list is cleared so that Send never sends to a list that was only partly
                // filled.
                Targets.Clear();
                return false;
            }
        }
    }
}
