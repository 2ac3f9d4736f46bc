/*
 * Switches particle systems on a spawned effect on or off by name, so that only the colour wanted
 * for the kind shows. The result depends entirely on how the prefab names its systems.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MutagenicWilds
{
    // Frost, lightning and spirit looks for Surtling-style effects.
    //
    // Where the prefab carries blue or purple particle systems, those are switched on and
    // kept out of recolouring, and the other single particle systems are switched off.
    public static class SurtlingLook
    {
        public static void Apply(GameObject go, string kind)
        {
            try
            {
                // Frost and lightning keep blue systems, and spirit keeps purple. Any other kind
                // leaves the object as it is. Name matching ignores case.
                string keep = kind == "frost" || kind == "lightning" ? "blue" : kind == "spirit" ? "purple" : null;
                if (keep == null)
                {
                    return;
                }
                ParticleSystem[] all = go.GetComponentsInChildren<ParticleSystem>(true);
                bool found = false;
                foreach (ParticleSystem p in all)
                {
                    if (p.name.ToLowerInvariant().Contains(keep))
                    {
                        found = true;
                    }
                }
                // A prefab with no system of the wanted colour is left unchanged, so nothing is
                // hidden without a replacement.
                if (!found)
                {
                    return;
                }
                foreach (ParticleSystem p in all)
                {
                    string name = p.name.ToLowerInvariant();
                    bool blueOrPurple = name.Contains("blue") || name.Contains("purple");
                    if (name.Contains(keep))
                    {
                        // Activates the system and each parent up to, but not including, the root,
                        // so the root's own active state is left to the caller.
                        for (Transform t = p.transform; t != null && t != go.transform; t = t.parent)
                        {
                            t.gameObject.SetActive(true);
                        }
                        if (p.GetComponent<NoRecolour>() == null)
                        {
                            p.gameObject.AddComponent<NoRecolour>();
                        }
                    }
                    else if (!blueOrPurple && p.GetComponentsInChildren<ParticleSystem>(true).Length == 1)
                    {
                        p.gameObject.SetActive(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Surtling look failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
