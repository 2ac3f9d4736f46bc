// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
// Physics queries answered from the colliders in the scene; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    [Flags]
    public enum RigidbodyConstraints { FreezeAll = 126 }

    public struct LayerMask
    {
        // Unity's built-in layers, then the named layers the code asks for.
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
            builtIn.CopyTo(s_names, 0);
            string[] named = { "character", "piece", "terrain", "static_solid", "Default_small", "viewblock", "vehicle", "character_trigger" };
            named.CopyTo(s_names, 8);
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    // The data sits behind one private reference, so (as with the engine's own struct) callers may read
    // a hit filled by an `out` inside a short-circuit condition without a definite-assignment error.
    public struct RaycastHit
    {
        readonly float m_Distance;
        internal RaycastHit(float distance) => m_Distance = distance;
        public float distance => m_Distance;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, 0f, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        /// <summary>
        /// The body is empty here because every query reads the transforms when it runs. Unity's
        /// call pushes pending transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q != QueryTriggerInteraction.Ignore;
            foreach (var go in GameObject.s_scene.ToArray())
            {
                if (go.m_destroyed || (mask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go.GetComponents<Collider>())
                    if (triggers || !c.isTrigger) yield return c;
            }
        }

        // Sphere tracing along the ray against each collider's distance field; a shape the cast starts
        // inside of is not reported, as in the engine.
        static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            float len = direction.magnitude;
            if (len < 1e-6f) return false;
            Vector3 dir = direction / len;
            bool any = false;
            foreach (var c in Colliders(mask, q))
            {
                if (c.Distance(origin) - radius <= 0f) continue;
                float t = 0f;
                // A hit is accepted once the traced point is within 1e-4 of the surface, and the
                // trace stops after 512 steps. A hit that needs more steps, such as a ray grazing
                // a shape, is missed, where Unity's casts are exact.
                for (int i = 0; i < 512 && t <= maxDistance; i++)
                {
                    Vector3 p = origin + dir * t;
                    float d = c.Distance(p) - radius;
                    if (d < 1e-4f)
                    {
                        if (!any || t < hit.distance)
                        {
                            hit = new RaycastHit(t);
                            any = true;
                        }
                        break;
                    }
                    t += d;
                }
            }
            return any;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // World-space distance from a point to the shape's surface (negative inside).
        internal virtual float Distance(Vector3 p) => float.PositiveInfinity;
        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * MaxAbs(MaxAbs(s.x, s.y), s.z); } }
        public override Bounds bounds { get { float r = WorldRadius; return new Bounds(transform.position, new Vector3(r, r, r) * 2f); } }
        internal override float Distance(Vector3 p) => (p - transform.position).magnitude - WorldRadius;
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // Along the local y axis.
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * MaxAbs(s.x, s.z);
            float half = Mathf.Max(height * Mathf.Abs(s.y) * 0.5f - r, 0f);
            Vector3 c = transform.position, d = transform.rotation * Vector3.up;
            a = c - d * half; b = c + d * half;
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out var r);
                var box = new Bounds(a, new Vector3(r, r, r) * 2f);
                box.Encapsulate(new Bounds(b, new Vector3(r, r, r) * 2f));
                return box;
            }
        }
        internal override float Distance(Vector3 p)
        {
            Segment(out var a, out var b, out var r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * t)).magnitude - r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 Half { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f; } }
        public override Bounds bounds
        {
            get
            {
                Vector3 h = Half, c = transform.position;
                Quaternion q = transform.rotation;
                Vector3 x = q * new Vector3(h.x, 0, 0), y = q * new Vector3(0, h.y, 0), z = q * new Vector3(0, 0, h.z);
                var ext = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                return new Bounds(c, ext * 2f);
            }
        }
        internal override float Distance(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position), h = Half;
            var d = new Vector3(Mathf.Abs(l.x) - h.x, Mathf.Abs(l.y) - h.y, Mathf.Abs(l.z) - h.z);
            return Vector3.Max(d, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }
}
