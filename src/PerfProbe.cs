using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Logs slow frames for lag reports, with what this mod had running at that moment
    /// (how many element and weapon looks are live, how many Elemental and Volatile creatures,
    /// how many Volatile are charging, and how many effect copies were made).
    /// </summary>
    public static class PerfProbe
    {
        private static readonly PerfWindow Window = new PerfWindow();

        /// <summary>Feeds the frame time to the window and logs when it reports slow frames.</summary>
        public static void Tick()
        {
            try
            {
                // Window.Add reports only when a slow stretch is over; the creature counts below
                // are then taken from that single frame.
                if (!Window.Add(Time.unscaledDeltaTime, Time.unscaledTime, out float worst)) return;
                int mutated = MobRegistry.ByChar.Count;
                int charging = 0, elem = 0, volatiles = 0;
                foreach (var e in MobRegistry.ByChar.Values)
                {
                    if (e == null) continue;
                    if (e.Has(Mut.Elemental)) elem++;
                    if (e.Has(Mut.Volatile))
                    {
                        volatiles++;
                        // Charging is checked only for Volatile creatures whose network view is
                        // still valid, so despawned entries add nothing.
                        if (e.nv != null && e.nv.IsValid() && VolatileEffect.Charging(e.nv.GetZDO(), out _)) charging++;
                    }
                }
                Plugin.Log.LogInfo("Slow frames: " + worst.ToString("0.0") + " ms on average (" +
                    (1000f / Mathf.Max(1f, worst)).ToString("0") + " fps) over " + PerfWindow.WindowSeconds.ToString("0") + " s. " +
                    "This mod had: " + FireBody.Live + " element look(s) and " + WeaponFx.Live +
                    " weapon look(s) live, " + elem + " Elemental(s) and " + volatiles + " Volatile (" +
                    charging + " charging) among " + mutated + " mutated creatures; effect copies made: " +
                    FxLite.Report());
            }
            catch (Exception e) { Safe.Err("Perf probe", e); }
        }
    }
}
