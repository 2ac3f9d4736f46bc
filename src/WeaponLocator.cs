using System;
using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Finds the real weapon mesh on a character and works out its measurements.
    ///
    /// "Weapon" here means whatever mesh sits in the hand that holds the current
    /// item, with shield parts left out.
    /// </summary>
    public static class WeaponLocator
    {
        /// <summary>
        /// The weapon's meshes on this character, or an empty array if there is
        /// nothing sensible to attach to (bare hands, shield only, no mesh).
        /// </summary>
        public static Renderer[] Find(Character c)
        {
            try
            {
                // A null character yields an empty array rather than null, so callers can always
                // iterate the result.
                if (c == null) return new Renderer[0];
                var list = new List<Renderer>();

                var vis = c.GetComponentInChildren<VisEquipment>(true);
                var hand = vis != null ? WeaponHand(c, vis) : null;

                if (hand != null)
                {
                    // Particle renderers are skipped because they carry no mesh bounds to measure.
                    // Only mesh and skinned mesh renderers count, and shield parts are dropped.
                    foreach (var r in hand.GetComponentsInChildren<Renderer>(true))
                        if (r != null && !(r is ParticleSystemRenderer) &&
                            (r is MeshRenderer || r is SkinnedMeshRenderer) &&
                            !IsShield(r.transform, hand))
                            list.Add(r);
                    // A found hand returns its meshes even when the list ends up empty, and never
                    // falls through to the whole-character scan.
                    return list.ToArray();
                }

                // Equipment visuals but no filled hand: nothing is held. Without
                // equipment visuals at all (static setups, scripted NPCs), fall back
                // to the held meshes anywhere on the character.
                if (vis != null) return list.ToArray();
                // This fallback accepts only MeshRenderer, not skinned meshes, and only those that
                // Visuals.IsHeld reports as held.
                foreach (var r in c.GetComponentsInChildren<Renderer>(true))
                    if (r != null && r is MeshRenderer && Visuals.IsHeld(r)) list.Add(r);
                return list.ToArray();
            }
            catch (Exception e) { Safe.Err("WeaponLocator.Find", e); return new Renderer[0]; }
        }

        /// <summary>
        /// True if any of these renderers has been destroyed (a swapped item).
        /// Callers re-measure when this happens instead of touching null Unity objects.
        /// </summary>
        public static bool Stale(Renderer[] weapon)
        {
            if (weapon == null) return false;
            // Unity's overloaded == treats a destroyed object as null, so a swapped-out weapon
            // shows up here.
            for (int i = 0; i < weapon.Length; i++)
                if (weapon[i] == null) return true;
            return false;
        }

        /// <summary>
        /// The hand actually holding the weapon: the right hand first, or the
        /// left hand first when the current item is a bow or a torch, then the
        /// other hand.
        /// </summary>
        public static Transform HandOf(Character c)
        {
            try
            {
                if (c == null) return null;
                var vis = c.GetComponentInChildren<VisEquipment>(true);
                return vis != null ? WeaponHand(c, vis) : null;
            }
            catch (Exception e) { Safe.Err("WeaponLocator.HandOf", e); return null; }
        }

        private static Transform WeaponHand(Character c, VisEquipment vis)
        {
            // If reading the current item fails, this stays false and the right hand is tried
            // first.
            bool swapped = false;
            try
            {
                var h = c as Humanoid;
                var cw = h != null ? h.GetCurrentWeapon() : null;
                if (cw != null && cw.m_shared != null)
                    swapped = cw.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                           || cw.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
            }
            catch (Exception e) { Safe.Err("WeaponLocator.hand", e); }
            // Bows and torches are held in the left hand, so that hand is checked first for them.
            Transform primary   = swapped ? vis.m_leftHand : vis.m_rightHand;
            Transform secondary = swapped ? vis.m_rightHand : vis.m_leftHand;
            if (HoldsWeapon(primary))  return primary;
            if (HoldsWeapon(secondary)) return secondary;
            // Null means neither hand holds a non-shield mesh, for example bare hands or a shield
            // alone.
            return null;
        }

        private static bool HoldsWeapon(Transform hand)
        {
            if (hand == null) return false;
            foreach (var r in hand.GetComponentsInChildren<Renderer>(true))
                if (r != null && !(r is ParticleSystemRenderer) &&
                    (r is MeshRenderer || r is SkinnedMeshRenderer) &&
                    !IsShield(r.transform, hand)) return true;
            return false;
        }

        private static bool IsShield(Transform t, Transform hand)
        {
            // The walk goes up at most 8 parents and stops at the hand itself, so names above the
            // hand, such as the character root, never mark a weapon as a shield.
            for (int i = 0; i < 8 && t != null; i++, t = t.parent)
            {
                // The match is a case-insensitive substring test, so any node name containing
                // "shield", "buckler" or "tower" excludes every mesh below it.
                if (t.name.IndexOf("shield",  StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.name.IndexOf("buckler", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.name.IndexOf("tower",   StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (t == hand) break;
            }
            return false;
        }

        /// <summary>
        /// Where the weapon is in world space and roughly how long and thick it is.
        ///
        /// Real extent from the picked mesh's bounds (localBounds.size * lossyScale).
        /// </summary>
        public static bool Measure(Renderer[] weapon, out Vector3 centre, out Vector3 axis, out float length, out float thickness)
        {
            // The defaults (0.5 long, 0.05 thick, pointing up) are set before any early return, so
            // callers that ignore the false result still get usable values.
            centre = Vector3.zero; axis = Vector3.up; length = 0.5f; thickness = 0.05f;
            if (weapon == null) return false;
            try
            {
                Renderer best = null; Bounds bestBounds = new Bounds(); float bestExtent = -1f;
                for (int i = 0; i < weapon.Length; i++)
                {
                    var r = weapon[i];
                    // Disabled or inactive meshes are ignored, so a hidden part can never be
                    // picked as the weapon.
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    Bounds b; if (!LocalBounds(r, out b)) continue;
                    Vector3 s = r.transform.lossyScale;
                    // The extent is the largest world-space side. For example, size (0.1, 1.2,
                    // 0.1) at scale 0.8 gives 0.96. Abs keeps mirrored (negative) scales positive.
                    float extent = Mathf.Max(b.size.x * Mathf.Abs(s.x),
                                    Mathf.Max(b.size.y * Mathf.Abs(s.y),
                                              b.size.z * Mathf.Abs(s.z)));
                    // The mesh with the largest extent wins, so a long blade beats a small pommel
                    // or gem. A strict > keeps the first mesh on ties.
                    if (extent > bestExtent) { bestExtent = extent; best = r; bestBounds = b; }
                }
                if (best == null) return false;

                var t = best.transform; Vector3 s2 = t.lossyScale;
                float wx = bestBounds.size.x * Mathf.Abs(s2.x);
                float wy = bestBounds.size.y * Mathf.Abs(s2.y);
                float wz = bestBounds.size.z * Mathf.Abs(s2.z);
                // LongAxis returns 0 for x and 1 for y. Any other value is treated as z.
                switch (WeaponFxRules.LongAxis(wx, wy, wz))
                {
                    case 1:  axis = Vector3.up; break;
                    case 0:  axis = Vector3.right; break;
                    default: axis = Vector3.forward; break;
                }
                axis = t.TransformDirection(axis).normalized;
                // This guards against a degenerate transform, for example a zero scale, which
                // would leave a zero-length direction.
                if (axis.sqrMagnitude < 0.5f) axis = Vector3.up;

                centre = t.TransformPoint(bestBounds.center);
                WeaponFxRules.Box(wx, wy, wz, out length, out thickness);
                return true;
            }
            catch (Exception e) { Safe.Err("WeaponLocator.Measure", e); return false; }
        }

        /// <summary>The mesh's bounds in its own space, whatever kind of renderer it is on.</summary>
        private static bool LocalBounds(Renderer r, out Bounds b)
        {
            b = default(Bounds);
            var skinned = r as SkinnedMeshRenderer;
            // A skinned renderer has no MeshFilter, so its own localBounds are used. Bounds near
            // zero size (squared size 1e-6 or less) are rejected as unmeasurable.
            if (skinned != null) { b = skinned.localBounds; return b.size.sqrMagnitude > 1e-6f; }
            var mf = r.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) { b = mf.sharedMesh.bounds; return b.size.sqrMagnitude > 1e-6f; }
            return false;
        }
    }
}
