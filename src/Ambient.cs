/*
 * Gives mutated mobs a decorative idle look built from particles and a point light, and shows two
 * one-off network events as short particle bursts. Every frame, Update eases the light toward a
 * target and makes it breathe. Every 0.3 s it runs Tick, which reads the mob's registry entry and
 * network object, keeps one idle look alive within range and budget, drives the Volatile halo and
 * embers and the Mother halo and birth burst, and then hands the strongest glow to Glow. Emitters
 * are built on first use under a child root that cancels the creature's own scale. AmbientNet
 * sends the vampiric drain and alpha rally events through FxNet.Send, limits how often they are
 * sent, checks incoming events for distance, timing and a cap on live systems, and spawns particle
 * systems that destroy themselves.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Continuous idle look for mutated mobs. Hand-rolled particles only, no game effect prefab
    /// is ever borrowed. Decorative only: an effect must work even if this never attached.
    /// </summary>
    public class AmbientLook : MonoBehaviour
    {
        /// <summary>
        /// Halo, MotherHalo and Birth are slot numbers kept only in this class. Slots sizes the
        /// emitter array, so every slot number used here, including those from AmbientRules, must
        /// stay below 10.
        /// </summary>
        const int Halo = 7, MotherHalo = 8, Birth = 9, Slots = 10;

        /// <summary>
        /// _c and _nv are looked up on the first tick. _e is cached once the registry returns it
        /// and is never fetched again.
        /// </summary>
        Character _c; ZNetView _nv; MobEntry _e;
        /// <summary>
        /// _lightTarget is the intensity that Update eases toward. _breath is a phase in radians
        /// that keeps growing, and _breathHz, its rate, is set by the Mother pulse.
        /// </summary>
        GameObject _root; Light _light; float _lightTarget, _breathHz = 1f, _breath;
        /// <summary>
        /// One emitter per slot, built on demand by Get and then kept; an emitter whose build
        /// failed stays stored and is never rebuilt.
        /// </summary>
        readonly AmbientEmitter[] _em = new AmbientEmitter[Slots];
        /// <summary>
        /// _next limits Tick to one run per 0.3 s, _nextCfg limits the look-list rebuild to one per
        /// second, and _lastT is the time of the last position sample.
        /// </summary>
        float _next, _nextCfg, _lastT;
        Vector3 _lastPos; bool _moving, _gotPos;
        /// <summary>
        /// _looks holds the idle looks that are enabled in config; _now is that list filtered for
        /// the current tick.
        /// </summary>
        readonly List<int> _looks = new List<int>();
        readonly List<int> _now = new List<int>();
        /// <summary>
        /// _lastScale starts at -1 so the first Measure always runs.
        /// </summary>
        float _size = 1f, _height = 1.5f, _lastScale = -1f;
        /// <summary>
        /// A per-instance value from 0 to 999, passed to AmbientRules.Turn along with the time.
        /// </summary>
        int _seed;
        /// <summary>
        /// -1 stands for "no birth count seen yet" when it is passed to AmbientRules.Born.
        /// </summary>
        int _lastBorn = -1;
        /// <summary>
        /// Static and shared by every instance, so the first-build log line is written at most
        /// once.
        /// </summary>
        static bool _logged;

        bool _wantsIdle;
        public bool WantsIdle { get { return _wantsIdle; } }

        /// <summary>
        /// Returns true when the entry carries any of these eight mutations, and false for a null
        /// entry.
        /// </summary>
        public static bool Wants(MobEntry e)
        {
            return e != null && (e.Has(Mut.Friendly) || e.Has(Mut.Immortal) || e.Has(Mut.Drenching)
                || e.Has(Mut.Undying) || e.Has(Mut.Moronic) || e.Has(Mut.Relentless)
                || e.Has(Mut.Volatile) || e.Has(Mut.Mother));
        }

        /// <summary>
        /// A missing config entry counts as on.
        /// </summary>
        static bool Master { get { return Plugin.AmbientLooks == null || Plugin.AmbientLooks.Value; } }

        // default on for every new look; an off switch in config overrides it silently
        internal static bool On(string id)
        {
            // A null config turns every look off. The switch is read as a float, so any value
            // above 0.5 counts as on.
            return Plugin.Cfg != null && Plugin.Cfg.EffectFloat(id, "ambientLook", 1f) > 0.5f;
        }

        /// <summary>
        /// Reads the three channels from keys built as prefix plus R, G or B, for example
        /// "ambientR". Alpha is always 1, and callers set their own alpha afterwards.
        /// </summary>
        internal static Color Colour(string id, string prefix, Color def)
        {
            MutationConfig c = Plugin.Cfg;
            if (c == null) return def;
            return new Color(c.EffectFloat(id, prefix + "R", def.r), c.EffectFloat(id, prefix + "G", def.g),
                c.EffectFloat(id, prefix + "B", def.b), 1f);
        }

        void Awake()
        {
            // A random seed for this mob, after which the component joins the ambient budget.
            _seed = UnityEngine.Random.Range(0, 1000);
            AmbientBudget.Add(this);
        }

        void OnDestroy()
        {
            // The root owns every emitter and the light, so destroying it removes all of them at
            // once.
            AmbientBudget.Remove(this);
            if (_root != null) Destroy(_root);
        }

        /// <summary>
        /// A disabled component leaves the budget and rejoins it when it is enabled again.
        /// </summary>
        void OnDisable() { AmbientBudget.Remove(this); }
        void OnEnable() { AmbientBudget.Add(this); }

        void Update()
        {
            try
            {
                // Runs every frame, while Tick runs only every 0.3 s. The target swings by ±15% at
                // _breathHz, and the lerp factor is deltaTime × 6, about 0.1 per frame at 60 fps.
                if (_light != null && _light.enabled)
                {
                    // breathing must ease in and out, never pop at zero
                    _breath += UnityEngine.Time.deltaTime * _breathHz * 6.2832f;
                    float target = _lightTarget * (1f + 0.15f * Mathf.Sin(_breath));
                    _light.intensity = Mathf.Lerp(_light.intensity, target,
                        Mathf.Clamp01(UnityEngine.Time.deltaTime * 6f));
                    // The light is turned off only after it has faded below 0.02 with a near-zero
                    // target, so it fades out rather than cutting.
                    if (_lightTarget <= 0.01f && _light.intensity < 0.02f)
                    {
                        _light.enabled = false;
                    }
                }

                // Gates Tick to at most once every 0.3 s.
                if (UnityEngine.Time.time < _next) return;
                _next = UnityEngine.Time.time + 0.3f;
                Tick();
            }
            catch (Exception e)
            {
                // decorative only: back off for a while instead of failing every frame
                Safe.Err("Ambient look", e);
                _next = UnityEngine.Time.time + 5f;
            }
        }

        AmbientEmitter Get(int slot)
        {
            // A stored emitter is returned only while it reports Ok, and is never rebuilt after it
            // fails.
            AmbientEmitter e = _em[slot];
            if (e != null) return e.Ok ? e : null;
            // Makes sure the parent root exists before any emitter is created under it.
            Root();
            switch (slot)
            {
                case AmbientRules.Hearts: // friendly: hearts drifting up
                    e = new AmbientEmitter(_root.transform, "hearts", 1, 0.16f, 0.24f, 0.4f, 0.95f);
                    if (e.Ok) { e.Life(2.4f); e.Sphere(); e.Drift(0f, 0.55f, 0f, 0f); e.Fade(0.15f, 0.65f); }
                    break;
                case AmbientRules.Mist: // immortal: a faint aura
                    e = new AmbientEmitter(_root.transform, "mist", 0, 1f, 1.6f, 0.9f, 0.07f);
                    if (e.Ok) { e.Life(2.6f); e.FlatCircle(false); e.Drift(0f, 0.08f, 0f, 0f); e.Fade(0.3f, 0.6f); e.Grow(1.5f); }
                    break;
                case AmbientRules.Drips: // drenching: wet drips
                    e = new AmbientEmitter(_root.transform, "drips", 3, 0.09f, 0.13f, 0.45f, 0.55f);
                    if (e.Ok) { e.Life(0.85f); e.Gravity(0.7f); e.Sphere(); e.Fade(0.05f, 0.7f); }
                    break;
                case AmbientRules.Wisp: // undying: wisps rising
                    e = new AmbientEmitter(_root.transform, "wisp", 0, 0.5f, 0.8f, 0.35f, 0.5f);
                    if (e.Ok)
                    {
                        e.Life(3.2f); e.Sphere(); e.Drift(0f, 0.4f, 0f, 0f); e.Fade(0.3f, 0.55f); e.Grow(1.8f);
                        // The noise module is set directly on the underlying ParticleSystem, so
                        // the rising wisps wander.
                        var n = e.Ps.noise;
                        n.enabled = true; n.strength = 0.25f; n.frequency = 0.5f;
                        n.quality = ParticleSystemNoiseQuality.Low;
                    }
                    break;
                case AmbientRules.Stars: // moronic: little stars
                    e = new AmbientEmitter(_root.transform, "stars", 2, 0.17f, 0.21f, 0.45f, 1.1f);
                    if (e.Ok) { e.Life(2.4f); e.FlatCircle(true); e.Drift(0f, 0f, 0f, 2.5f); e.Fade(0.1f, 0.8f); }
                    break;
                case AmbientRules.Dust: // relentless: hoof dust, and only while moving (decided in Tick)
                    e = new AmbientEmitter(_root.transform, "dust", 0, 0.35f, 0.5f, 0.35f, 0.06f);
                    if (e.Ok) { e.Life(0.8f); e.Trail(0.25f); e.FlatCircle(false); e.Fade(0.15f, 0.5f); e.Grow(2.2f); }
                    break;
                case AmbientRules.Embers: // volatile embers, scaled with proximity and charge
                    e = new AmbientEmitter(_root.transform, "embers", 0, 0.06f, 0.1f, 0.4f, 0.6f);
                    if (e.Ok) { e.Life(2.0f); e.Sphere(); e.Drift(0f, 0.7f, 0f, 0f); e.Fade(0.1f, 0.6f); }
                    break;
                // Both halos share the same settings and differ only in their object name.
                case Halo: // volatile halo
                case MotherHalo: // mother halo
                    e = new AmbientEmitter(_root.transform, slot == Halo ? "volatile_halo" : "mother_halo",
                        0, 1.3f, 1.6f, 0f, 0.55f);
                    if (e.Ok) { e.Life(1.5f); e.NoShape(); e.Fade(0.45f, 0.55f); }
                    break;
                case Birth: // new-born sparkle, one burst on the born count rising
                    e = new AmbientEmitter(_root.transform, "birth", 1, 0.2f, 0.3f, 0.5f, 0.8f);
                    if (e.Ok) { e.Life(1.9f); e.Sphere(); e.Drift(0f, 0.8f, 0f, 0f); e.Fade(0.1f, 0.6f); }
                    break;
            }
            // The result is stored even when it is not Ok. An unknown slot leaves null here, so a
            // later call tries again.
            _em[slot] = e;
            if (!_logged && e != null && e.Ok)
            {
                _logged = true;
                Plugin.Log.LogInfo("Ambient looks: first one built from particles (no game effect is borrowed)");
            }
            return e != null && e.Ok ? e : null;
        }

        /// <summary>
        /// Created on demand as a child with its local pose reset, and marked with NoRecolour.
        /// </summary>
        GameObject Root()
        {
            if (_root != null) return _root;
            _root = new GameObject("pm_ambient_look");
            _root.transform.SetParent(transform, false);
            _root.AddComponent<NoRecolour>();
            RootScale();
            return _root;
        }

        // cancels the creature's own scale; measured again when the mob changes size
        void RootScale()
        {
            if (_root == null) return;
            Vector3 s = transform.lossyScale;
            // Uses the inverse of each axis of the creature's world scale, so a mob at scale 2
            // gets a root at 0.5 and the emitters keep world sizes. An axis at 0.01 or below is
            // left at 1 to avoid dividing by near zero.
            _root.transform.localScale = new Vector3(s.x > 0.01f ? 1f / s.x : 1f, s.y > 0.01f ? 1f / s.y : 1f,
                s.z > 0.01f ? 1f / s.z : 1f);
        }

        /// <summary>
        /// A rate of zero or less only turns off an emitter that already exists, and never builds
        /// one. Otherwise the size passed is _size × sizeK, together with the measured height and
        /// the adjusted colour.
        /// </summary>
        void Set(int slot, float rate, Color col, float sizeK = 1f)
        {
            if (rate <= 0f)
            {
                if (_em[slot] != null) _em[slot].Off();
                return;
            }
            AmbientEmitter e = Get(slot);
            if (e == null) return;
            e.Set(_size * sizeK, _height, FxPlayer.Adjust(col), rate);
        }

        void AllOff()
        {
            // Emitters are stopped but kept for reuse. The light target drops to zero so Update
            // fades the light out.
            for (int i = 0; i < _em.Length; i++) if (_em[i] != null) _em[i].Off();
            _lightTarget = 0f;
            _wantsIdle = false;
        }

        void Measure()
        {
            // Only the x scale is watched, and changes under 0.02 skip the remeasure.
            float s = transform.lossyScale.x;
            if (Mathf.Abs(s - _lastScale) < 0.02f) return;
            _lastScale = s;
            // The body size relative to the reference is clamped: a 2.4 m body gives 2.0, and a
            // 0.5 m body gives 0.42, which is raised to 0.6.
            _size = Mathf.Clamp(AuraSize.BodySize(_c) / AuraSize.Reference, 0.6f, 2.8f);
            // the collider is what actually contains the creature, so the height comes from it
            float h = 1.5f * s;
            // Height defaults to 1.5 × scale. A capsule gives its height × |y scale|, any other
            // collider gives its world bounds height, and an exception keeps the default. The
            // result is clamped to 0.5–12 m.
            try
            {
                Collider col = _c.GetComponent<Collider>() ?? _c.GetComponentInChildren<Collider>();
                CapsuleCollider cap = col as CapsuleCollider;
                if (cap != null) h = cap.height * Mathf.Abs(transform.lossyScale.y);
                else if (col != null) h = col.bounds.size.y;
            }
            catch (Exception) { }
            _height = Mathf.Clamp(h, 0.5f, 12f);
            // The root is rescaled because the creature's scale changed.
            RootScale();
        }

        void Tick()
        {
            if (_c == null)
            {
                _c = GetComponent<Character>();
                _nv = GetComponent<ZNetView>();
            }
            if (_c == null || _nv == null || !_nv.IsValid()) return;
            // a mob registered after this attached is picked up on a later tick
            if (_e == null && !MobRegistry.TryGet(_c, out _e)) return;
            ZDO z = _nv.GetZDO();
            if (z == null) return;

            // Horizontal speed from the last sample, taken only when more than 0.05 s has passed.
            // For example, 0.9 m in 0.3 s is 3 m/s, which is above 2 and so counts as moving. The
            // first tick only records a position.
            float dt = UnityEngine.Time.time - _lastT;
            if (_gotPos && dt > 0.05f)
            {
                Vector3 d = transform.position - _lastPos;
                d.y = 0f;
                _moving = (d.magnitude / dt) > 2f;
            }
            _lastPos = transform.position;
            _lastT = UnityEngine.Time.time;
            _gotPos = true;

            Player local = Player.m_localPlayer;
            Camera cam = Camera.main;
            // Distance from the camera, or from the local player without a camera; with neither,
            // the distance is zero.
            float dist = ((cam != null ? cam.transform.position : (local != null ? local.transform.position : transform.position))
                - transform.position).magnitude;

            // Config switches are read once per second rather than on every tick. Volatile and
            // Mother are not in this list and are checked separately below.
            if (UnityEngine.Time.time >= _nextCfg)
            {
                _nextCfg = UnityEngine.Time.time + 1f;
                _looks.Clear();
                if (_e.Has(Mut.Friendly) && On("friendly")) _looks.Add(AmbientRules.Hearts);
                if (_e.Has(Mut.Immortal) && On("immortal")) _looks.Add(AmbientRules.Mist);
                if (_e.Has(Mut.Drenching) && On("drenching")) _looks.Add(AmbientRules.Drips);
                if (_e.Has(Mut.Undying) && On("undying")) _looks.Add(AmbientRules.Wisp);
                if (_e.Has(Mut.Moronic) && On("moronic")) _looks.Add(AmbientRules.Stars);
                if (_e.Has(Mut.Relentless) && On("relentless")) _looks.Add(AmbientRules.Dust);
            }

            // When the mob is dead or hidden, the master switch is off or the mob is beyond 40 m,
            // everything stops, Volatile and Mother included.
            bool dead = _c.IsDead() || Vital.Dead(_c) || MimicEffect.IsHidden(_c);
            if (!Master || dead || dist > 40f)
            {
                AllOff();
                return;
            }
            Measure();

            string elem = ElementalEffect.Of(z);
            bool hasElem = elem.Length > 0;
            float share = LodRules.Share(dist);

            // one idle look at a time; Volatile and Mother may stack with it
            _now.Clear();
            for (int i = 0; i < _looks.Count; i++)
            {
                // Dust is only a candidate while the mob is moving.
                if (_looks[i] == AmbientRules.Dust && !_moving) continue;
                _now.Add(_looks[i]);
            }
            // Golden gets no idle paint over its own tint
            _wantsIdle = _now.Count > 0 && !_e.Has(Mut.Golden);

            // A look is chosen only within IdleRange and when the budget allows. Otherwise sel is
            // -1, and the loop turns slots 0 to 5 off.
            int sel = _wantsIdle && dist <= AmbientRules.IdleRange && AmbientBudget.Ok(this)
                ? AmbientRules.Turn(_now, UnityEngine.Time.time, _seed) : -1;
            if (sel != AmbientRules.Dust && _em[AmbientRules.Dust] != null) _em[AmbientRules.Dust].Off();

            // Each idle slot that is not the chosen one, or lies beyond its own range, gets rate
            // 0, which stops it.
            for (int i = 0; i <= 5; i++)
            {
                if (i != sel || dist > AmbientRules.RangeOf(i))
                {
                    Set(i, 0f, Color.white, 1f);
                    continue;
                }
                float rate = AmbientRules.RateScale(share, hasElem);
                switch (i)
                {
                    case AmbientRules.Hearts:
                        Set(i, 0.45f * rate, Colour("friendly", "ambient", new Color(0.35f, 0.85f, 0.42f)), 1f);
                        break;
                    case AmbientRules.Mist:
                    {
                        Color c = Colour("immortal", "ambient", new Color(0.45f, 0.25f, 0.80f));
                        // Overrides the alpha of 1 that Colour always returns.
                        c.a = 0.22f;
                        Set(i, 5f * rate, c, 1f);
                        break;
                    }
                    case AmbientRules.Drips:
                    {
                        // Lightens the drenching tint, for example a red of 0.4 becomes 0.4 × 1.15
                        // + 0.05 = 0.51, with each channel capped at 1.
                        Color c = DrenchingEffect.TintOf(_c);
                        c.r = Mathf.Min(1f, c.r * 1.15f + 0.05f);
                        c.g = Mathf.Min(1f, c.g * 1.15f + 0.05f);
                        c.b = Mathf.Min(1f, c.b * 1.10f + 0.05f);
                        Set(i, 3.0f * rate, c, 1f);
                        break;
                    }
                    case AmbientRules.Wisp:
                    {
                        // An elemental mob's wisps take the element's colour instead of the
                        // configured one.
                        Color c = hasElem ? ElementalEffect.ColourOf(elem)
                            : Colour("undying", "ambient", new Color(0.80f, 0.78f, 0.64f));
                        c.a = 0.30f;
                        Set(i, 1.6f * rate, c, 1f);
                        break;
                    }
                    case AmbientRules.Stars:
                        Set(i, 1.25f * rate, Colour("moronic", "ambient", new Color(1f, 0.88f, 0.30f)), 1f);
                        break;
                    case AmbientRules.Dust:
                    {
                        Color c = Colour("relentless", "ambient", new Color(0.62f, 0.55f, 0.42f));
                        c.a = 0.4f;
                        Set(i, 16f * rate, c, 1f);
                        break;
                    }
                }
            }

            // light: a dim pool of glow, never a beacon
            float glow = 0f; float range = 3f; Color lightCol = Color.white;

            if (_e.Has(Mut.Volatile) && On("volatile"))
            {
                float rem;
                bool charging = VolatileEffect.Charging(z, out rem);
                float period = Mathf.Max(1f, VolatileEffect.F("periodSec", 5f));
                // The period is at least 1 s, so rem / period gives the fraction of the windup
                // left.
                float k = AmbientRules.VolatileGlow(charging, rem / period);
                Color fireCol = hasElem ? ElementalEffect.ColourOf(elem) : VolatileEffect.PlainWindTint(false);
                fireCol.a = 1f;

                // embers rise as the windup finishes, so the blast is signalled before it arrives
                if (charging || dist <= 30f)
                {
                    Color bc = fireCol;
                    // Maps k onto halo alpha: k = 0.2 gives 0.10 and k = 1 gives 0.38.
                    bc.a = 0.10f + (0.28f * ((k - 0.2f) / 0.8f));
                    Set(Halo, 1.5f, bc, 1f);
                    Color ec = fireCol;
                    ec.a = 0.95f;
                    // Embers run at full rate while charging and are scaled by the LOD share
                    // otherwise.
                    Set(AmbientRules.Embers, AmbientRules.EmberRate(k) * (charging ? 1f : share), ec, 1f);
                }
                else
                {
                    Set(Halo, 0f, fireCol, 1f);
                    Set(AmbientRules.Embers, 0f, fireCol, 1f);
                }
                // Glow grows with the square of k, so k = 0.5 gives 0.35. The range grows with
                // size, so size 1 gives 4.0 m.
                if (charging && LodRules.LightsOn(dist))
                {
                    glow = 1.4f * k * k; range = 2.6f + (1.4f * _size); lightCol = fireCol;
                }
            }
            else
            {
                // Without an active Volatile look, its halo and embers are stopped.
                Set(Halo, 0f, Color.white, 1f);
                Set(AmbientRules.Embers, 0f, Color.white, 1f);
            }

            float motherProgress = 0f;
            if (_e.Has(Mut.Mother) && On("mother") && ZNet.instance != null)
            {
                // Progress is derived from the seconds left until the next due birth, measured in
                // server time ticks, within MotherLead.
                List<long> trigger = MotherEffect.Dues(z);
                motherProgress = AmbientRules.MotherGlow(
                    AmbientRules.SecondsToBirth(trigger, ZNet.instance.GetTime().Ticks),
                    AmbientRules.MotherLead);
                // An Exodia mother takes the "exodia" colour keys instead of the ambient ones.
                bool exodia = MutationStore.IsExodia(z);
                Color mc = exodia ? Colour("mother", "exodia", new Color(1f, 0.12f, 0.10f))
                    : Colour("mother", "ambient", new Color(1f, 0.45f, 0.68f));

                // the halo and the glow swell as the birth draws near
                if (motherProgress > 0f)
                {
                    float pulse = AmbientRules.MotherPulse(motherProgress);
                    Color hc = mc;
                    hc.a = 0.45f * motherProgress;
                    AmbientEmitter he = Get(MotherHalo);
                    // Halo particles live one pulse period, and the light breathes at the same
                    // rate. For example, a pulse of 2 gives a life of 0.5 s, a rate of 2.8 and two
                    // breaths per second.
                    if (he != null) he.Life(1f / pulse);
                    Set(MotherHalo, 1.4f * pulse, hc, 1f);
                    _breathHz = pulse;
                    // The Mother glow replaces the Volatile glow only when it is brighter.
                    if (LodRules.LightsOn(dist) && glow < 1f * motherProgress)
                    {
                        glow = 1f * motherProgress; range = 3.5f + (1.5f * _size); lightCol = mc;
                    }
                }
                else Set(MotherHalo, 0f, mc, 1f);

                // Rate 0 with Burst(9) gives a single burst of nine particles and no continuous
                // stream.
                int count = MotherEffect.Born(z);
                if (AmbientRules.Born(_lastBorn, count) && dist <= 30f)
                {
                    AmbientEmitter be = Get(Birth);
                    if (be != null)
                    {
                        Color bc = Colour("mother", "ambient", new Color(1f, 0.45f, 0.68f));
                        be.Set(_size, _height, FxPlayer.Adjust(bc), 0f);
                        be.Burst(9);
                    }
                }
                // Updated even beyond 30 m, so a birth missed far away is not replayed when the
                // player comes closer.
                _lastBorn = count;
            }
            else if (_em[MotherHalo] != null) _em[MotherHalo].Off();

            // Always called, so the light target also drops to zero when nothing glows.
            Glow(glow, range, lightCol);
        }

        void Glow(float intensity, float range, Color col)
        {
            // A missing brightness setting counts as 1.
            float b = Plugin.VfxBrightness != null ? Plugin.VfxBrightness.Value : 1f;
            _lightTarget = intensity * b;
            // No light is created until there is something to show.
            if (_lightTarget <= 0.01f && _light == null) return;
            if (_light == null)
            {
                var go = new GameObject("pm_ambient_light");
                go.transform.SetParent(Root().transform, false);
                // Placed at 60% of the measured height, for example 1.2 m for a 2 m mob.
                go.transform.localPosition = new Vector3(0f, 0.6f * _height, 0f);
                _light = go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.shadows = LightShadows.None;
                _light.intensity = 0f;
                _light.enabled = false;
            }
            if (_lightTarget > 0.01f)
            {
                _light.range = range;
                _light.color = col;
                _light.transform.localPosition = new Vector3(0f, 0.6f * _height, 0f);
                // Enabling starts from zero so Update eases the light in. A near-zero target
                // leaves the light on for Update to fade and then disable.
                if (!_light.enabled) { _light.intensity = 0f; _light.enabled = true; }
            }
        }
    }

    /// <summary>Host to client RPCs for the events: a vampiric drain, the alpha rally ring.</summary>
    internal static class AmbientNet
    {
        /// <summary>
        /// The same name is used by Register and by every Send.
        /// </summary>
        const string Rpc = "pm_amb";
        /// <summary>
        /// Expiry times of live transient systems, pruned by Live.
        /// </summary>
        static readonly List<float> _until = new List<float>();
        /// <summary>
        /// Send-side times are static, so the 0.25 s and 4 s limits apply across all mobs, not per
        /// mob.
        /// </summary>
        static double _sentDrain, _sentRing;
        static double _gotDrain, _gotRing;

        /// <summary>
        /// Drops expired entries and returns how many transients are still alive.
        /// </summary>
        static int Live()
        {
            float now = UnityEngine.Time.time;
            _until.RemoveAll(t => t <= now);
            return _until.Count;
        }

        public static void Register()
        {
            // Does nothing without a routed RPC instance, and a failed registration is only logged
            // as a warning.
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>(Rpc, OnEvent); }
            catch (Exception e) { Plugin.Log.LogWarning("Ambient looks: could not register RPC: " + e.Message); }
        }

        /// <summary>
        /// Nothing is drawn without a ZNet instance or on a dedicated server.
        /// </summary>
        static bool Quiet { get { return ZNet.instance == null || ZNet.instance.IsDedicated(); } }

        /// <summary>
        /// Kind 0: a is the victim's centre and b is the vampire's centre.
        /// </summary>
        public static void Drain(Character victim, Character vampire)
        {
            try
            {
                if (victim == null || vampire == null || !AmbientLook.On("vampiric") || ZRoutedRpc.instance == null) return;
                double now = UnityEngine.Time.timeAsDouble;
                if (now - _sentDrain < 0.25) return;
                _sentDrain = now;
                FxNet.Send(vampire.transform.position, 60f,
                    Rpc, 0, victim.GetCenterPoint(), vampire.GetCenterPoint());
            }
            catch (Exception e) { Safe.Err("Ambient drain", e); }
        }

        /// <summary>
        /// Kind 1: a is the centre, and the radius travels in b.x.
        /// </summary>
        public static void Rally(Vector3 at, float radius)
        {
            try
            {
                if (!AmbientLook.On("alpha") || ZRoutedRpc.instance == null) return;
                double now = UnityEngine.Time.timeAsDouble;
                if (now - _sentRing < 4.0) return;
                _sentRing = now;
                FxNet.Send(at, 60f, Rpc, 1, at, new Vector3(radius, 0f, 0f));
            }
            catch (Exception e) { Safe.Err("Ambient rally", e); }
        }

        /// <summary>
        /// Rejects NaN and infinite components so bad positions never spawn particles.
        /// </summary>
        static bool Real(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        static void OnEvent(long sender, int kind, Vector3 a, Vector3 b)
        {
            try
            {
                if (Quiet || Plugin.Cfg == null) return;
                if (Plugin.AmbientLooks != null && !Plugin.AmbientLooks.Value) return;
                Player local = Player.m_localPlayer;
                if (local == null || !Real(a) || !Real(b)) return;
                double now = UnityEngine.Time.timeAsDouble;
                // Each kind keeps its own last receive time, with a minimum spacing of 0.1 s for a
                // drain and 1 s for a ring.
                double last = kind == 0 ? _gotDrain : _gotRing;
                // an event too far away or too soon after the last one is not shown
                if (!AmbientRules.AcceptEvent(kind, (local.transform.position - a).magnitude,
                    now, last, kind == 0 ? 0.1f : 1f)) return;
                // a flood of hits cannot pile up transient systems
                if (Live() >= 12) return;
                if (kind == 0)
                {
                    _gotDrain = now;
                    Stream(a, b);
                }
                else
                {
                    _gotRing = now;
                    // The ring radius is clamped to 3–20 m.
                    Ring(a, Mathf.Clamp(b.x, 3f, 20f));
                }
            }
            catch (Exception e) { Safe.Err("Ambient event", e); }
        }

        // a transient, self-cleaning particle system
        static ParticleSystem Transient(string name, Vector3 at, float life, float sizeMin, float sizeMax, float keep)
        {
            // Without a material nothing is created, and callers return on null.
            Material mat = AmbientArt.Mat(0);
            if (mat == null) return null;
            var go = new GameObject(name);
            go.transform.position = at;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Cleared first so the system holds no particles until it is configured. Emission is
            // turned off below, so particles come only from explicit Emit calls.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = life;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 320;
            var em = ps.emission;
            em.enabled = false;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha fades in over the first 15% of a particle's life and out after 60%.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            // The system is counted in Live for exactly as long as it exists before Destroy
            // removes it.
            _until.Add(UnityEngine.Time.time + keep);
            UnityEngine.Object.Destroy(go, keep);
            ps.Play();
            return ps;
        }

        static void Stream(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // an implausible pair of endpoints would stream across the map
            if (len < 0.2f || len > 60f) return;
            ParticleSystem ps = Transient("pm_amb_drain", from, 0.55f, 0.14f, 0.22f, 1.4f);
            if (ps == null) return;
            Color c = FxPlayer.Adjust(AmbientLook.Colour("vampiric", "ambient", new Color(0.80f, 0.05f, 0.12f)));
            // particles start on alternating sides of the flight line and converge on the
            // drinker, so it reads as drink leaving the victim
            Vector3 axis = d / len;
            // Sideways axis from a cross product with up. A near-vertical line has no usable cross
            // product, so world right is used instead.
            Vector3 perp = Vector3.Cross(axis, Vector3.up);
            if (perp.sqrMagnitude < 0.01f) perp = Vector3.right;
            perp.Normalize();
            for (int i = 0; i < 14; i++)
            {
                // Each particle lives 0.5–0.62 s, and its velocity is the distance divided by that
                // time, so it reaches the drinker as it dies. For example, 3 m over 0.5 s is 6
                // m/s.
                float t = 0.5f + (UnityEngine.Random.value * 0.12f);
                // Even and odd particles start 0.25–0.6 m to opposite sides of the line.
                float phase = (i % 2 == 0) ? 1f : -1f;
                float off = phase * (0.25f + (UnityEngine.Random.value * 0.35f));
                var emit = new ParticleSystem.EmitParams();
                emit.position = from + (perp * off) + (UnityEngine.Random.insideUnitSphere * 0.15f);
                Vector3 to2 = to + (UnityEngine.Random.insideUnitSphere * 0.15f);
                emit.velocity = (to2 - emit.position) / t;
                emit.startLifetime = t;
                emit.startColor = c;
                ps.Emit(emit, 1);
            }
        }

        static void Ring(Vector3 at, float radius)
        {
            ParticleSystem ps = Transient("pm_amb_rally", at + new Vector3(0f, 0.15f, 0f), 1.5f, 0.35f, 0.5f, 2.2f);
            if (ps == null) return;
            Color c = FxPlayer.Adjust(AmbientLook.Colour("alpha", "ambient", new Color(1f, 0.86f, 0.55f)));
            c.a *= 0.75f;
            var main = ps.main;
            // Particles travel the radius in their 1.5 s lifetime, so a 9 m ring moves at 6 m/s.
            main.startSpeed = radius / 1.5f;
            main.startColor = c;
            // a flat ring bursting outward once reads as a wave passing over the ground
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            // Rotating the circle 90° on x lays it flat on the ground.
            sh.rotation = new Vector3(90f, 0f, 0f);
            sh.radius = 0.3f;
            sh.radiusThickness = 0f;
            sh.arc = 360f;
            // One particle for about every 0.35 m of circumference, clamped to 40–260. For
            // example, radius 10 gives 62.83 / 0.35 ≈ 180, and radius 3 gives 54.
            ps.Emit(Mathf.Clamp(Mathf.RoundToInt(radius * 2f * Mathf.PI / 0.35f), 40, 260));
        }
    }
}
