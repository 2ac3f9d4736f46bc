using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace MutagenicWilds
{
    /// <summary>
    /// One elemental condition over a wild creature: fire, frost, lightning, poison or spirit.
    ///
    /// It reuses the game's own <see cref="StatusEffect"/> graphics rather than drawing a blaze of
    /// its own. A fire body also warms a player standing at it, plays a campfire loop, and is a
    /// fire area that other creatures avoid.
    /// </summary>
    public class FireBody : MonoBehaviour
    {
        static GameObject _holder;
        public bool weapon;
        Character _c;
        GameObject _root;
        const float BlendShare = 0.55f;
        int _fails;
        float _next;
        ParticleSystem[] _ps;
        GameObject[] _burnInst;
        EffectList.EffectData[] _burnData;
        Light[] _lights;
        float[] _lightRange;
        GameObject _area;
        static int _live;
        bool _counted;
        Renderer[] _view;
        float[] _baseRate;
        float _flashNext;
        float _weaponLook;
        static bool _surveyed;
        static bool _spiritLogged;
        float _warmNext;
        AudioSource _sfx;
        static int _areaLogs;

        public string kind = "fire";
        float _height = 1f;
        float _width = 1f;
        float _depth = 1f;
        float _kBody = 1f;
        float _fs = 1f;
        float _appliedK = -1f;
        float _lod = -1f;
        bool _lightsOn = true;
        Renderer[] _weapon = new Renderer[0];
        int _sfxWant = -1;
        int _sfxClip = -1;

        /// <summary>
        /// Each distinct warning is logged once per session.
        /// </summary>
        static readonly HashSet<string> _warnedSet = new HashSet<string>();
        static readonly HashSet<string> _seen = new HashSet<string>();
        static readonly string[] SfxPrefabs = { "fire_pit", "hearth", "bonfire" };
        static readonly string[] SfxNames = { "campfire", "hearth", "bonfire" };
        static readonly float[] SfxFrom = { 0f, 1.7f, 3.6f };
        static readonly AudioClip[] SfxClip = new AudioClip[3];
        static readonly float[] SfxVol = new float[3];
        static readonly float[] SfxMin = new float[3];
        static readonly float[] SfxMax = new float[3];
        static readonly AudioMixerGroup[] SfxMix = new AudioMixerGroup[3];
        static readonly bool[] SfxTried = new bool[3];

        static void Warn(string m)
        {
            if (_warnedSet.Add(m)) Plugin.Log.LogWarning("Elemental look: " + m);
        }

        static void EnsureHolder()
        {
            if (_holder == null)
            {
                _holder = new GameObject("MutagenicWilds_firebody_holder");
                // The holder stays inactive forever; copies only wake once they are moved under a
                // body.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
        }

        /// <summary>
        /// Weapon copies never warm, scare or make a sound, even when their kind is fire.
        /// </summary>
        bool Fire => kind == "fire" && !weapon;

        public static bool HasLook(Character c)
        {
            if (c == null) return false;
            // Unity's null check, so a destroyed component that is still in the list is not
            // counted.
            foreach (FireBody d in c.GetComponents<FireBody>())
                if (d != null) return true;
            return c.GetComponent<WeaponFx>() != null;
        }

        public static int Live => _live;

        /// <summary>Measures the creature's height, width and depth from its collider.</summary>
        void MeasureHeight()
        {
            try
            {
                Collider col = GetComponent<Collider>() ?? GetComponentInChildren<Collider>();
                float h = col != null ? col.bounds.size.y : 0f;
                // A missing or flat collider falls back to the character's radius, with the scale
                // floored at 0.3 so a tiny scale cannot shrink it to nothing.
                if (h < 0.2f && _c != null)
                    h = _c.GetRadius() * 2f * Mathf.Max(0.3f, transform.lossyScale.x);
                // All three sizes are kept between 0.2 and 12 m, which bounds the warmth, area and
                // sound choices that read them.
                _height = Mathf.Clamp(h, 0.2f, 12f);
                float w = col != null ? col.bounds.size.x : _height * 0.5f;
                float d = col != null ? col.bounds.size.z : _height * 0.5f;
                _width = Mathf.Clamp(w, 0.2f, 12f);
                _depth = Mathf.Clamp(d, 0.2f, 12f);
            }
            catch (Exception ex) { Safe.Err(ex); }
        }

        // A lightning weapon plays a short flash on the weapon every 0.35 to 0.55 seconds, using
        // the game's own effect and following the hand that holds it.
        void LightningWeapon()
        {
            if (_c == null) _c = GetComponent<Character>();
            if (_c == null || _c.IsDead() || MimicEffect.IsHidden(_c) || Time.time < _flashNext) return;
            _flashNext = Time.time + UnityEngine.Random.Range(WeaponFxRules.BurstGapMin, WeaponFxRules.BurstGapMax);
            // Bring it near the player and no further. Flashing around every named creature in the
            // world that carries a hot weapon is not a thing anyone sees or needs, so those that are
            // nowhere near the player are left to go on without one.
            {
                Player lp = Player.m_localPlayer;
                // 3600 is 60 m squared. Without a local player there is no distance check, and the
                // flash always plays.
                if (lp != null && (lp.transform.position - transform.position).sqrMagnitude > 3600f) return;
            }
            // The weapon's bounds change whenever a mod re-rigs it, so work it out again now and then
            // instead of reusing the bounds taken on the first frame.
            if (_weapon == null || _weapon.Length == 0 || Time.time >= _weaponLook || WeaponLocator.Stale(_weapon))
            {
                FindWeapon();
                _weaponLook = Time.time + 3f;
            }
            Vector3 head; float longest;
            // With no visible weapon piece, the next call looks for the weapon again instead of
            // waiting three seconds.
            if (!WeaponBounds(out head, out longest)) { _weaponLook = 0f; return; }
            string prefab = ShockDot.FlashFx();
            // An empty prefab name means no flash is available, so nothing is spawned.
            if (prefab.Length == 0) return;
            Color c = ElementalEffect.ColourOf("lightning"); c.a = 0.8f;
            GameObject flash = FxPlayer.SpawnLocal(head, prefab,
                Mathf.Clamp(longest * 0.3f, 0.1f, 1.5f) * Mathf.Max(0.05f, Plugin.Cfg.EffectFloat("elemental", "fireScale", 1f)),
                WeaponFxRules.BurstLife, c, false);
            StickToWeapon(flash);
        }

        void StickToWeapon(GameObject go)
        {
            if (go == null || _weapon == null || _weapon.Length == 0) return;
            try
            {
                // On the hand if it can be found there, not on the weapon's mesh. The arc is
                // anchored at the bottom of its own effect, and parenting that to the weapon
                // put the bottom of the sheet at the middle of the blade, with the top hanging
                // off the end.
                Transform anchor = WeaponLocator.HandOf(_c);
                // Falls back to the first live weapon renderer when no hand is found.
                for (int i = 0; anchor == null && i < _weapon.Length; i++)
                    if (_weapon[i] != null) anchor = _weapon[i].transform;
                if (anchor == null) return;
                // World position is kept, so the flash stays where it was spawned at the weapon
                // head, now moving with the hand.
                go.transform.SetParent(anchor, true);
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    // Particles already simulating in world space would trail behind a swinging
                    // hand; in local space they move with it.
                    if (m.simulationSpace == ParticleSystemSimulationSpace.World)
                        m.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
            }
            catch (Exception ex) { Safe.Err("Lightning weapon follow", ex); }
        }

        void Update()
        {
            if (weapon && kind == "lightning") { LightningWeapon(); return; }
            // Fire warmth is checked every frame rather than on the body's slower follow, so a
            // player standing at it does not feel the heat arrive in steps a second apart.
            if (Fire) WarmNearbyPlayer();
            // Between the once-a-second checks, only the position is kept up; the full rebuild,
            // scale and level-of-detail pass runs at most once a second.
            if (Time.time < _next && _root != null) { Follow(); return; }
            _next = Time.time + 1f;
            if (_c == null) _c = GetComponent<Character>();
            bool want = _c != null && !_c.IsDead() && !MimicEffect.IsHidden(_c);
            // Past the effect range from the player its drawn parts are dropped.
            Player lp = Player.m_localPlayer;
            float dist = lp != null ? (lp.transform.position - transform.position).magnitude : 0f;
            // A share of zero means the creature is beyond the effect range, so it is handled like
            // a dead or hidden one.
            if (want && LodRules.Share(dist) <= 0f) want = false;
            if (!want) { Drop(); return; }
            if (_root == null && !Build())
            {
                // After five failed builds the component turns itself off. OnDisable then drops
                // whatever was made, and nothing retries until the component is enabled again.
                if (++_fails >= 5) enabled = false;   // the game effect is not there: stop trying
                return;
            }
            MeasureHeight();
            Rescale();
            ApplyLod(dist);
            Follow();
            KeepBurning();
            if (Fire) { KeepArea(); KeepSound(); }
        }

        /// <summary>
        /// Keeps this body in proportion to the creature under it. The body is read off the
        /// creature's real size, set back to the effect's own size and set again, so it always
        /// holds that creature's size rather than a multiple that has quietly become larger.
        /// </summary>
        void Rescale()
        {
            if (_c == null) return;
            float cs = 1f;
            try
            {
                ZNetView z = GetComponent<ZNetView>();
                if (z != null && z.IsValid()) cs = Mathf.Max(0.1f, StatMods.Read(z.GetZDO()).size);
            }
            catch (Exception ex) { Safe.Err("FireBody rescale", ex); }
            // The size stat is floored at 0.1 so a zero or missing value cannot collapse the body
            // to nothing.
            float reach = Mathf.Max(0.2f, _c.GetRadius() * 2f) * cs;
            // The size is read off the creature's width and its height: the geometric mean of the
            // two, scaled down by a share, so neither the reach nor the height sets it on its own.
            float k = Mathf.Sqrt(reach * Mathf.Max(0.2f, _height)) * BlendShare;
            _fs = Mathf.Max(0.05f, Plugin.Cfg.EffectFloat("elemental", "fireScale", 1f));
            // Worked example: radius 0.5 gives a reach of 1.0 at size 1, and a height of 2 gives
            // sqrt(1 * 2) * 0.55 = 0.78. The smaller value, 0.78, is used and then multiplied by
            // the config scale. The Min keeps a tall, thin creature's fire no wider than the
            // creature itself.
            _kBody = Mathf.Min(reach, k) * _fs;
            // The renderers of the creature itself (everything but its copy of the fire), so it can
            // tell whether the creature is on screen this frame.
            _view = BodyRenderers();
            ApplyScale(_kBody);
        }

        /// <summary>
        /// Applies the game's own fire effect at a size, by uniform scale, which changes the size and
        /// nothing in what it looks like.
        /// </summary>
        void ApplyScale(float k)
        {
            // Skips a rescale when the new size is within 3% of the last one applied. For example,
            // with 1.00 applied, 1.02 is skipped and 1.04 is applied. A negative _appliedK always
            // forces the next call through.
            if (_appliedK > 0f && Mathf.Abs(k - _appliedK) < 0.03f * _appliedK) return;
            _appliedK = k;
            if (_burnInst != null)
            {
                for (int i = 0; i < _burnInst.Length; i++)
                    if (_burnInst[i] != null)
                        _burnInst[i].transform.localScale = _burnData[i].m_scale
                            ? new Vector3(k, k, k) : _burnData[i].m_prefab.transform.localScale;
            }
            if (_lights != null)
                for (int i = 0; i < _lights.Length; i++)
                    if (_lights[i] != null)
                        // a little less than the body, on the same volume as the rest of the scale
                        _lights[i].range = _lightRange[i] * Mathf.Clamp(Mathf.Sqrt(k), 0.5f, 3f);
        }

        /// <summary>
        /// Keeps the far case cheap without making far-away creatures pop.
        /// </summary>
        void ApplyLod(float dist)
        {
            float share = LodRules.Share(dist);
            bool light = LodRules.LightsOn(dist);

            if (_lights != null && light != _lightsOn)
            {
                _lightsOn = light;
                for (int i = 0; i < _lights.Length; i++)
                    if (_lights[i] != null) _lights[i].enabled = light;
            }

            if (_ps == null || _baseRate == null) return;
            if (_lod >= 0f && !LodRules.Changed(_lod, share)) return;
            _lod = share;
            SetRates(share);
        }

        void SetRates(float share)
        {
            if (_ps == null || _baseRate == null) return;
            for (int i = 0; i < _ps.Length && i < _baseRate.Length; i++)
            {
                ParticleSystem p = _ps[i];
                if (p == null) continue;
                var em = p.emission;
                // Never lower than 2% of the base rate, so a far creature keeps a thin fire and
                // never jumps from none to some.
                em.rateOverTimeMultiplier = _baseRate[i] * Mathf.Max(0.02f, share);
            }
        }

        void TakeRates()
        {
            _baseRate = new float[_ps.Length];
            for (int i = 0; i < _ps.Length; i++)
                _baseRate[i] = _ps[i] != null ? _ps[i].emission.rateOverTimeMultiplier : 0f;
        }

        void Follow()
        {
            if (_root == null || _c == null) return;
            // Hidden while none of the creature's own meshes are on screen, which saves drawing
            // flames nobody can see.
            if (!OnScreen()) { SetShown(false); return; }
            Vector3 p = _c.GetCenterPoint();
            SetShown(true);
            // Yaw only, so the fire stays upright when the creature pitches or rolls.
            _root.transform.SetPositionAndRotation(p, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
        }

        /// <summary>
        /// The creature's own visible parts. Those inside the look's own copy of the fire and smoke
        /// are left out, so the copy cannot hold the effect on after the creature itself has gone
        /// from the screen.
        /// </summary>
        Renderer[] BodyRenderers()
        {
            try
            {
                List<Renderer> keep = new List<Renderer>(8);
                Renderer[] all = GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    Renderer r = all[i];
                    if (r == null) continue;
                    // Skinned and mesh renderers only: particles and trails read isVisible too,
                    // and a creature should not stay lit because some of its own fire does.
                    if (!(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                    // The body's own copies are left out even though they are parented elsewhere,
                    // in case the root ever hangs under the creature.
                    if (_root != null && r.transform.IsChildOf(_root.transform)) continue;
                    keep.Add(r);
                }
                // An empty result is returned as null, which OnScreen reads as always visible.
                return keep.Count > 0 ? keep.ToArray() : null;
            }
            catch (Exception ex) { Safe.Err("FireBody:renderers", ex); return null; }
        }

        bool OnScreen()
        {
            Renderer[] ls = _view;
            // With no renderers to ask, the creature is treated as visible, so the look is never
            // hidden for lack of data.
            if (ls == null || ls.Length == 0) return true;   // none kept back: do not think it is hidden
            for (int i = 0; i < ls.Length; i++)
            {
                Renderer r = ls[i];
                if (r != null && r.isVisible) return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the look's own flames and smoke off and back on, keeping <see cref="_root"/>.
        /// </summary>
        void SetShown(bool on)
        {
            if (_root != null && _root.activeSelf != on) _root.SetActive(on);
        }

        bool Build()
        {
            try
            {
                List<EffectList.EffectData> found = Choose(kind);
                if (found.Count == 0)
                {
                    Warn("the game has no " + kind + " effect to show on a creature");
                    return false;
                }
                _root = new GameObject("MutagenicWilds_firebody");
                _burnData = found.ToArray();
                _burnInst = new GameObject[_burnData.Length];
                MakeBurn();
                _ps = _root.GetComponentsInChildren<ParticleSystem>(true);
                if (_ps.Length == 0)
                {
                    // A copy with no particles shows nothing, so the whole build is undone and
                    // counted as a failure.
                    UnityEngine.Object.Destroy(_root);
                    _root = null;
                    Warn("the game's Burning effects have no flames");
                    return false;
                }
                _lights = _root.GetComponentsInChildren<Light>(true);
                _lightRange = new float[_lights.Length];
                for (int i = 0; i < _lights.Length; i++) _lightRange[i] = _lights[i].range;
                TakeRates();
                // Cleared so the first ApplyLod and ApplyScale after a build always apply.
                _lod = -1f;
                _appliedK = -1f;
                _lightsOn = true;
                // _counted keeps Live from counting one body twice across rebuilds; Drop is the
                // only place that takes it back.
                if (!_counted) { _counted = true; _live++; }
                if (Fire) MakeArea();
                return true;
            }
            catch (Exception ex)
            {
                Warn("the game's Burning effect failed: " + ex.GetType().Name + ": " + ex.Message);
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                return false;
            }
        }

        static string Describe(EffectList.EffectData[] list)
        {
            List<string> parts = new List<string>();
            foreach (EffectList.EffectData d in list)
            {
                if (d == null) continue;
                parts.Add((d.m_prefab != null ? d.m_prefab.name : "(none)") + "[variant " + d.m_variant
                    + (d.m_enabled ? "" : ", off") + "]");
            }
            return string.Join(", ", parts.ToArray());
        }

        internal static List<EffectList.EffectData> Choose(string kind)
        {
            List<EffectList.EffectData> found = new List<EffectList.EffectData>();
            ObjectDB db = ObjectDB.instance;
            if (db == null) return found;
            // Keys are tried in order, and the first key that yields at least one wanted effect
            // wins. Poison and spirit end on Burning's coloured variants.
            string[] order = kind == "frost" ? new[] { "Frost", "Freezing", "Cold" }
                : kind == "lightning" ? new[] { "Lightning", "Shock" }
                : kind == "poison" ? new[] { "Poison", "Burning" }
                : kind == "spirit" ? new[] { "Spirit", "Burning" }
                : new[] { "Burning" };
            // The whole ObjectDB is worth one line in the log, once: there is no other way to
            // see which StatusEffects this game has an effect to show at all.
            if (!_surveyed && kind != "fire")
            {
                _surveyed = true;
                try
                {
                    List<string> all = new List<string>();
                    foreach (StatusEffect s in db.m_StatusEffects)
                    {
                        if (s == null || s.m_startEffects == null || s.m_startEffects.m_effectPrefabs == null
                            || s.m_startEffects.m_effectPrefabs.Length == 0) continue;
                        string nm = s.name.ToLowerInvariant();
                        if (nm.Contains("frost") || nm.Contains("cold") || nm.Contains("freez")
                            || nm.Contains("light") || nm.Contains("shock") || nm.Contains("poison")
                            || nm.Contains("spirit") || nm.Contains("burn") || nm.Contains("ice")
                            || nm.Contains("wet") || nm.Contains("smoke"))
                            all.Add(s.name + ": " + Describe(s.m_startEffects.m_effectPrefabs));
                    }
                    Plugin.Log.LogInfo("Element looks: status effects with a visual: " + (all.Count == 0 ? "(none)" : string.Join(" | ", all.ToArray())));
                }
                catch (Exception sx) { Plugin.Log.LogWarning("Element looks: could not list the status effects: " + sx.Message); }
            }
            foreach (string key in order)
            {
                StatusEffect se = db.GetStatusEffect(key.GetStableHashCode());
                EffectList.EffectData[] eff = se != null && se.m_startEffects != null
                    ? se.m_startEffects.m_effectPrefabs : null;
                if (eff == null || eff.Length == 0) continue;
                if (_seen.Add(kind + "/" + key))
                    Plugin.Log.LogInfo("Element look (" + kind + "): '" + key + "' shows " + Describe(eff));
                // Variants are per effect: Burning has 1 for a blue spirit and 2 for green poison
                // as well as 0 for plain fire.
                foreach (EffectList.EffectData d in eff)
                {
                    if (d == null || d.m_prefab == null || !d.m_enabled) continue;
                    string name = d.m_prefab.name.ToLowerInvariant();
                    bool wanted;
                    // Outside Burning, only the base variant (0 or lower) is taken, so one status
                    // does not bring in all its variants.
                    if (key != "Burning") wanted = d.m_variant <= 0;
                    else if (kind == "fire") wanted = d.m_variant <= 0;
                    else if (kind == "spirit") wanted = d.m_variant == 1 || name.Contains("blue") || name.Contains("spirit");
                    else wanted = d.m_variant == 2 || name.Contains("green") || name.Contains("poison");
                    if (wanted) found.Add(d);
                }
                // Only the fire falls back to whatever the effect carries: a frost must never come
                // out as fire.
                if (found.Count == 0 && kind == "fire")
                    foreach (EffectList.EffectData d in eff)
                        if (d != null && d.m_prefab != null && d.m_enabled) { found.Add(d); break; }
                if (found.Count > 0)
                {
                    if (_seen.Add(kind + "/used"))
                        Plugin.Log.LogInfo("Element look (" + kind + "): using " + Describe(found.ToArray()));
                    return found;
                }
            }
            // An empty list here means no key matched; Build warns and fails on it.
            return found;
        }

        /// <summary>Take the spirit look out of the lines.</summary>
        /// <remarks>
        /// Stretched particles, trails and systems named like lines or streams are removed from the
        /// copy, so what is left is light and smoke that follow the creature and keep its size.
        /// </remarks>
        static void LinesOut(GameObject go)
        {
            try
            {
                List<string> had = new List<string>();
                foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer rr = p.GetComponent<ParticleSystemRenderer>();
                    bool stretch = rr != null && rr.renderMode == ParticleSystemRenderMode.Stretch;
                    bool trails = p.trails.enabled;
                    string nm = p.name.ToLowerInvariant();
                    bool named = nm.Contains("line") || nm.Contains("streak") || nm.Contains("trail")
                        || nm.Contains("ribbon") || nm.Contains("stream") || nm.Contains("flow");
                    had.Add(p.name + " [" + (rr != null ? rr.renderMode.ToString() : "no renderer")
                        + (trails ? ", trails" : "") + ", max " + p.main.maxParticles
                        + (p.main.loop ? ", loop" : "") + "]" + (stretch || trails || named ? " REMOVED" : ""));
                    // Stretched, trailing or line-named systems are removed outright rather than
                    // hidden.
                    if (stretch || trails || named)
                    {
                        // Removed at once, so the copy never draws a frame with them.
                        if (rr != null) UnityEngine.Object.DestroyImmediate(rr);
                        UnityEngine.Object.DestroyImmediate(p);
                    }
                }
                // Only the first spirit copy is logged, to keep the log to one line.
                if (!_spiritLogged)
                {
                    _spiritLogged = true;
                    Plugin.Log.LogInfo("Element look (spirit): " + go.name + " is made of " + string.Join(" | ", had.ToArray()));
                }
            }
            catch (Exception ex) { Warn("could not take the lines out of the spirit effect: " + ex.GetType().Name + ": " + ex.Message); }
        }

        void MakeBurn()
        {
            EnsureHolder();
            for (int i = 0; i < _burnData.Length; i++)
            {
                if (_burnInst[i] != null) continue;
                EffectList.EffectData d = _burnData[i];
                // Made under the inactive holder so none of the prefab's behaviours wake (Awake,
                // OnEnable) before they are stripped below.
                GameObject go = UnityEngine.Object.Instantiate(d.m_prefab, _holder.transform);
                go.name = d.m_prefab.name;
                // The copy is made under an inactive holder, and every behaviour the game's effect
                // carries is stripped before it wakes, so only its particles, lights and audio
                // remain.
                for (int pass = 0; pass < 4; pass++)
                {
                    MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(true);
                    for (int j = 0; j < all.Length; j++)
                        if (all[j] != null) UnityEngine.Object.DestroyImmediate(all[j]);
                }
                // anything still networked cannot ride here: one instance is keyed by id and must be
                // the one object in this scene
                if (go.GetComponentInChildren<ZNetView>(true) != null)
                {
                    UnityEngine.Object.DestroyImmediate(go);
                    Warn("could not strip the networking from " + d.m_prefab.name + ", so it is not used");
                    continue;
                }
                foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
                    a.enabled = false;
                // Moved under the body only after stripping, because the root is active and would
                // wake whatever was still on the copy.
                go.transform.SetParent(_root.transform, false);
                go.transform.localPosition = Vector3.zero;
                // Keep the prefab's own rotation and size; the body's scale is applied later.
                go.transform.localRotation = d.m_prefab.transform.localRotation;
                go.transform.localScale = d.m_prefab.transform.localScale;
                // The spirit look loses its stretched and trailing systems.
                if (kind == "spirit") LinesOut(go);
                // Flames and light are the point of this effect, so only runaway counts are cut.
                FxLite.Trim(go, 150, false, true, false);
                // The copy first runs here, fully stripped, already placed and sized.
                go.SetActive(true);
                _burnInst[i] = go;
            }
        }

        // ----- the element playing on the creature's own weapon ---------------------------------

        /// <summary>Finds the weapon the creature is holding.</summary>
        void FindWeapon()
        {
            _weapon = WeaponLocator.Find(_c);
        }

        /// <summary>Where on the weapon to play a spectacular, and how large it is.</summary>
        /// <remarks>Every piece shown, not one mesh and not the mesh holder's bounds: those take
        /// in whatever else hangs there as well as the weapon itself.</remarks>
        bool WeaponBounds(out Vector3 centre, out float longest)
        {
            centre = Vector3.zero; longest = 0f;
            bool any = false;
            Bounds b = default(Bounds);
            for (int i = 0; i < _weapon.Length; i++)
            {
                Renderer r = _weapon[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any) return false;
            centre = b.center;
            longest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            return true;
        }

        /// <summary>Keeps the body alive, and keeps its particles going once they are made.</summary>
        /// <remarks>
        /// A burst emits once and lives a few seconds, so any copy that has worn off is replaced,
        /// and looping systems that stopped are played again, for as long as the look holds.
        /// </remarks>
        void KeepBurning()
        {
            if (_burnInst == null || _root == null || !_root.activeSelf) return;
            bool any = false;
            for (int i = 0; i < _burnInst.Length; i++)
            {
                // An empty slot also triggers a refill.
                if (_burnInst[i] == null) { any = true; continue; }
                bool alive = false;
                foreach (ParticleSystem p in _ps)
                    if (p != null && p.transform.IsChildOf(_burnInst[i].transform))
                    {
                        // A one-shot system that has finished is dead. A looping one counts as
                        // alive even when stopped, because it is played again below.
                        if (!p.IsAlive(true) && !p.main.loop) continue;
                        alive = true; break;
                    }
                // Destroy takes effect at the end of the frame, so the slot is cleared now to let
                // MakeBurn fill it in the same call.
                if (!alive) { UnityEngine.Object.Destroy(_burnInst[i]); _burnInst[i] = null; any = true; }
            }
            if (any)
            {
                // rebuild everything only when one had to be replaced; the other frames must not
                // keep adding finished bursts
                MakeBurn();
                _ps = _root.GetComponentsInChildren<ParticleSystem>(true);
                TakeRates();
                // New copies arrive at the prefab's own scale, so the cached size is cleared to
                // make Rescale apply the body size to them again.
                _appliedK = -1f;
                _lights = _root.GetComponentsInChildren<Light>(true);
                _lightRange = new float[_lights.Length];
                for (int j = 0; j < _lights.Length; j++) _lightRange[j] = _lights[j].range;
                // TakeRates has just stored the full rates, so the distance share already in force
                // is laid on again instead of waiting for the share to change.
                if (_lod >= 0f) SetRates(_lod);
                Rescale();
            }
            // Looping systems that were stopped (for example, while the root was hidden) are
            // restarted here.
            foreach (ParticleSystem p in _ps)
                if (p != null && !p.isPlaying && p.main.loop) p.Play();
        }

        /// <summary>
        /// Warms the local player standing near a fire creature.
        /// </summary>
        void WarmNearbyPlayer()
        {
            if (Time.time < _warmNext) return;
            _warmNext = Time.time + 0.2f;
            Player p = Player.m_localPlayer;
            if (p == null || _c == null || _c.IsDead() || p.IsDead()) return;
            if (MimicEffect.IsHidden(_c)) return;
            // A config value under 0.5 turns warmth off; the check is made every 0.2 s, not every
            // frame.
            if (Plugin.Cfg.EffectFloat("elemental", "fireWarms", 1f) < 0.5f) return;
            Vector3 from = p.transform.position, to = _c.transform.position;
            float dx = from.x - to.x, dz = from.z - to.z;
            // Distance across the ground, the two heights, the body's height and half its footprint.
            if (!FireRules.Warms(Mathf.Sqrt(dx * dx + dz * dz), from.y, to.y, _height,
                    0.5f * Mathf.Max(_width, _depth))) return;
            FireWarmth.Warm(p, transform.position);
        }

        // ----- the creature's own fire sound --------------------------------

        static bool LoadSfx(int cls)
        {
            // Each sound class is loaded once. A missing ZNetScene leaves it untried, so a later
            // call tries again.
            if (SfxTried[cls]) return SfxClip[cls] != null;
            ZNetScene zns = ZNetScene.instance;
            if (zns == null) return false;
            SfxTried[cls] = true;
            try
            {
                GameObject pf = zns.GetPrefab(SfxPrefabs[cls]);
                if (pf == null) { Plugin.Log.LogInfo("Fire Elemental sound: no '" + SfxPrefabs[cls] + "' prefab to take the " + SfxNames[cls] + " sound from"); return false; }
                List<string> seen = new List<string>();
                foreach (AudioSource s in pf.GetComponentsInChildren<AudioSource>(true))
                {
                    AudioClip clip = s.clip;
                    float vol = s.volume;
                    ZSFX z = s.GetComponent<ZSFX>();
                    // A campfire's own flame sound is in ZSFX, with the AudioSource carrying no clip
                    // in the prefab, so its ZSFX field is read by name alongside the source itself.
                    if (z != null)
                    {
                        FieldInfo fc = typeof(ZSFX).GetField("m_audioClips");
                        AudioClip[] cl = fc != null ? fc.GetValue(z) as AudioClip[] : null;
                        // The source's own clip is preferred; the ZSFX list is used only when the
                        // source carries none.
                        if (clip == null && cl != null && cl.Length > 0) clip = cl[0];
                        FieldInfo fv = typeof(ZSFX).GetField("m_maxVol");
                        if (fv != null) { try { vol = Convert.ToSingle(fv.GetValue(z)); } catch (Exception ex) { Safe.Err(ex); } }
                    }
                    seen.Add(s.name + (s.loop ? " (loop)" : "") + (clip != null ? " [" + clip.name + "]" : " [no clip]"));
                    // Only a looping source with a clip can carry a continuous fire sound;
                    // one-shot sources are passed over.
                    if (clip == null || !s.loop) continue;
                    SfxClip[cls] = clip;
                    SfxVol[cls] = Mathf.Clamp(vol, 0.05f, 1.0f);
                    SfxMin[cls] = Mathf.Max(1f, s.minDistance);
                    // The far distance is kept at least 1 m beyond the near one, so the linear
                    // fade set later always has a span.
                    SfxMax[cls] = Mathf.Max(s.minDistance + 1f, s.maxDistance);
                    SfxMix[cls] = s.outputAudioMixerGroup;
                    Plugin.Log.LogInfo("Fire Elemental sound: " + SfxNames[cls] + " sound = '" + clip.name + "' from " + pf.name + "/" + s.name
                        + " (volume " + vol.ToString("0.00") + ", reach " + s.minDistance.ToString("0") + " to " + s.maxDistance.ToString("0") + " m)");
                    return true;
                }
                Plugin.Log.LogInfo("Fire Elemental sound: no looping sound found on '" + pf.name + "' (" + string.Join(", ", seen.ToArray()) + ")");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Fire Elemental sound: " + ex.GetType().Name + ": " + ex.Message); }
            return false;
        }

        /// <summary>Keeps this body's own loop sound playing, at one quality for its whole size.</summary>
        /// <remarks>
        /// Bodies under 1.7 m tall draw from the fire pit's loop, up to 3.6 m from the hearth's,
        /// and taller from the bonfire's. Only the volume follows the config.
        /// </remarks>
        void KeepSound()
        {
            if (_root == null) return;
            float vol = Mathf.Clamp01(Plugin.Cfg.EffectFloat("elemental", "fireSound", 0.35f));
            // A near-zero volume removes the source instead of playing it silently.
            if (vol <= 0.001f) { StopSound(); return; }
            // The current class is passed in only while a source exists; after StopSound the
            // choice starts fresh.
            int want = FireSoundRules.Want(_height, SfxFrom, _sfx != null ? _sfxWant : -1);
            int cls = FireSoundRules.Nearest(want, SfxFrom.Length, (int i) => LoadSfx(i));
            if (cls < 0 || SfxClip[cls] == null) return;
            // When the size class and the clip both hold, only the volume follows the config, and
            // the loop is not restarted.
            if (_sfx != null && want == _sfxWant && cls == _sfxClip)
            {
                _sfx.volume = SfxVol[cls] * vol;
                if (!_sfx.isPlaying && _sfx.isActiveAndEnabled) _sfx.Play();
                return;
            }
            StopSound();
            try
            {
                GameObject go = new GameObject("MutagenicWilds_firesound");
                // Parented to the root, so it follows the body and is destroyed along with it in
                // Drop.
                go.transform.SetParent(_root.transform, false);
                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = SfxClip[cls];
                src.loop = true;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.dopplerLevel = 0f;
                // Linear rolloff, so the sound fades out by its maximum distance instead of carrying
                // at full volume inside a large minimum.
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = SfxMin[cls];
                // Capped at 25 m so the loop stays beside the creature and is not carried across
                // the whole forest.
                src.maxDistance = Mathf.Min(SfxMax[cls], 25f);
                src.outputAudioMixerGroup = SfxMix[cls];
                src.volume = SfxVol[cls] * vol;
                // a random start, so that clusters of creatures do not all beat together
                src.time = UnityEngine.Random.value * Mathf.Max(0.1f, SfxClip[cls].length - 0.1f);
                src.Play();
                _sfx = src;
                _sfxWant = want;
                _sfxClip = cls;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Fire Elemental sound: could not play it: " + ex.GetType().Name + ": " + ex.Message); }
        }

        void StopSound()
        {
            if (_sfx != null) UnityEngine.Object.Destroy(_sfx.gameObject);
            _sfx = null; _sfxWant = -1; _sfxClip = -1;
        }

        /// <summary>A trigger that marks the creature as a fire, which the game's own creatures avoid.</summary>
        /// <remarks>
        /// It is a fire effect area on the character trigger layer with no status effect of its
        /// own, so others keep away from it without taking fire damage from it.
        /// </remarks>
        void MakeArea()
        {
            try
            {
                // A body makes at most one area, and none while the scare option is turned off.
                if (_area != null || Plugin.Cfg.EffectFloat("elemental", "fireScares", 1f) < 0.5f) return;
                _area = new GameObject("pm_firearea");
                _area.transform.SetParent(transform, false);
                int layer = LayerMask.NameToLayer("character_trigger");
                // Without that layer the area stays on the default layer, and the log below says
                // so.
                if (layer >= 0) _area.layer = layer;
                // Only the first three areas are logged.
                if (_areaLogs++ < 3)
                    Plugin.Log.LogInfo("Fire Elemental: scare area made on layer " + (layer >= 0 ? "character_trigger" : "(character_trigger not found: default)") + " for " + name);
                SphereCollider col = _area.AddComponent<SphereCollider>();
                col.isTrigger = true;
                EffectArea ea = _area.AddComponent<EffectArea>();
                ea.m_type = EffectArea.Type.Fire;
                // An empty status name gives the area its fire type for avoidance but no effect to
                // apply.
                ea.m_statusEffect = "";   // avoided, but not made to take fire damage
            }
            catch (Exception ex)
            {
                Warn("could not make the creature a fire for others to avoid: " + ex.GetType().Name + ": " + ex.Message);
                if (_area != null) UnityEngine.Object.Destroy(_area);
                _area = null;
            }
        }

        void KeepArea()
        {
            if (_area == null) return;
            SphereCollider col = _area.GetComponent<SphereCollider>();
            if (col == null) return;
            // the body's own footprint plus a margin, centred halfway up the body, in the
            // creature's local scale
            float want = Mathf.Max(1.5f, 0.5f * Mathf.Max(_width, _depth) + 1.5f);
            // The radius is divided by the largest lossy scale, so the world size holds under a
            // scaled creature. For example, a 3 m deep body gives 0.5 * 3 + 1.5 = 3 m; at scale 2
            // that is a local radius of 1.5.
            float ls = Mathf.Max(0.01f, Mathf.Max(transform.lossyScale.x, Mathf.Max(transform.lossyScale.y, transform.lossyScale.z)));
            col.radius = want / ls;
            _area.transform.localPosition = new Vector3(0f, _height * 0.5f / ls, 0f);
        }

        void Drop()
        {
            if (_counted) { _counted = false; _live--; }
            _ps = null; _lights = null; _baseRate = null;
            // The sound object sits under the root and is destroyed with it, so only the reference
            // is cleared here.
            _sfx = null; _sfxWant = -1; _sfxClip = -1;
            if (_root != null) { UnityEngine.Object.Destroy(_root); _root = null; }
            // the area goes with the flames
            if (_area != null) { UnityEngine.Object.Destroy(_area); _area = null; }
            _burnInst = null;
        }

        /// <summary>
        /// Destroy and disable both clear everything, so a re-enabled body rebuilds from scratch on
        /// its next check.
        /// </summary>
        void OnDestroy() => Drop();
        void OnDisable() => Drop();
    }
}
