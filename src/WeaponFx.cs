/*
 * Draws a particle glow along the weapon a creature holds, with colour, size, lifetime, drift and
 * density taken from a per-kind recipe. LateUpdate drives Tick, which tracks the weapon's
 * renderers through WeaponLocator, measures them and lays the particle box along the blade's axis.
 * It rebuilds emission only when length, thickness or the LOD share change enough to matter. The
 * first Tick that finds a measurable, visible weapon builds the particle object. Materials and
 * textures are made once per kind and cached in static fields shared by all instances. Live counts
 * the built instances, from Build until OnDestroy. Any exception turns the component off for good.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>
/// The look those weapons give: a glow of particles carried along the blade, in the
/// colour of its element.
///
/// It follows the weapon's own renderers and nothing else: each frame the weapon is
/// measured, the glow is placed along its axis and resized when its length or thickness
/// changes. When the creature swaps what it holds, the weapon is looked for again.
///
/// It thins out with distance by the shared LOD share, and goes when the weapon is
/// hidden or off screen, or the creature dies or is hidden.
/// </summary>
public class WeaponFx : MonoBehaviour
{
    /// <summary>
    /// Shared by all instances. It caps the weapon-swap message at eight lines for the whole
    /// session.
    /// </summary>
    private static int _swapLogged;

    private Character _c;
    private GameObject _root;
    private ParticleSystem _ps;
    private ParticleSystemRenderer _rend;
    /// <summary>
    /// The renderers of the current weapon. It starts empty, so the first Tick searches for it at
    /// once, since _findNext is zero.
    /// </summary>
    private Renderer[] _weapon = new Renderer[0];
    private float _findNext;
    /// <summary>
    /// A value of -1 means no size has been applied yet. Tick resizes on its first pass.
    /// </summary>
    private float _lastLen = -1f;
    private float _lastThick = -1f;
    private float _lastShare = -1f;
    /// <summary>
    /// Time at which the weapon went missing and emission stopped, or -1 while it is present. Lose
    /// and Tick use it for the grace period.
    /// </summary>
    private float _lostAt = -1f;
    /// <summary>
    /// Makes sure this component adds to and takes from Live only once.
    /// </summary>
    private bool _counted;
    private bool _shown;
    /// <summary>
    /// Set after an exception or when no material is found. LateUpdate then does nothing for the
    /// rest of this component's life.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// A stale weapon is searched for again at most every 0.1 s, apart from the regular _findNext
    /// timer.
    /// </summary>
    private float _staleNext;

    public static int Live { get { return _live; } }
    private static int _live;

    /// <summary>
    /// Static set of keys for messages already logged, so each warning or note appears once per
    /// session for all creatures.
    /// </summary>
    private static readonly HashSet<string> _logged = new HashSet<string>();

    /// <summary>
    /// Chooses the recipe and the material cache key. Any value other than frost, poison or spirit
    /// falls to the default recipe.
    /// </summary>
    public string kind = "frost";

    /// <summary>
    /// Materials keyed by kind plus "/glint" or "/dot", shared across instances.
    /// </summary>
    private static readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();

    private static Texture2D _dot;
    private static Texture2D _glint;

    private struct Recipe
    {
        public Color col;
        public float sizeMin, sizeMax, lifeMin, lifeMax;
        public float drift;
        /// <summary>
        /// Particles per second for each metre of blade, before the LOD share is applied in Tick.
        /// </summary>
        public float perMetre;
        public bool glint;
        /// <summary>
        /// Particle gravity modifier. It is left at zero except for poison, whose particles sink.
        /// </summary>
        public float grav;
    }

    private static Recipe RecipeOf(string kind)
    {
        switch (kind)
        {
            case "frost":
                return new Recipe
                {
                    col = new Color(0.8f, 0.93f, 1f, 0.95f),
                    sizeMin = 0.035f, sizeMax = 0.075f,
                    lifeMin = 0.6f, lifeMax = 1.0f,
                    drift = -0.12f,
                    perMetre = 16f,
                    glint = true
                };
            case "poison":
                return new Recipe
                {
                    col = new Color(0.52f, 0.8f, 0.28f, 0.95f),
                    sizeMin = 0.04f, sizeMax = 0.08f,
                    lifeMin = 0.6f, lifeMax = 0.9f,
                    drift = -0.1f,
                    grav = 0.25f,
                    perMetre = 10f
                };
            case "spirit":
                return new Recipe
                {
                    col = new Color(0.66f, 0.62f, 0.92f, 0.9f),
                    sizeMin = 0.05f, sizeMax = 0.11f,
                    lifeMin = 0.8f, lifeMax = 1.3f,
                    drift = 0.25f,
                    perMetre = 10f
                };
            default:
                return new Recipe
                {
                    col = new Color(1.0f, 0.55f, 0.15f, 0.95f),
                    sizeMin = 0.06f, sizeMax = 0.14f,
                    lifeMin = 0.45f, lifeMax = 0.8f,
                    drift = 0.7f,
                    perMetre = 22f
                };
        }
    }

    private void Awake()
    {
        _c = GetComponent<Character>();
    }

    /// <summary>
    /// LateUpdate runs after the creature's animation for the frame, so the weapon is measured
    /// where it is drawn.
    /// </summary>
    private void LateUpdate()
    {
        if (_failed)
        {
            return;
        }

        try
        {
            Tick();
        }
        catch (System.Exception e)
        {
            Safe.Err("WeaponFx", e);
            // The component stays off after the first error rather than failing every frame.
            _failed = true;
            Hide();
        }
    }

    /// <summary>
    /// The steps run in this order: a dead, hidden or out-of-range creature hides the glow; the
    /// weapon is found; visibility is checked; the weapon is measured; emission resumes after a
    /// loss; the glow is built; and then it is placed, resized and shown.
    /// </summary>
    private void Tick()
    {
        if (_c == null)
        {
            _c = GetComponent<Character>();
            if (_c == null)
            {
                return;
            }
        }

        if (_c.IsDead() || MimicEffect.IsHidden(_c))
        {
            Hide();
            return;
        }

        Player lp = Player.m_localPlayer;
        // With no local player the distance is taken as 0, so the share is worked out for a viewer
        // standing on the creature.
        float dist = lp != null ? (lp.transform.position - transform.position).magnitude : 0f;
        float share = LodRules.Share(dist);
        if (share <= 0f)
        {
            Hide();
            return;
        }

        bool stale = WeaponLocator.Stale(_weapon);
        // WeaponLocator.Stale is read again after the search. FindDelay then sets the next regular
        // search from whether the new result is still stale or empty.
        if (Time.time >= _findNext || stale && Time.time >= _staleNext)
        {
            if (stale && _swapLogged++ < 8)
            {
                Plugin.Log.LogInfo("Weapon look (" + kind + ") on " + Utils.GetPrefabName(gameObject) + ": the weapon model was rebuilt (the creature swapped what it holds); looking for it again");
            }

            _weapon = WeaponLocator.Find(_c);
            _staleNext = Time.time + 0.1f;
            _findNext = Time.time + WeaponFxRules.FindDelay(WeaponLocator.Stale(_weapon), _weapon.Length == 0);
        }

        if (!AnyVisible())
        {
            Lose();
            return;
        }

        Vector3 s, d;
        float len, thick;
        if (!WeaponLocator.Measure(_weapon, out s, out d, out len, out thick))
        {
            Lose();
            return;
        }

        // The weapon is back within the grace period. Emission restarts without clearing the
        // particles still lingering.
        if (_lostAt >= 0f)
        {
            _lostAt = -1f;
            if (_ps != null)
            {
                _ps.Play();
            }
        }

        if (_root == null)
        {
            if (!Build())
            {
                Hide();
                if (!_failed)
                {
                    _findNext = Time.time + 2f;
                }

                return;
            }
        }

        // FromToRotation turns the local Y axis onto the weapon direction d. This matches the box
        // shape, whose Y scale is the length.
        _root.transform.SetPositionAndRotation(s, Quaternion.FromToRotation(Vector3.up, d));
        // Small changes are ignored. With a last length of 1.0 m, a new length of 1.03 m differs
        // by 0.03, which is under the 0.04 limit, so nothing is rebuilt. A change of 10 % in
        // thickness counts, and so does the very first pass.
        if (Mathf.Abs(len - _lastLen) > 0.04f * _lastLen || Mathf.Abs(thick - _lastThick) > 0.1f * _lastThick || _lastLen < 0f)
        {
            _lastLen = len;
            _lastThick = thick;
            ParticleSystem.ShapeModule sh = _ps.shape;
            sh.scale = new Vector3(thick, len, thick);
            ParticleSystem.MainModule mn = _ps.main;
            mn.startSizeMultiplier = WeaponFxRules.SizeScale(len);
            // The emission rate depends on length, so it is recomputed below after every resize.
            _lastShare = -1f;
        }

        if (_lastShare < 0f || LodRules.Changed(_lastShare, share))
        {
            _lastShare = share;
            ParticleSystem.EmissionModule em = _ps.emission;
            em.rateOverTime = WeaponFxRules.Rate(RecipeOf(kind).perMetre, len, share, 5f, 45f);
        }

        // The glow is first shown only after placement and sizing, so it never appears for a frame
        // at a stale spot.
        if (!_shown)
        {
            _root.SetActive(true);
            _ps.Play();
            _shown = true;
        }
    }

    private bool AnyVisible()
    {
        // A renderer counts only if it exists, is enabled, is active in the hierarchy and was
        // drawn by a camera, so an off-screen weapon counts as lost.
        for (int i = 0; i < _weapon.Length; i++)
        {
            Renderer w = _weapon[i];
            if (w != null && w.enabled && w.gameObject.activeInHierarchy && w.isVisible)
            {
                return true;
            }
        }

        return false;
    }

    // What was carried has gone or been put away. The glow lingers out rather than
    // cutting off at once.
    private void Lose()
    {
        // There is nothing to fade if the glow was never built or shown.
        if (_root == null || !_shown)
        {
            return;
        }

        if (_lostAt < 0f)
        {
            _lostAt = Time.time;
            // StopEmitting lets the live particles finish their lifetime, which makes the linger.
            // Hide later clears them with StopEmittingAndClear.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            return;
        }

        if (Time.time - _lostAt > WeaponFxRules.LostGrace)
        {
            Hide();
        }
    }

    /// <summary>
    /// Safe to call at any time. It also cancels a pending linger, so a later return of the weapon
    /// starts emission again through the !_shown path.
    /// </summary>
    private void Hide()
    {
        _lostAt = -1f;
        if (_root != null && _shown)
        {
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _root.SetActive(false);
        }

        _shown = false;
    }

    // Its own particle system on its own object, in world space, so it follows the
    // weapon by itself and takes no scale from the creature.
    private bool Build()
    {
        Recipe recipe = RecipeOf(kind);
        Material mat = MaterialFor(kind, recipe.glint);
        if (mat == null)
        {
            if (_logged.Add("nomat/" + kind))
            {
                Plugin.Log.LogWarning("Weapon look (" + kind + "): no material to draw it with, so nothing is shown");
            }

            // With no material every later attempt would fail the same way, so the component turns
            // itself off.
            _failed = true;
            return false;
        }

        // The root is created at the scene root, not under the creature, and stays inactive until
        // Tick first shows it. OnDestroy destroys it, since it does not go with the creature.
        _root = new GameObject("MutagenicWilds_weaponfx");
        _root.SetActive(false);
        _ps = _root.AddComponent<ParticleSystem>();
        // Particle systems added at runtime can start playing. Stopping and clearing right away
        // keeps it idle until Tick calls Play.
        _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = _ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.prewarm = false;
        // In world space, particles stay where they were released while the root moves, so a swung
        // weapon leaves a short trail.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.maxParticles = 80;
        main.startLifetime = new ParticleSystem.MinMaxCurve(recipe.lifeMin, recipe.lifeMax);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
        main.startSize = new ParticleSystem.MinMaxCurve(recipe.sizeMin, recipe.sizeMax);
        main.startColor = recipe.col;
        main.gravityModifier = new ParticleSystem.MinMaxCurve(recipe.grav);
        // Pause stops the simulation while the system is out of view.
        main.cullingMode = ParticleSystemCullingMode.Pause;

        ParticleSystem.EmissionModule em = _ps.emission;
        em.enabled = true;
        // A starting rate only. Tick sets the real rate on its first pass.
        em.rateOverTime = new ParticleSystem.MinMaxCurve(10f);

        ParticleSystem.ShapeModule sh = _ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Box;
        // A placeholder box. Tick replaces it with the measured thickness and length.
        sh.scale = new Vector3(0.05f, 0.5f, 0.05f);

        ParticleSystem.VelocityOverLifetimeModule vol = _ps.velocityOverLifetime;
        vol.enabled = true;
        vol.space = ParticleSystemSimulationSpace.World;
        vol.x = new ParticleSystem.MinMaxCurve(0f);
        // The drift is a constant vertical world-space speed. Negative recipes such as frost sink,
        // and positive ones rise.
        vol.y = new ParticleSystem.MinMaxCurve(recipe.drift);
        vol.z = new ParticleSystem.MinMaxCurve(0f);

        ParticleSystem.ColorOverLifetimeModule col = _ps.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        ParticleSystem.SizeOverLifetimeModule siz = _ps.sizeOverLifetime;
        siz.enabled = true;
        // Particles shrink over their life to 30 % for fire and to 60 % for every other kind.
        siz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, kind == "fire" ? 0.3f : 0.6f));

        ParticleSystem.CollisionModule coll = _ps.collision;
        coll.enabled = false;
        ParticleSystem.LightsModule lit = _ps.lights;
        lit.enabled = false;

        _rend = _root.GetComponent<ParticleSystemRenderer>();
        _rend.renderMode = ParticleSystemRenderMode.Billboard;
        _rend.sharedMaterial = mat;
        _rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _rend.receiveShadows = false;
        _rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        _rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        // The count is made once per component even if Build runs again, and OnDestroy takes it
        // back.
        if (!_counted)
        {
            _counted = true;
            _live++;
        }

        Note();
        return true;
    }

    private void Note()
    {
        // Logs once per creature prefab and kind, across all instances, with the names of the
        // weapon parts, its length, its thickness and its axis.
        string key = "built/" + Utils.GetPrefabName(gameObject) + "/" + kind;
        if (!_logged.Add(key))
        {
            return;
        }

        Vector3 s, d;
        float len, thick;
        if (WeaponLocator.Measure(_weapon, out s, out d, out len, out thick))
        {
            List<string> names = new List<string>();
            foreach (Renderer r in _weapon)
            {
                if (r != null)
                {
                    names.Add(r.name);
                }
            }

            Plugin.Log.LogInfo("Weapon look (" + kind + ") on " + Utils.GetPrefabName(gameObject) + ": weapon " + string.Join(", ", names.ToArray()) + ", " + len.ToString("0.00") + " m long, " + thick.ToString("0.00") + " m thick, along (" + d.x.ToString("0.00") + ", " + d.y.ToString("0.00") + ", " + d.z.ToString("0.00") + ")");
        }
    }

    // A copy of the game's own effect material for this kind where one is found, else a
    // plain sprite shader, drawn with a soft dot or a glint texture of our own.
    private static Material MaterialFor(string kind, bool glint)
    {
        string key = kind + (glint ? "/glint" : "/dot");
        Material cached;
        // The null check also catches a cached material that Unity has destroyed, which is then
        // made again.
        if (_mats.TryGetValue(key, out cached) && cached != null)
        {
            return cached;
        }

        try
        {
            Material harvested = Harvest(kind);
            Material m;
            if (harvested != null)
            {
                // A new Material from an existing one is a copy. The textures and colours set
                // below do not touch the game's own effect.
                m = new Material(harvested);
            }
            else
            {
                // If neither shader is found, no material is made and Build turns the glow off.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                m = sh != null ? new Material(sh) : null;
            }

            if (m == null)
            {
                return null;
            }

            // Both texture slots are filled, since the copied shader may use either _MainTex or
            // _BaseMap.
            Texture2D t = glint ? Glint() : Dot();
            if (m.HasProperty("_MainTex"))
            {
                m.mainTexture = t;
            }

            if (m.HasProperty("_BaseMap"))
            {
                m.SetTexture("_BaseMap", t);
            }

            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", Color.white);
            }

            if (m.HasProperty("_TintColor"))
            {
                // A mid-grey _TintColor is set for shaders that have that property.
                m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }

            m.name = "MutagenicWilds_weapon_" + key;
            if (_logged.Add("mat/" + key))
            {
                Plugin.Log.LogInfo("Weapon look (" + kind + "): drawn with shader '" + (m.shader != null ? m.shader.name : "?") + "'" + (harvested != null ? " taken from the game's effect for it" : " (the game's plain sprite shader)"));
            }

            // Only a material that was made successfully is cached. A null result is tried again
            // on the next Build.
            _mats[key] = m;
            return m;
        }
        catch (System.Exception e)
        {
            Safe.Err("WeaponFx.material", e);
            return null;
        }
    }

    // One of the game's own particle effects for this kind. Its material is copied by
    // the caller rather than held, so the game's own effect keeps its own look. The
    // smallest of the candidates is taken, and one whose shader does not look like a
    // particle, additive, alpha or sprite shader is skipped.
    private static Material Harvest(string kind)
    {
        try
        {
            List<EffectList.EffectData> cand = FireBody.Choose(kind);
            Material best = null;
            float bestSize = float.MaxValue;
            foreach (EffectList.EffectData ef in cand)
            {
                if (ef == null || ef.m_prefab == null)
                {
                    continue;
                }

                foreach (ParticleSystemRenderer r in ef.m_prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (r == null || r.sharedMaterial == null || r.sharedMaterial.shader == null)
                    {
                        continue;
                    }

                    if (r.renderMode != ParticleSystemRenderMode.Billboard)
                    {
                        continue;
                    }

                    string sh = r.sharedMaterial.shader.name;
                    // The four substrings match Particle, Additive, Alpha and Sprite in any case.
                    if (sh.IndexOf("article", System.StringComparison.OrdinalIgnoreCase) < 0
                        && sh.IndexOf("dditive", System.StringComparison.OrdinalIgnoreCase) < 0
                        && sh.IndexOf("lpha", System.StringComparison.OrdinalIgnoreCase) < 0
                        && sh.IndexOf("prite", System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    ParticleSystem ps = r.GetComponent<ParticleSystem>();
                    // constantMax is the largest start size. A candidate with no ParticleSystem is
                    // scored 1, and real sizes are floored at 0.001.
                    float size = ps != null ? Mathf.Max(0.001f, ps.main.startSize.constantMax) : 1f;
                    if (size < bestSize)
                    {
                        bestSize = size;
                        best = r.sharedMaterial;
                    }
                }
            }

            return best;
        }
        catch (System.Exception e)
        {
            Safe.Err("WeaponFx.harvest", e);
            return null;
        }
    }

    /// <summary>
    /// Made once and then shared: a 32×32 white texture whose alpha falls softly from the centre to
    /// 0 at the inscribed circle.
    /// </summary>
    private static Texture2D Dot()
    {
        if (_dot != null)
        {
            return _dot;
        }

        Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.name = "MutagenicWilds_dot";
        Color32[] px = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                // Pixel centres are mapped to the range -1 to 1. For example, x = 0 gives (0.5 /
                // 32) * 2 - 1 = -0.96875.
                float dx = (x + 0.5f) / 32f * 2f - 1f;
                float dy = (y + 0.5f) / 32f * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float a = Mathf.Clamp01(1f - r);
                // A smoothstep on the linear falloff. At the centre pixel r is about 0.044, so a
                // is 0.956, which becomes about 0.995.
                a = a * a * (3f - 2f * a);
                px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }

        t.SetPixels32(px);
        // The second argument frees the CPU-side copy of the pixels, so the texture cannot be read
        // or changed from code afterwards.
        t.Apply(false, true);
        _dot = t;
        return _dot;
    }

    // A small glint: a bright centre with a cross of thin streaks, faded out towards
    // the edges of the square.
    private static Texture2D Glint()
    {
        if (_glint != null)
        {
            return _glint;
        }

        Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.name = "MutagenicWilds_glint";
        Color32[] px = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float u = Mathf.Abs((x + 0.5f) / 32f * 2f - 1f);
                float v = Mathf.Abs((y + 0.5f) / 32f * 2f - 1f);
                // glow falls to 0 at the square's edge and multiplies the whole result. The factor
                // of 2, clamped, saturates the middle.
                float glow = Mathf.Clamp01(1f - Mathf.Max(u, v));
                // The round centre fades to 0 at a radius of 1 / 2.2, about 0.45.
                float centre = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v) * 2.2f);
                // Streaks are thin along each axis: they vanish once the smaller of u and v
                // reaches 1/9. They fade along their length with the larger of the two.
                float streak = Mathf.Clamp01(1f - Mathf.Min(u, v) * 9f) * Mathf.Clamp01(1f - Mathf.Max(u, v) * 1.05f);
                float a = Mathf.Clamp01(Mathf.Max(centre, streak * 0.85f)) * glow * 2f;
                px[y * 32 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
            }
        }

        t.SetPixels32(px);
        t.Apply(false, true);
        _glint = t;
        return _glint;
    }

    private void OnDisable()
    {
        // A disabled creature drops the glow at once, without a linger.
        Hide();
    }

    private void OnDestroy()
    {
        if (_counted)
        {
            _counted = false;
            _live--;
        }

        if (_root != null)
        {
            Destroy(_root);
            _root = null;
        }
    }
}
