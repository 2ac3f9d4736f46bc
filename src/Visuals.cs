using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Scratch holder for owned materials. Destroys them with the host object.
    /// </summary>
    public class OwnedMaterials : MonoBehaviour
    {
        /// <summary>Keeps the object's materials for destruction with it.</summary>
        public static void Keep(GameObject go, Material[] mats)
        {
            try
            {
                if (go == null || mats == null) return;
                OwnedMaterials o = go.GetComponent<OwnedMaterials>() ?? go.AddComponent<OwnedMaterials>();
                // A material is listed once even when Keep runs again on the same object.
                foreach (Material m in mats) if (m != null && !o._list.Contains(m)) o._list.Add(m);
            }
            catch (Exception e) { Safe.Err("OwnedMaterials.Keep", e); }
        }

        private void OnDestroy()
        {
            // The component is destroyed with the host, and the materials go with it.
            for (int i = 0; i < _list.Count; i++) if (_list[i] != null) Destroy(_list[i]);
            _list.Clear();
        }

        private readonly List<Material> _list = new();
    }

    /// <summary>
    /// Marks particle systems already tinted, so each keeps its own hue.
    /// </summary>
    public class TintedParticles : MonoBehaviour { }


    /// <summary>
    /// Recolouring of renderers and particles: colour textures are
    /// greyscaled so the tint holds true.
    /// </summary>
    public static class Visuals
    {
        /// <summary>
        /// Shared across all recolour and tint failures, so only the first is ever logged.
        /// </summary>
        private static bool _warned;


        /// <summary>Recolours an object's renderers and particle systems.</summary>
        /// <param name="flameTint">
        /// When set, particle renderers take this colour and the particle
        /// systems' own colours are left as they are.
        /// </param>
        public static void Recolour(GameObject go, Color col, HashSet<int>? done = null,
            Color? flameTint = null, bool vivid = false)
        {
            GlassSkin? gs = go.GetComponent<GlassSkin>();
            // Held items are tinted first, then the body pass skips them, so the two never
            // overwrite each other's _Color.
            TintHeld(go, Desaturate(col, 0.85f));
            // A glass skin's own colour wins over the chosen tint for the body.
            Tint(go, gs != null ? gs.color : (vivid ? col : Desaturate(col, 0.85f)), true);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // With a flame tint the particle renderers take that colour, and the particle
                // systems themselves are left untouched below.
                if (flameTint != null && r is ParticleSystemRenderer)
                    RecolourMaterials(r, (Color)flameTint, done, false);
                else
                    RecolourMaterials(r, col, done, true, vivid);
            }
            if (flameTint == null)
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    ColourParticles(ps, col);
        }


        /// <summary>Recolours the item in hand along with particles on it.</summary>
        public static void RecolourHeld(GameObject item, Color col, HashSet<int> done,
            Color? flameTint = null, bool vivid = false)
        {
            if (item == null) return;
            TintHeld(item, Desaturate(col, 0.85f));
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
            {
                if (flameTint != null && r is ParticleSystemRenderer)
                    RecolourMaterials(r, (Color)flameTint, done, false);
                else
                    RecolourMaterials(r, col, done, true, vivid);
            }
            if (flameTint == null)
                foreach (ParticleSystem ps in item.GetComponentsInChildren<ParticleSystem>(true))
                    ColourParticles(ps, col);
        }


        /// <summary>Grey at the colour's own brightness. Keeps white white.</summary>
        private static Color Neutral(Color c)
        {
            // The brightest channel rather than luma is used, so pure red (1,0,0) becomes white,
            // not a dark grey.
            float lum = c.maxColorComponent;
            return new Color(lum, lum, lum, c.a);
        }
        private static Color Hue(Color c, Color col)
        {
            // Floor keeps a black source key from zeroing the hue entirely. The tint is scaled by
            // the key's brightest channel; e.g. key (0.5,0.2,0.1) with tint (1,0,0) gives
            // (0.5,0,0).
            float lum = Mathf.Max(0.0001f, c.maxColorComponent);
            return new Color(col.r * lum, col.g * lum, col.b * lum, c.a);
        }
        private static Gradient HueGradient(Gradient g, Color col)
        {
            Gradient o = new();
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Hue(keys[i].color, col);
            o.SetKeys(keys, g.alphaKeys);
            return o;
        }
        private static ParticleSystem.MinMaxGradient HueOf(ParticleSystem.MinMaxGradient g, Color col)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new(Hue(g.color, col));
                case ParticleSystemGradientMode.TwoColors: return new(Hue(g.colorMin, col), Hue(g.colorMax, col));
                case ParticleSystemGradientMode.Gradient: return new(HueGradient(g.gradient, col));
                // The plain gradient constructor sets Gradient mode, so RandomColor has to be set
                // back explicitly.
                case ParticleSystemGradientMode.RandomColor: return new(HueGradient(g.gradient, col)) { mode = ParticleSystemGradientMode.RandomColor };
                case ParticleSystemGradientMode.TwoGradients: return new(HueGradient(g.gradientMin, col), HueGradient(g.gradientMax, col));
                // Modes not listed are returned unchanged.
                default: return g;
            }
        }
        public static void ColourParticles(ParticleSystem? ps, Color col)
        {
            try
            {
                if (ps == null || InMimicChest(ps.transform) || ps.GetComponentInParent<NoRecolour>() != null) return;
                // One pass per particle system: without the marker a second call would multiply
                // the hue again, since Hue scales the already tinted colours.
                if (ps.GetComponent<TintedParticles>() != null) return;
                ps.gameObject.AddComponent<TintedParticles>();
                ParticleSystem.MainModule m = ps.main;
                m.startColor = HueOf(m.startColor, col);
                ParticleSystem.ColorOverLifetimeModule overLifetime = ps.colorOverLifetime;
                if (overLifetime.enabled) overLifetime.color = HueOf(overLifetime.color, col);
                ParticleSystem.ColorBySpeedModule cbs = ps.colorBySpeed;
                if (cbs.enabled) cbs.color = HueOf(cbs.color, col);
                ParticleSystem.TrailModule t = ps.trails;
                if (t.enabled)
                {
                    t.colorOverLifetime = HueOf(t.colorOverLifetime, col);
                    t.colorOverTrail = HueOf(t.colorOverTrail, col);
                }
            }
            catch (Exception e) { if (!_warned) { _warned = true; Plugin.Log.LogWarning("Particle recolour failed: " + e.Message); } }
        }


        public static Color Desaturate(Color c, float keep = 0.85f)
        {
            float lum = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
            return new Color(lum + (c.r - lum) * keep, lum + (c.g - lum) * keep, lum + (c.b - lum) * keep, c.a);
        }


        /// <param name="vivid">Colour as typed, full saturation and glow.</param>
        public static void RecolourMaterials(Renderer? r, Color col, HashSet<int>? done,
            bool particlesCarryColour = false, bool vivid = false)
        {
            try
            {
                if (r == null || InMimicChest(r.transform) || r.GetComponentInParent<NoRecolour>() != null) return;
                // Shared set across calls so a renderer reached from both the body and the held
                // item is recoloured once; a null set means no such guard.
                if (done != null && !done.Add(r.GetInstanceID())) return;
                // Reading materials gives per-renderer copies; they are handed to OwnedMaterials
                // so they are destroyed with the object instead of leaking.
                Material[] mats = r.materials;   // instances, safe to edit
                OwnedMaterials.Keep(r.gameObject, mats);
                bool mesh = r is MeshRenderer || r is SkinnedMeshRenderer;
                if (mesh)
                {
                    // Glass skins keep their own body colour; held items are still recoloured.
                    if (!IsHeld(r) && r.GetComponentInParent<GlassSkin>() != null) return;
                    // Meshes take the colour desaturated unless vivid.
                    col = vivid ? col : Desaturate(col, 0.85f);
                }
                float goldGlow = vivid && mesh ? GoldBodyGlow() : 0f;
                bool particles = particlesCarryColour && r is ParticleSystemRenderer;
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    // Textures: colour maps into greyscale.
                    // _pm suffix: anything named like this is already one of our
                    // greyscale copies.
                    foreach (string tp in m.GetTexturePropertyNames())
                        if (m.GetTexture(tp) is Texture2D t0 && t0 != null && !t0.name.EndsWith("_pm"))
                        {
                            string tn = tp.ToLowerInvariant();
                            bool keep = false;
                            // Substring match on the property name: e.g. "_BumpMap" contains
                            // "bump" and keeps its texture.
                            foreach (string k in KeepTextures)
                                if (tn.Contains(k)) { keep = true; break; }
                            if (keep) continue;
                            Texture2D? g = GreyOf(t0);
                            if (g != null) m.SetTexture(tp, g);
                        }
                    // Colour properties take the tint; a colour that already glows
                    // stays a glow with the new hue. Specular, rim and outline
                    // colours are left alone.
                    Shader? sd = m.shader;
                    int nProps = sd != null ? sd.GetPropertyCount() : 0;
                    for (int i = 0; i < nProps; i++)
                    {
                        if (sd.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                        string pn = sd.GetPropertyName(i);
                        string ln = pn.ToLowerInvariant();
                        // Property names are matched case-insensitively by substring, so any name
                        // containing these words is skipped.
                        if (ln.Contains("spec") || ln.Contains("rim") || ln.Contains("outline")) continue;
                        Color c0 = m.GetColor(pn);
                        bool glow = ln.Contains("emi") || ln.Contains("glow");
                        // A glow property that is effectively off stays off, unless a golden body
                        // glow is in force, which lights it.
                        if (glow && c0.maxColorComponent < 0.01f && goldGlow <= 0f) continue;
                        // Particle renderers get a neutral grey so the colour comes from the
                        // particle system's own hued colours; glows take the tint scaled by 0.8,
                        // or by the golden glow level for vivid meshes.
                        Color tinted = particles ? Neutral(c0) : (glow ? col * (vivid && mesh ? goldGlow : 0.8f) : col);
                        // The original alpha is kept so transparency does not change with the
                        // tint.
                        tinted.a = c0.a;
                        m.SetColor(pn, tinted);
                    }
                }
            }
            catch (Exception e) { if (!_warned) { _warned = true; Plugin.Log.LogWarning("Recolour failed: " + e.Message); } }
        }


        /// <summary>
        /// Glow level for vivid mesh bodies, from the "golden" effect settings.
        /// </summary>
        private static float GoldBodyGlow()
        {
            // Clamped to 0..1; any config failure falls back to 0.12.
            try { return Mathf.Clamp01(Plugin.Cfg != null ? Plugin.Cfg.EffectFloat("golden", "bodyGlow", 0.12f) : 0.12f); }
            catch (Exception) { return 0.12f; }
        }


        /// <summary>True when the transform or one of its nearest ancestors is a mimic chest.</summary>
        private static bool InMimicChest(Transform? t)
        {
            // Only the renderer and its five nearest ancestors are checked.
            for (int i = 0; i < 6 && t != null; i++, t = t.parent)
                if (t.name == "pm_mimic_chest") return true;
            return false;
        }


        private static readonly Dictionary<int, Texture2D> Grey = new();

        // Textures that carry the paint colour
        private static readonly string[] ColourTextures = { "_MainTex", "_EmissiveTex", "_EmissionMap" };

        // Glow colour properties
        private static readonly string[] GlowColours = { "_EmissiveColor", "_EmissionColor" };

        // Normal / metallic / mask / detail and similar textures are left as they are
        private static readonly string[] KeepTextures =
            { "bump", "normal", "metal", "mask", "smooth", "gloss", "occlusion", "height",
              "parallax", "detail", "noise", "cube", "spec", "rough", "depth", "distort", "dissolve" };


        /// <summary>Footprint of the greyscale copies, for the log.</summary>
        public static string CacheReport()
        {
            long bytes = 0;
            int n = 0;
            // Estimate: four bytes a pixel plus a third for the mip chain; e.g. 1024×1024 is about
            // 5 MB.
            foreach (Texture2D t in Grey.Values) if (t != null) { n++; bytes += (long)t.width * t.height * 4L * 4 / 3; }
            return $"{n} grey texture(s), about {bytes / (1024 * 1024)} MB";
        }


        /// <summary>Drops the greyscale copies.
        /// Each is up to a 1K RGBA, several MB of GPU memory apiece.</summary>
        public static void ClearCache()
        {
            try
            {
                // Nothing to free, and nothing is logged.
                if (Grey.Count == 0) return;
                Plugin.Log.LogInfo("Recolouring: freeing " + CacheReport());
                // Entries whose texture is already destroyed are skipped; the map is emptied
                // either way.
                foreach (Texture2D t in Grey.Values) if (t != null) UnityEngine.Object.Destroy(t);
                Grey.Clear();
            }
            catch (Exception e) { Safe.Err("Visuals.ClearCache", e); }
        }


        /// <summary>Greyscaled copy of a colour map, at most 1024 pixels a side.</summary>
        private static Texture2D? GreyOf(Texture2D src)
        {
            int id = src.GetInstanceID();
            // Cached by source instance id; a destroyed copy compares equal to null and is rebuilt
            // rather than returned.
            if (Grey.TryGetValue(id, out Texture2D? cached) && cached != null) return cached;
            RenderTexture? rt = null;
            RenderTexture old = RenderTexture.active;
            try
            {
                int w = Mathf.Min(src.width, 1024), h = Mathf.Min(src.height, 1024);
                rt = RenderTexture.GetTemporary(w, h, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Blit into a render target first so unreadable source textures can still be read
                // back with ReadPixels; the copy is also capped at 1024 a side here.
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D tex = new(w, h, TextureFormat.RGBA32, true);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                Color32[] px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // Rec.601 luma weights, brightened by 1.3 so the grey copy is not darker than
                    // the source; e.g. pure mid-grey 128 becomes 166, and anything with luma above
                    // about 196 clips to 255.
                    int l = (int)((0.3f * px[i].r + 0.59f * px[i].g + 0.11f * px[i].b) * 1.3f);
                    byte b = (byte)(l > 255 ? 255 : l);
                    px[i] = new Color32(b, b, b, px[i].a);
                }
                tex.SetPixels32(px);
                tex.Apply(true, true);
                // The suffix is what marks a texture as already greyscaled, so a later pass never
                // greys a grey copy twice.
                tex.name = src.name + "_pm";
                Grey[id] = tex;
                return tex;
            }
            catch (Exception) { return null; }
            finally
            {
                // The previous active render target is restored and the temporary released even
                // when a step throws, so a failed copy leaves rendering state as it was.
                RenderTexture.active = old;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }


        /// <summary>Is this renderer attached to the item a character is holding?</summary>
        /// <remarks>
        /// A renderer counts as held when it hangs below one of the character's
        /// skeleton bones or hand attachment points.
        /// </remarks>
        public static bool IsHeld(Renderer r)
        {
            try
            {
                if (r == null || r is ParticleSystemRenderer) return false;
                Character? c = r.GetComponentInParent<Character>();
                if (c == null) return false;
                // The bone set is built once per character and held weakly, so it goes when the
                // character is collected; bones added later are not seen.
                if (!Bones.TryGetValue(c, out HashSet<Transform>? bones))
                {
                    bones = new HashSet<Transform>();
                    foreach (SkinnedMeshRenderer sm in c.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        Transform[]? bs = sm.bones;
                        if (bs != null) foreach (Transform t in bs) if (t != null) bones.Add(t);
                    }
                    VisEquipment ve = c.GetComponentInChildren<VisEquipment>(true);
                    if (ve != null)
                    {
                        if (ve.m_leftHand != null) bones.Add(ve.m_leftHand);
                        if (ve.m_rightHand != null) bones.Add(ve.m_rightHand);
                    }
                    Bones.Add(c, bones);
                }
                // A character with no bones or hand points never counts anything as held.
                if (bones.Count == 0) return false;
                Transform root = c.transform;
                // The walk stops at the character root, so the root itself never marks a renderer
                // as held.
                for (Transform? t = r.transform; t != null && t != root; t = t.parent)
                    if (bones.Contains(t)) return true;
            }
            catch (Exception e) { Safe.Err(e); }
            return false;
        }


        /// <summary>Tints the item a character is holding.</summary>
        public static void TintHeld(GameObject go, Color col)
        {
            try
            {
                MaterialPropertyBlock mpb = new();
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                    if (InMimicChest(r.transform) || !IsHeld(r)) continue;
                    // The existing block is read first so other per-renderer overrides survive.
                    r.GetPropertyBlock(mpb);
                    mpb.SetColor("_Color", col);
                    r.SetPropertyBlock(mpb);
                }
            }
            catch (Exception e) { if (!_warned) { _warned = true; Plugin.Log.LogWarning("Tint failed: " + e.Message); } }
        }


        /// <param name="bodyOnly">true: only mesh renderers are tinted, held items and mimic chests excluded</param>
        public static void Tint(GameObject go, Color col, bool bodyOnly = false)
        {
            try
            {
                // The mark records the last tint for this object; the tint itself goes through
                // property blocks, leaving materials unshared.
                TintMark mark = go.GetComponent<TintMark>();
                if (mark == null) mark = go.AddComponent<TintMark>();
                mark.color = col;
                MaterialPropertyBlock mpb = new();
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (bodyOnly && !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                    if (bodyOnly && (InMimicChest(r.transform) || IsHeld(r))) continue;
                    r.GetPropertyBlock(mpb);
                    mpb.SetColor("_Color", col);
                    r.SetPropertyBlock(mpb);
                }
            }
            catch (Exception e) { if (!_warned) { _warned = true; Plugin.Log.LogWarning("Tint failed: " + e.Message); } }
        }


        private static readonly ConditionalWeakTable<Character, HashSet<Transform>> Bones = new();
    }


    /// <summary>
    /// Drives the animator's speed from the item's speed through the shared
    /// speed rules.
    /// </summary>
    public class AnimSpeedDriver : MonoBehaviour
    {
        public float speed = 1f;   // the item's own speed
        public float young = 1f;   // extra factor applied to speed; 1 by default

        private Animator? _anim;
        private ZNetView? _nv;
        private AnimSpeedRules.State _state;
        private bool _looked;

        private void LateUpdate()
        {
            if (!_looked)
            {
                _looked = true;
                _anim = GetComponentInChildren<Animator>(true);
                _nv = GetComponent<ZNetView>();
                // Without an animator or network view the driver turns itself off for good; the
                // lookup is made once.
                if (_anim == null || _nv == null) { enabled = false; return; }
            }
            if (_anim == null || !_anim.enabled || _nv == null || !_nv.IsValid()) return;
            // The animator is only written when the rules report a change; ownership decides how
            // the speed is settled.
            if (AnimSpeedRules.Step(ref _state, _anim.speed, speed * young, _nv.IsOwner(), out float s))
                _anim.speed = s;
        }
    }


    /// <summary>
    /// Destroys the greyscale copies when the scene is torn down: each is
    /// up to a 1K RGBA texture, several MB of GPU memory apiece.
    /// </summary>
    [HarmonyPatch]
    internal static class FreeGreyTexturesPatch
    {
        private static MethodBase? TargetMethod()
            => PatchUtil.FirstMethod(typeof(ZNetScene), "OnDestroy");
        /// <summary>
        /// The patch is skipped when the scene's OnDestroy cannot be found.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;
        /// <summary>
        /// Runs after the scene is destroyed, freeing every grey copy at once.
        /// </summary>
        private static void Postfix() => Visuals.ClearCache();
    }
}
