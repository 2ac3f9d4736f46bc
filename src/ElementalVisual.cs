using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The element's colour on a creature: its renderers, its lights, and
    /// every item it holds.
    /// </summary>
    public class ElementalMark : MonoBehaviour
    {
        public Color col = Color.white;

        // Fire as a real flame, on the creature itself.
        public bool fire;
        public bool vivid;
        public Color? flameTint;    // decided ONCE at Look, before any body exists

        // The renderers already recoloured.
        readonly HashSet<int> _done = new HashSet<int>();
        Light[]    _lights = new Light[0];
        float      _next;
        float      _age;

        void LateUpdate()
        {
            // Every eighth frame, the creature's lights take the element's
            // colour.
            if (_lights.Length == 0 || (Time.frameCount & 7) != 0) return;
            for (int i = 0; i < _lights.Length; i++)
            {
                var l = _lights[i];
                // Only the RGB is compared. The light is written with alpha 1 and only when its
                // colour differs.
                if (l != null && (l.color.r != col.r || l.color.g != col.g || l.color.b != col.b))
                    l.color = new Color(col.r, col.g, col.b, 1f);
            }
        }

        // ------------------------------------------------------------- Items

        /// A held item arrived: give the element its colour.
        public void OnItemAttached(GameObject item)
        {
            if (item == null) return;

            // The shared _done set keeps a renderer coloured once, whether it is reached through a
            // held item or a body rescan.
            Visuals.RecolourHeld(item, col, _done, flameTint, vivid);
            FxPlayer.Recolor(item, col, _done, false);
        }

        /// The mob's renderers and lights are picked up again now and then,
        /// so anything that appears later is coloured too.
        void Update()
        {
            if (Time.time < _next) return;

            // Once a second at first, then less often as the creature
            // settles.
            var wait = _age < 10f ? 1f : _age < 60f ? 5f : 30f;
            _next  = Time.time + wait;
            _age  += wait;

            Visuals.Recolour(gameObject, col, _done, flameTint, vivid);
            FxPlayer.Recolor(gameObject, col, _done, false);
            // Inactive children are included, so lights that are switched on later are already
            // listed.
            _lights = GetComponentsInChildren<Light>(true);
        }
    }

    /// An item attached to an elemental creature takes the element's colour.
    [HarmonyPatch]
    static class ElementalWeaponRecolour
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(VisEquipment), "AttachItem");
        }

        static bool Prepare()
        {
            // The patch is skipped when VisEquipment has no AttachItem method to hook.
            return TargetMethod() != null;
        }

        static void Postfix(VisEquipment __instance, GameObject __result)
        {
            if (__result == null || __instance == null) return;
            try
            {
                var mark = __instance.GetComponentInParent<ElementalMark>();
                if (mark != null) mark.OnItemAttached(__result);
            }
            catch (Exception ex) { Safe.Err("Weapon recolour", ex); }
        }
    }
}
