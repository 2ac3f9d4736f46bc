using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    public static class RadiatingEffect
    {
        public const string Id = "radiating";

        const string KLast = "pm_rad_last";
        public const float WaveSeconds = 1f;
        /// <summary>
        /// Must stay equal to KLast: the aura reads this key to spot a strike.
        /// </summary>
        public const string KLastTick = "pm_rad_last";
        /// <summary>
        /// Keyed by prefab name, so the first instance measured decides for all mobs of that prefab
        /// for the rest of the session.
        /// </summary>
        static readonly Dictionary<string, float> _attack = new Dictionary<string, float>();

        static float F(string key, float fallback) => Plugin.Cfg.EffectFloat(Id, key, fallback);

        /// <summary>The strongest weapon damage the mob carries. Remembered per prefab.</summary>
        public static float BaseAttack(Character c)
        {
            string p = Utils.GetPrefabName(c.gameObject);
            if (_attack.TryGetValue(p, out float v)) return v;
            v = 0;
            if (c is Humanoid h)
                foreach (ItemDrop w in Weapons.Of(h))
                    if (w.m_itemData?.m_shared != null)
                        v = Mathf.Max(v, w.m_itemData.m_shared.m_damages.GetTotalDamage());
            _attack[p] = v;
            return v;
        }

        /// <summary>Damage at the centre. Scales with what the mob can do itself.</summary>
        public static float CentreDamage(Character c)
        {
            // With the defaults, a weapon total of 50 gives 1 × 50^0.6, about 10.5 at the centre,
            // never below 0.5.
            float power = F("attackScalingPower", 0.6f), atk = BaseAttack(c);
            if (power <= 0 || atk <= 0.01f) return F("damagePerTick", 3f);      // no weapon to measure: the fixed amount
            return Mathf.Max(0.5f, F("attackScalingMultiplier", 1f) * Mathf.Pow(atk, power));
        }

        /// <summary>Out to the wave's far edge.</summary>
        public static float Radius(Character c) => AuraSize.Radius(c, Id, 3.7f);

        public static void PeerTick(MobEntry e)
        {
            Character c = e.c;
            if (c == null || c.IsDead() || MimicEffect.IsHidden(c)) return;
            if (F("auraVisual", 1f) < 0.5f || ZNet.instance != null && ZNet.instance.IsDedicated()) return;   // no screen: no light ring
            if (c.GetComponent<RadiantAura>() == null) c.gameObject.AddComponent<RadiantAura>();
        }

        /// <summary>Once enough time has passed, a weak hit that spreads outwards.</summary>
        public static void Tick(MobEntry e)
        {
            Character c = e.c;
            if (c == null || c.IsDead()) return;

            ZDO z = e.nv.GetZDO();
            // An ooze radiates what it was given, not what its prefab gives.
            bool ooze = UndyingEffect.IsOozer(z);
            // An ooze's stored aura damage and radius win; the prefab's values are only the
            // fallback when none was stored.
            float amount = ooze ? z.GetFloat("pm_oz_aura", CentreDamage(c)) : CentreDamage(c);
            if (amount <= 0) return;

            long now = ZNet.instance.GetTime().Ticks;
            // The interval is floored at one second, then shortened by 200 ms so small timing
            // jitter between owner ticks does not skip a whole wave; with tickSeconds 2 a wave
            // fires at most every 1.8 s.
            long every = TimeSpan.FromSeconds(Mathf.Max(1f, F("tickSeconds", 2f))).Ticks - TimeSpan.FromMilliseconds(200).Ticks;
            if (now - z.GetLong(KLast, 0) < every) return;
            // This key is the same string as KLastTick, so writing the time here is also what
            // makes RadiantAura on every peer see a new tick and emit its visual wave.
            z.Set(KLast, now);

            c.StartCoroutine(Wave(c, e, ooze ? z.GetFloat("pm_oz_arad", Radius(c)) : Radius(c), amount));
        }

        /// <summary>Out from the centre: everything the wave reaches is hit once, less towards the
        /// edge (`edgeDamage`).</summary>
        static IEnumerator Wave(Character c, MobEntry e, float radius, float amount)
        {
            float speed = radius / WaveSeconds;
            var faction = c.GetFaction();
            float edge = Mathf.Clamp01(F("edgeDamage", 0.3f));
            var cand = new List<Character>();
            // Candidates are gathered once, 10 m beyond the radius, so targets moving in during
            // the one-second wave can still be hit.
            float gatherRadius = radius + 10f;
            foreach (Character o in Character.GetAllCharacters())
            {
                if (o == null || o == c || o.IsDead()) continue;
                if ((o.transform.position - c.transform.position).sqrMagnitude > gatherRadius * gatherRadius) continue;
                if (MimicEffect.IsHidden(o)) continue;                         // not until it stops being one
                // Same faction is spared unless the mob is Moronic.
                if (o.GetFaction() == faction && !e.Has(Mut.Moronic)) continue;
                if (e.VanillaCombat && CompanionEffect.OnPlayerSide(o)) continue;     // a mob knows one of its own
                cand.Add(o);
            }
            // The loop runs slightly past WaveSeconds so the front can still reach the edge on the
            // last frame, and stops early once every candidate is used up.
            for (float t = 0f; t <= WaveSeconds + 0.05f && cand.Count > 0; t += Time.deltaTime)
            {
                // Damage is only dealt while this peer owns the mob; if ownership moves mid-wave,
                // the rest of the wave is dropped.
                if (c == null || c.IsDead() || e.nv == null || !e.nv.IsValid() || !e.nv.IsOwner()) yield break;
                // The front starts 0.3 m out, matching the wave particles' emission radius, and
                // covers the radius in WaveSeconds.
                float at = 0.3f + speed * t;
                for (int i = cand.Count - 1; i >= 0; i--)
                {
                    Character v = cand[i];
                    if (v == null || v.IsDead()) { cand.RemoveAt(i); continue; }
                    // Height counts half, so a target a little above or below still falls inside
                    // the band.
                    Vector3 d = v.transform.position - c.transform.position; d.y *= 0.5f;
                    float dist = d.magnitude;
                    // Only targets within the 1.2 m band just behind the front are hit on this
                    // frame; anyone the front has passed but missed because of a long frame stays
                    // a candidate only while inside that band.
                    if (dist > radius || dist > at || dist < at - 1.2f) continue;
                    // Removed before the dodge and airborne checks, so someone rolling or jumping
                    // as the front passes escapes this wave entirely.
                    cand.RemoveAt(i);                                          // once each
                    if (v.IsDodgeInvincible() || Airborne(v)) continue;        // mid-roll, or in the air
                    // Damage falls linearly from full at the centre to edgeDamage at the rim; with
                    // 10 damage and edge 0.3, a target halfway out takes 6.5.
                    Hurt(c, e, v, amount * Mathf.Lerp(1f, edge, Mathf.Clamp01(dist / radius)));
                }
                yield return null;
            }
        }

        /// <summary>Not on the ground, not in water, not swimming and not flying on purpose.</summary>
        static bool Airborne(Character v)
        {
            // Any failure counts as grounded, so the hit still lands.
            try { return !v.IsOnGround() && !v.InWater() && !v.IsSwimming() && !v.m_flying; }
            catch (Exception) { return false; }
        }

        /// <summary>The blow itself. Nobody is knocked. Never from a mannequin, or from a friendly mob that is no companion.</summary>
        static void Hurt(Character c, MobEntry e, Character v, float amount)
        {
            if (e.Has(Mut.Mannequin) || e.Has(Mut.Friendly) && !e.IsCompanion) return;
            ZDO z = e.nv.GetZDO();
            var hd = new HitData();
            hd.m_attacker = z.m_uid;
            hd.m_toolTier = GlassCannonEffect.EffectMarker;
            hd.m_point = v.transform.position + Vector3.up;
            hd.m_dir = Vector3.up;
            // Zero push and stagger are what RadiationFlash.IsAuraHit checks to recognise this hit
            // on the player.
            hd.m_pushForce = 0f;
            hd.m_staggerMultiplier = 0f;

            string elem = ElementalEffect.Of(z);
            hd.m_damage.m_pierce = amount * 0.5f;                              // half pierce, the rest by the mob's element
            float rest = amount * 0.5f;
            switch (elem)
            {
                case "fire":      hd.m_damage.m_fire = rest; break;
                case "frost":     hd.m_damage.m_frost = rest; break;
                case "lightning": hd.m_damage.m_lightning = rest; break;
                case "poison":    hd.m_damage.m_poison = rest; break;
                case "spirit":    hd.m_damage.m_spirit = rest; break;
                default:          hd.m_damage.m_blunt = rest; break;
            }
            v.Damage(hd);
        }

        /// <summary>The mob's element colour, otherwise the configured tint.</summary>
        public static Color TintOf(Character c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            string elem = nv != null && nv.IsValid() ? ElementalEffect.Of(nv.GetZDO()) : "";
            // An empty element means none, so the configured tint is used.
            if (elem.Length == 0)
                return new Color(F("tintR", 0.8f), F("tintG", 0.42f), F("tintB", 0.74f));
            return AuraColour(elem);
        }

        /// <summary>The element's own colour for the picture.</summary>
        public static Color AuraColour(string kind)
        {
            switch (kind)
            {
                case "fire":      return new Color(1f, 0.22f, 0.04f);
                case "frost":     return new Color(0.15f, 0.5f, 1f);
                case "lightning": return new Color(1f, 0.9f, 0.15f);
                case "poison":    return new Color(0.4f, 0.95f, 0.1f);
                case "spirit":    return new Color(0.68f, 0.4f, 1f);
                default:          return ElementalEffect.ColourOf(kind);
            }
        }
    }

    /// <summary>The picture of it: a ring of particles at the mob's feet, and a wave of them
    /// on each strike.</summary>
    public class RadiantAura : MonoBehaviour
    {
        GameObject _root;
        ParticleSystem _ring, _wave;
        float _radius = -1f;
        Color _col = new Color(-1, 0, 0);
        long _lastTick;
        static bool _logged, _noMaterial;
        static Material _glow;
        static Texture2D _dot;
        Character _ch;
        ZNetView _nvw;
        float _nextLook;
        bool _hidden;
        float _cfgRadius;
        Color _cfgCol;

        /// <summary>One small, smooth blob, reused by every aura particle. Made here once.</summary>
        static internal Texture2D SoftDot()
        {
            // Shared by every aura; never destroyed here.
            if (_dot != null) return _dot;
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "pm_dot_pm", wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps each pixel to -1..1 from the texture centre, so the alpha reaches zero
                    // at the inscribed circle and the corners stay transparent.
                    float dx = (x - (n - 1) * 0.5f) / ((n - 1) * 0.5f), dy = (y - (n - 1) * 0.5f) / ((n - 1) * 0.5f);
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    a *= a;                                                    // bright in the middle, gone at the edge
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            return _dot = t;
        }

        /// <summary>The material the particles use, found once.</summary>
        internal static Material Glow()
        {
            // Once no material has been found, the search is never repeated.
            if (_glow != null || _noMaterial) return _glow;
            // 1) Unity's own sprite shader.
            try
            {
                Shader s = Shader.Find("Sprites/Default");
                if (s != null)
                {
                    _glow = new Material(s) { name = "pm_radiating_sprite" };
                    return _glow;
                }
            }
            catch (Exception ex) { Safe.Err(ex); }
            // 2) A particle effect prefab's own material: known to show something at least.
            var scene = ZNetScene.instance;
            foreach (string pre in new[] { "radiation", "vfx_Potion_eitr_minor", "fx_Fader_Fireball_hit" })
            {
                GameObject go = scene != null ? scene.GetPrefab(pre) : null;
                if (go == null) continue;
                foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (r.sharedMaterial != null) { _glow = r.sharedMaterial; return _glow; }
            }
            // 3) Or any particle system at all in the game.
            foreach (ParticleSystemRenderer r in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
                if (r != null && r.sharedMaterial != null) { _glow = r.sharedMaterial; return _glow; }

            _noMaterial = true;
            Plugin.Log.LogWarning("Radiating: no particle material found, so the aura has no picture");
            return null;
        }

        ParticleSystem MakeSystem(string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A new system starts playing with defaults; stopping and clearing first means nothing
            // shows before it is set up.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;          // always turned to the camera, so always visible
            r.sharedMaterial = mat;
            Visuals.RecolourMaterials(r, Color.white, null);
            try
            {
                // Reading material rather than sharedMaterial makes a per-renderer instance, so
                // the shared material found by Glow keeps its texture.
                Material m = r.material;                                 // a copy, so the texture below is this mob's alone
                if (m != null && m.HasProperty("_MainTex")) m.mainTexture = SoftDot();
            }
            catch (Exception ex) { Safe.Err(ex); }
            return ps;
        }

        void Build()
        {
            Material glow = Glow();
            if (glow == null) return;                                   // nothing visible to build it from

            _root = new GameObject("pm_radiating_aura");
            _root.transform.SetParent(transform, false);
            _root.transform.localPosition = new Vector3(0f, 0.15f, 0f);

            // The ring itself: particles kept on a flat circle, so it reads as a ring on the
            // ground rather than a sphere around the mob.
            _ring = MakeSystem("ring", glow);
            var main = _ring.main;
            main.loop = true; main.playOnAwake = true;
            main.startSpeed = 0f;
            main.startLifetime = 1.6f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.45f);
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 1500;
            var shape = _ring.shape;
            shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Circle;
            shape.rotation = new Vector3(90f, 0f, 0f);                   // circle flat on the ground plane
            shape.radiusThickness = 0.04f;                              // nearly the edge only: a line, not a disc
            shape.arc = 360f;
            var fade = _ring.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(grad);

            // Only on a tick's strike: a burst at the centre, racing out to the edge.
            _wave = MakeSystem("wave", glow);
            var wm = _wave.main;
            wm.loop = false; wm.playOnAwake = false;
            // Together with startSpeed from Configure, a particle dies just as it reaches the
            // radius.
            wm.startLifetime = RadiatingEffect.WaveSeconds;              // lives exactly as long as its speed gives it to reach the edge
            wm.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.7f);
            wm.gravityModifier = 0f;
            wm.simulationSpace = ParticleSystemSimulationSpace.Local;
            wm.maxParticles = 1500;
            var ws = _wave.shape;
            ws.enabled = true; ws.shapeType = ParticleSystemShapeType.Circle;
            ws.rotation = new Vector3(90f, 0f, 0f);
            ws.radius = 0.3f; ws.radiusThickness = 0f; ws.arc = 360f;
            var em = _wave.emission; em.enabled = false;                 // only Emit()ed, never itself
            var wfade = _wave.colorOverLifetime;
            wfade.enabled = true;
            var wgrad = new Gradient();
            wgrad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            wfade.color = new ParticleSystem.MinMaxGradient(wgrad);

            _root.AddComponent<NoRecolour>();                                   // life and hit flash leave this alone
            _ring.Play(); _wave.Play();
            if (!_logged) { _logged = true; Plugin.Log.LogInfo($"Radiating: aura built from particles (material '{glow.name}')"); }
        }

        void Configure(float radius, Color col)
        {
            // Counteract this mob's own scale, so the aura's size is not multiplied by it.
            Vector3 ls = transform.lossyScale;
            // Scales under 0.01 on an axis are left at 1, avoiding a huge or infinite inverse.
            _root.transform.localScale = new Vector3(ls.x > 0.01f ? 1f / ls.x : 1f,
                                                    ls.y > 0.01f ? 1f / ls.y : 1f,
                                                    ls.z > 0.01f ? 1f / ls.z : 1f);
            var shape = _ring.shape;
            shape.radius = radius;
            var em = _ring.emission;
            // For a 3.7 m radius the ring is about 23.2 m long, about 194 particles per lifetime,
            // so about 121 per second; at least 60.
            em.rateOverTime = Mathf.Max(60f, radius * 2f * Mathf.PI / 0.12f / 1.6f);   // ~one particle per 0.12 m of ring, lifetime 1.6 s
            float b = Mathf.Clamp01(Plugin.Cfg.EffectFloat("radiating", "auraBrightness", 0.85f));
            Color shown = FxPlayer.Adjust(new Color(col.r * b, col.g * b, col.b * b, 1f));
            // The ring shows at 85% of the wave's alpha.
            var main = _ring.main; main.startColor = new Color(shown.r, shown.g, shown.b, 0.85f * shown.a);
            var wm = _wave.main;
            wm.startSpeed = radius / RadiatingEffect.WaveSeconds;        // reaches the outer edge in WaveSeconds
            wm.startColor = new Color(shown.r, shown.g, shown.b, shown.a);
            _radius = radius; _col = col;
        }

        void Update()
        {
            if (_ch == null) { _ch = GetComponent<Character>(); _nvw = GetComponent<ZNetView>(); }
            Character c = _ch;
            if (Time.time >= _nextLook)
            {                                      // the mimic state and the config don't change every frame
                _nextLook = Time.time + 0.5f;
                _hidden = c != null && MimicEffect.IsHidden(c);
                if (c != null) { _cfgRadius = RadiatingEffect.Radius(c); _cfgCol = RadiatingEffect.TintOf(c); }
            }
            Player lp = Player.m_localPlayer;
            // Hidden as a mimic: shown again once it reveals itself.
            bool showIt = c != null && !c.IsDead() && !_hidden && lp != null
                       && (lp.transform.position - transform.position).sqrMagnitude < 60f * 60f;
            if (!showIt)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            // If no material exists the component turns itself off for good on this mob.
            if (_root == null) { Build(); if (_root == null) { enabled = false; return; } }
            else if (!_root.activeSelf) _root.SetActive(true);

            float radius = _cfgRadius;
            Color col = _cfgCol;
            // Small radius changes under 0.05 m do not reconfigure the systems.
            if (Mathf.Abs(radius - _radius) > 0.05f || col != _col) Configure(radius, col);

            ZNetView nvw = _nvw;
            if (nvw != null && nvw.IsValid())
            {
                long t = nvw.GetZDO().GetLong(RadiatingEffect.KLastTick, 0);
                if (t != _lastTick)
                {
                    // The first value seen only sets the baseline, so an old tick stored before
                    // the aura existed does not fire a wave; count is about one per 0.16 m of
                    // ring, kept between 80 and 700.
                    if (_lastTick != 0) _wave.Emit(Mathf.Clamp(Mathf.RoundToInt(radius * 2f * Mathf.PI / 0.16f), 80, 700));
                    _lastTick = t;
                }
            }
        }

        void OnDestroy()
        {
            if (_root != null) Destroy(_root);
        }
    }

    [HarmonyPatch(typeof(Hud), "DamageFlash")]
    static class RadiationFlashPatch
    {
        /// <summary>
        /// Both members are looked up by name; if either is absent the patch is not applied at all.
        /// </summary>
        static bool Prepare() => AccessTools.Method(typeof(Hud), "DamageFlash") != null
                              && AccessTools.Field(typeof(Hud), "m_damageScreen") != null;
        static void Postfix(Hud __instance)
        {
            if (!RadiationFlash.Soft) return;          // only the flash of an aura's hit is softened
            RadiationFlash.Soften(__instance);
        }
    }

    /// <summary>Softens the damage flash for an aura's hit: the damage screen's alpha is scaled by
    /// `flashStrength`.</summary>
    static class RadiationFlash
    {
        /// <summary>Set for the duration of one `Player.OnDamaged` whose hit is an aura's.</summary>
        public static bool Soft;

        public static bool IsAuraHit(HitData hit)
        {
            // Aura hits carry no push and no stagger; any hit with either is never treated as one.
            if (hit == null || hit.m_pushForce > 0.001f || hit.m_staggerMultiplier > 0.001f) return false;
            Character a = hit.GetAttacker();
            return a != null && MobRegistry.TryGet(a, out MobEntry m) && m.Has(Mut.Radiating);
        }

        static readonly FieldInfo FScreen = AccessTools.Field(typeof(Hud), "m_damageScreen");
        static PropertyInfo _color;

        public static void Soften(Hud hud)
        {
            try
            {
                object image = FScreen != null ? FScreen.GetValue(hud) : null;
                if (image == null) return;
                // The property is looked up on the runtime type of the screen and cached for all
                // later calls.
                if (_color == null) _color = image.GetType().GetProperty("color");
                if (_color == null) return;
                Color c = (Color)_color.GetValue(image, null);
                // Scales whatever alpha the flash just set; with the default 0.25 a full flash
                // shows at a quarter.
                c.a *= Mathf.Clamp01(Plugin.Cfg.EffectFloat("radiating", "flashStrength", 0.25f));
                _color.SetValue(image, c, null);
            }
            catch (Exception e) { Safe.Err(e); }
        }
    }

    /// <summary>Marks, for exactly the duration of one `OnDamaged`, whether the flash about to be drawn
    /// is an aura's.</summary>
    [HarmonyPatch(typeof(Player), "OnDamaged")]
    static class RadiationFlashMarkPatch
    {
        static bool Prepare() => AccessTools.Method(typeof(Player), "OnDamaged") != null;
        /// <summary>
        /// The flash is drawn inside OnDamaged, so the flag set here is in place when DamageFlash
        /// runs.
        /// </summary>
        static void Prefix(HitData hit) { RadiationFlash.Soft = RadiationFlash.IsAuraHit(hit); }
        /// <summary>
        /// A finalizer runs even if OnDamaged throws, so the flag never stays set for a later
        /// ordinary hit.
        /// </summary>
        static void Finalizer() { RadiationFlash.Soft = false; }
    }
}
