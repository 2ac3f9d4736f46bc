// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp = 1 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum SpriteMaskInteraction { None }

    // Textures keep their pixels (row by row from the bottom left, as the engine does); nothing is drawn.
    public class Texture : Object
    {
        internal int _w, _h;
        internal Color[] _px;
        public int width => _w;
        public int height => _h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize()
        {
            var old = _px;
            _px = new Color[Math.Max(0, _w * _h)];
            if (old != null) Array.Copy(old, _px, Math.Min(old.Length, _px.Length));
        }

        internal Color Sample(int x, int y) =>
            _px == null || _w <= 0 || _h <= 0 ? default : _px[Math.Clamp(y, 0, _h - 1) * _w + Math.Clamp(x, 0, _w - 1)];

        internal static Color From32(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored: pixels are held as full-precision Color
        /// with no mipmaps, whereas Unity stores them in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _w = width; _h = height; Resize();
        }

        public Color GetPixel(int x, int y) => Sample(x, y);
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = color;
        }
        public void SetPixels(Color[] colors) => Array.Copy(colors, _px, Math.Min(colors.Length, _px.Length));
        public Color32[] GetPixels32()
        {
            var o = new Color32[_px.Length];
            for (int i = 0; i < o.Length; i++) o[i] = _px[i];
            return o;
        }
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < _px.Length; i++) _px[i] = From32(colors[i]);
        }
        /// <summary>
        /// Does nothing here, because pixel writes land straight in the array that reads come from;
        /// in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies a rectangle of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            if (src == null) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (sx + x < src._w && sy + y < src._h) SetPixel(destX + x, destY + y, src.Sample(sx + x, sy + y));
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> _pool = new List<RenderTexture>();
        bool _inUse;
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            _w = width; _h = height; this.format = format; Resize();
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // The pool never shrinks and matches only size and format, ignoring depthBuffer and
            // readWrite; Unity also matches those settings and frees temporaries that stay unused
            // for a few frames.
            foreach (var rt in _pool)
                if (!rt._inUse && rt._w == width && rt._h == height && rt.format == format) { rt._inUse = true; return rt; }
            var n = new RenderTexture(width, height, depthBuffer, format) { _inUse = true };
            _pool.Add(n);
            return n;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp._inUse = false; }
    }

    public static class Graphics
    {
        // Copies the source pixels into the destination, resampled by nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest._h; y++)
                for (int x = 0; x < dest._w; x++)
                    dest._px[y * dest._w + x] = source.Sample(x * source._w / Math.Max(1, dest._w), y * source._h / Math.Max(1, dest._h));
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot is ignored and not stored, unlike Unity, whose Sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    // A shader is a name and its property list. Shader.Find gives any name the engine's two
    // standard properties; a property a material sets is added to its shader's list.
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        internal readonly List<KeyValuePair<string, ShaderPropertyType>> _props = new List<KeyValuePair<string, ShaderPropertyType>>();

        /// <summary>
        /// Any non-empty name yields a shader here; Unity returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_found.TryGetValue(name, out var s) && s != null) return s;
            s = new Shader { name = name };
            s.Declare("_Color", ShaderPropertyType.Color);
            s.Declare("_MainTex", ShaderPropertyType.Texture);
            return _found[name] = s;
        }

        internal void Declare(string name, ShaderPropertyType type)
        {
            foreach (var p in _props) if (p.Key == name) return;
            _props.Add(new KeyValuePair<string, ShaderPropertyType>(name, type));
        }
        internal bool Has(string name) { foreach (var p in _props) if (p.Key == name) return true; return false; }
        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int propertyIndex) => _props[propertyIndex].Key;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _props[propertyIndex].Value;
    }

    // Material values live in dictionaries keyed by property name.
    public class Material : Object
    {
        internal Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        internal Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        internal Renderer _owner;

        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => (shader != null && shader.Has(name)) || _colors.ContainsKey(name) || _textures.ContainsKey(name);

        void Declare(string name, ShaderPropertyType type) => shader?.Declare(name, type);
        public void SetColor(string name, Color value) { _colors[name] = value; Declare(name, ShaderPropertyType.Color); }
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : (name == "_Color" ? new Color(1f, 1f, 1f, 1f) : default);
        public void SetTexture(string name, Texture value) { _textures[name] = value; Declare(name, ShaderPropertyType.Texture); }
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (shader != null) foreach (var p in shader._props) if (p.Value == ShaderPropertyType.Texture) names.Add(p.Key);
            foreach (var k in _textures.Keys) if (!names.Contains(k)) names.Add(k);
            return names.ToArray();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Only colors are held, unlike Unity's block, which also takes floats, vectors, matrices
        /// and textures.
        /// </summary>
        internal Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void Clear() => _colors.Clear();
        public void SetColor(string name, Color value) => _colors[name] = value;
        internal void CopyTo(MaterialPropertyBlock o)
        {
            o.Clear();
            foreach (var kv in _colors) o._colors[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        Material[] _shared = new Material[0];
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        // No camera draws anything: a renderer counts as seen while it is on and active.
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_shared.Clone(); set => _shared = value != null ? (Material[])value.Clone() : new Material[0]; }

        // The first read makes copies owned by this renderer, as the engine does.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _shared.Length; i++)
                    if (_shared[i] != null && _shared[i]._owner != this)
                        _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)", _owner = this };
                return (Material[])_shared.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block ??= new MaterialPropertyBlock();
            properties.CopyTo(_block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (_block != null) _block.CopyTo(properties); else properties.Clear();
        }

        internal virtual Bounds LocalBounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
        // World bounds: the local bounds moved and scaled by the transform (rotation is ignored).
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds;
                var s = transform.lossyScale;
                var size = Vector3.Scale(lb.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
                return new Bounds(transform.TransformPoint(lb.center), size);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Bounds localBounds { get; set; }
        internal override Bounds LocalBounds => localBounds;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public Texture cookie { get; set; }
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> _all = new List<Camera>();
        public Camera() { _all.Add(this); }

        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Read-only and taken from the fixed screen size; in Unity it can be set, and otherwise it
        /// follows the camera's own view rectangle and target.
        /// </summary>
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        // The first live camera that is on and active.
        public static Camera main
        {
            get
            {
                _all.RemoveAll(c => c == null);
                foreach (var c in _all) if (c.enabled && c.gameObject.activeInHierarchy) return c;
                return null;
            }
        }

        // A pinhole projection from the camera's transform: x, y in 0..1 across the view, z the
        // distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = transform.InverseTransformDirection(position - transform.position);
            float t = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(0.5f + l.x / (z * t * aspect) * 0.5f, 0.5f + l.y / (z * t) * 0.5f, l.z);
        }
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
    }

    // No animation plays. The parameters stand in for the controller asset: the host lists them.
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Texture = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off, BlendProbes }
}
