using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The one size reference every aura and area reads its range through, so one mob at any
    /// size puts auras and abilities in the same place.
    /// </summary>
    public static class AuraSize
    {
        public const float Reference = 1.2f;

        /// <summary>
        /// The creature's body, in metres, measured from its collider, so a configured radius
        /// is read as a multiple of the mob you are looking at.
        /// </summary>
        public static float BodySize(Character c)
        {
            if (c == null) return Reference;
            try
            {
                Collider col = c.GetComponent<Collider>() ?? c.GetComponentInChildren<Collider>();
                Vector3 s = c.transform.lossyScale;
                // The largest absolute axis, at least 0.3, so a flipped or tiny scale still gives
                // a usable size.
                float scale = Mathf.Max(0.3f, Mathf.Max(Mathf.Abs(s.x),
                    Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
                // measure the collider, falling back on the character's own radius
                CapsuleCollider cap = col as CapsuleCollider;
                if (cap != null)
                    return Mathf.Max(0.3f, 0.5f * (Mathf.Max(cap.height, cap.radius * 2f)
                        + (cap.radius * 2f)) * scale);
                // World bounds diagonal over 1.7; the bounds already include scale, so scale is
                // not applied again.
                if (col != null) return Mathf.Max(0.3f, col.bounds.size.magnitude / 1.7f);
                return Mathf.Max(0.3f, c.GetRadius() * 2.4f * scale);
            }
            catch (System.Exception) { return Reference; }
        }

        /// <summary>
        /// The multiplier an aura's configured radius is multiplied by. <paramref name="scaling"/>
        /// 0 keeps the configured radius; 1 scales it fully with the body. The result is clamped
        /// to 0.5 to 3.
        /// </summary>
        public static float Factor(Character c, float scaling)
        {
            float k = Mathf.Clamp01(scaling);
            // The power blends between no scaling and full scaling; a body twice the reference at
            // 0.6 gives about 1.52.
            return Mathf.Clamp(Mathf.Pow(BodySize(c) / Reference, k), 0.5f, 3f);
        }

        public static float Radius(Character c, string id, float defaultRadius)
        {
            MutationConfig cfg = Plugin.Cfg;
            float baseR = cfg.EffectFloat(id, "auraRadius", defaultRadius);
            // Without a mob, the configured radius is used unscaled, with a floor of 0.5 m.
            if (c == null) return Mathf.Max(0.5f, baseR);
            return Mathf.Max(0.5f, baseR * Factor(
                c, cfg.EffectFloat(id, "sizeScaling", 0.6f)));
        }
    }
}
