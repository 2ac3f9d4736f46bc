/*
 * Brackets Growup.GrowUpdate with BreedTrack: Begin runs before the update, only when this peer
 * owns the object's network view. End runs afterward as a Harmony finalizer, so it runs even if
 * the update throws.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace MutagenicWilds
{
    // Wraps vanilla Growup's update in BreedTrack, for the owner of the growing object.
    [HarmonyPatch]
    static class GrowupPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Growup), "GrowUpdate");
        }

        /// <summary>
        /// Returning false when GrowUpdate can't be found makes Harmony skip this patch rather than
        /// fail.
        /// </summary>
        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        static void Prefix(Growup __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.IsOwner()) BreedTrack.Begin(nv);
        }

        static void Finalizer()
        {
            BreedTrack.End();
        }
    }
}
