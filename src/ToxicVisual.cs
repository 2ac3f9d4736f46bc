/*
 * Finds one cloud prefab per session and shows copies of it in three ways: broadcast to nearby
 * peers through a routed RPC, built as a tinted child of a given object, or measured on a hidden
 * copy. Resolve picks the prefab from config, then from the Oozer prefabs' effect and attack
 * lists, then from fixed name guesses. Received clouds are rate-limited, checked against the
 * locally resolved name and spawned with their gameplay components stripped. Probe simulates the
 * particles to learn how far the cloud reaches. ScaleFor, or the frame-budgeted ScaleNow, uses
 * that to find the scale for a wanted radius, caching results per prefab and per radius.
 */
using System;
using System.Collections.Generic;

using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // Toxic should look like an Oozer attack cloud, since that is the hazard it is supposed
    // to evoke.
    public static class ToxicVisual
    {
        /// <summary>
        /// Register and Broadcast must use this same name on every peer.
        /// </summary>
        private const string Rpc = "pm_toxcloud";
        public static void Register()
        {
            // Without the routed RPC instance nothing is registered, so this must run after that
            // instance exists for clouds from other peers to appear.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<Vector3, float, string>(Rpc, OnCloud);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Toxic: could not register cloud RPC: " + ex.Message);
            }
        }

        // Sent to the peers within 105 m of the cloud.
        public static void Broadcast(Vector3 pos, float life)
        {
            string fx = Resolve();
            // Nothing is sent until a cloud prefab has been resolved on this peer.
            if (string.IsNullOrEmpty(fx) || ZRoutedRpc.instance == null)
            {
                return;
            }
            // The three values after the RPC name must match the Vector3, float, string signature
            // registered for OnCloud, in that order.
            FxNet.Send(pos, 105f, Rpc, pos, life, fx);
        }

        // At most 20 clouds are drawn per second.
        private static float _winStart;
        private static int _winCount;

        // name is the server's, checked against this client's: never instantiate an
        // arbitrary prefab name off the network.
        private static void OnCloud(long sender, Vector3 pos, float life, string name)
        {
            try
            {
                // A non-finite lifetime drops the message before it counts against the rate limit.
                if (float.IsNaN(life) || float.IsInfinity(life))
                {
                    return;
                }
                // Windows are fixed one-second spans on unscaled time, so pausing or a changed
                // time scale does not move the limit. The counter rises before the name check, so
                // rejected clouds also use up the window.
                if (Time.unscaledTime - _winStart > 1f)
                {
                    _winStart = Time.unscaledTime;
                    _winCount = 0;
                }
                if (++_winCount > 20)
                {
                    return;
                }
                if (!FxRules.SameName(name, Resolve()))
                {
                    return;
                }
                // The lifetime is held between 0.5 s and 30 s, whatever the sender asked for.
                SpawnLocal(pos, Mathf.Clamp(life, 0.5f, 30f), name);
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Toxic: cloud visual failed: " + ex.Message);
                }
            }
        }

        // Drawn only on clients, and only within 100 m of the local player.
        private static void SpawnLocal(Vector3 pos, float life, string name)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }
            Player p = Player.m_localPlayer;
            // 10000 is 100 squared, compared against the squared distance to avoid a square root.
            // With no local player the distance check is skipped.
            if (p != null && (p.transform.position - pos).sqrMagnitude > 10000f)
            {
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }
            GameObject prefab = scene.GetPrefab(name);
            if (prefab == null)
            {
                return;
            }
            // The holder is created once and kept across scene loads. Because it is inactive,
            // children instantiated under it start inactive in the hierarchy.
            if (_holder == null)
            {
                _holder = new GameObject("MutagenicWilds_holder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            // DestroyImmediate removes these before the copy is ever activated, so none of them
            // run on the spawned cloud.
            Strip<Aoe>(go);
            Strip<Projectile>(go);
            Strip<TimedDestruction>(go);
            Strip<ZNetView>(go);
            // 1 = the prefab's own size.
            float visualScale = Plugin.Cfg.EffectFloat("toxic", "cloudVisualScale", 1f);
            // Moves the copy to the scene root. From here its own active flag decides, and
            // SetActive below turns it on.
            go.transform.SetParent(null, false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.identity;
            // A zero or negative config value leaves the prefab's own size, as does a value of
            // about 1.
            if (visualScale > 0f && !Mathf.Approximately(visualScale, 1f))
            {
                go.transform.localScale *= visualScale;
            }
            go.SetActive(true);
            // the holder is inactive so the stripped components never Awake.
            UnityEngine.Object.Destroy(go, Mathf.Max(0.5f, life));
        }

        // A cleaned, recoloured and silent copy of the cloud under the given parent.
        public static GameObject Build(Transform parent, float scale, Color tint, float life, string prefabName = null)
        {
            try
            {
                // A null prefabName falls back to the resolved cloud. A missing prefab or any
                // exception returns null, so callers must cope with having no visual.
                string name = prefabName ?? Resolve();
                ZNetScene scene = ZNetScene.instance;
                GameObject prefab = name != null && scene != null ? scene.GetPrefab(name) : null;
                if (prefab == null)
                {
                    return null;
                }
                GameObject go = FxPlayer.Clean(prefab);
                // Parent and scale are set before ScaleLook, because ScaleLook compares the copy's
                // world scale, which includes the parent's, with the prefab's.
                go.transform.SetParent(parent, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                if (scale > 0f && !Mathf.Approximately(scale, 1f))
                {
                    go.transform.localScale *= scale;
                }
                ScaleLook(go, prefab, scale);
                FxPlayer.Recolor(go, tint);
                Mute(go);
                go.SetActive(true);
                UnityEngine.Object.Destroy(go, Mathf.Max(0.5f, life));
                return go;
            }
            catch (Exception ex)
            {
                // _warned is shared by OnCloud, Build and Probe, so only the first failure among
                // them is logged in a session.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Cloud visual failed: " + ex.Message);
                }
                return null;
            }
        }

        // Silences the copy.
        private static void Mute(GameObject go)
        {
            // Removes the ZSFX components and disables every audio source, inactive ones included,
            // so the copy stays silent when it activates.
            FxPlayer.Strip<ZSFX>(go);
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
            {
                a.playOnAwake = false;
                a.enabled = false;
            }
        }

        /// <summary>
        /// Maps a prefab name to its reach in metres at scale 1. Only successful measurements are
        /// stored.
        /// </summary>
        private static readonly Dictionary<string, float> _native = new Dictionary<string, float>();
        /// <summary>
        /// Maps a prefab name plus rounded radius, such as name/2.50, to the solved scale. ScaleFor
        /// and ScaleNow share this cache.
        /// </summary>
        private static readonly Dictionary<string, float> _solved = new Dictionary<string, float>();

        // How far the cloud reaches at its own size, measured once per prefab.
        public static float NativeRadius(string prefabName = null)
        {
            string name = prefabName ?? Resolve();
            if (name == null)
            {
                // 3 m is the assumed reach when no cloud is known or it cannot be measured.
                return 3f;
            }
            float cached;
            if (_native.TryGetValue(name, out cached))
            {
                return cached;
            }
            float measured = Probe(name, 1f);
            // A failed measurement is not cached, so the next call measures again.
            if (measured <= 0.01f)
            {
                return 3f;
            }
            _native[name] = measured;
            Plugin.Log.LogInfo("Drenching mist: '" + name + "' reaches " + measured.ToString("0.00") + " m at its own size");
            return measured;
        }

        // The cloud's scale for a drenching radius, rounded to a quarter of a metre.
        public static float ScaleFor(float desired, string prefabName = null)
        {
            string name = prefabName ?? Resolve();
            // The wanted radius is rounded to the nearest quarter metre with a 0.5 m floor, so
            // nearby requests share one cache entry: 2.6 becomes round(10.4) / 4 = 2.5.
            float want = Mathf.Max(0.5f, Mathf.Round(desired * 4f) / 4f);
            if (name == null)
            {
                // With no cloud, the scale assumes the 3 m fallback reach and is not cached.
                return want / 3f;
            }
            string key = name + "/" + want.ToString("0.00");
            float cachedScale;
            if (_solved.TryGetValue(key, out cachedScale))
            {
                return cachedScale;
            }
            // The first guess assumes reach grows linearly with scale, with the native reach
            // floored at 0.3 m. For example, a 5 m wish on a 2.5 m cloud starts at scale 2.
            float baseScale = want / Mathf.Max(0.3f, NativeRadius(name));
            float result = 0f;
            for (int pass = 0; pass < 4; pass++)
            {
                result = Probe(name, baseScale);
                // Stops when a probe fails or lands within 4% of the wish. Otherwise the scale is
                // multiplied by want / measured, limited to 0.4..2.5 per step: measuring 4.5 m for
                // 5 m turns 2 into 2.22. After the fourth probe the correction is applied without
                // another measurement.
                if (result <= 0.01f || Mathf.Abs(result - want) / want < 0.04f)
                {
                    break;
                }
                baseScale *= Mathf.Clamp(want / result, 0.4f, 2.5f);
            }
            // The scale is clamped to 0.05..12 and cached even if no probe succeeded.
            baseScale = Mathf.Clamp(baseScale, 0.05f, 12f);
            _solved[key] = baseScale;
            // At most 12 solve messages are logged, counted across ScaleFor and ScaleNow.
            if (_solveLogs++ < 12)
            {
                Plugin.Log.LogInfo("Drenching mist: for a reach of " + want.ToString("0.00") + " m the cloud is scaled "
                    + baseScale.ToString("0.00") + (result > 0.01f ? " (measured " + result.ToString("0.00") + " m)" : " (not measured)"));
            }
            return baseScale;
        }

        private static int _solveLogs;

        private static int _probeFrame = -1;
        /// <summary>
        /// These hold the scale ScaleNow is testing per key and how many probes it has used. Both
        /// entries are removed once the key is solved.
        /// </summary>
        private static readonly Dictionary<string, float> _trial = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> _trialRounds = new Dictionary<string, int>();

        // One measurement per frame.
        private static bool Budget()
        {
            // The first call in a frame takes that frame's single measurement, and later calls get
            // false. Every key shares this budget, so several clouds being solved at once advance
            // by one probe per frame in total.
            if (Time.frameCount == _probeFrame)
            {
                return false;
            }
            _probeFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Frame-spread version of ScaleFor. Each call does at most one measurement and returns the
        /// best scale so far. final is true once the value is cached and will not change, or when
        /// no cloud is known or its native reach could not be measured.
        /// </summary>
        public static float ScaleNow(float desired, out bool final, string prefabName = null)
        {
            string name = prefabName ?? Resolve();
            float want = Mathf.Max(0.5f, Mathf.Round(desired * 4f) / 4f);
            final = true;
            if (name == null)
            {
                return want / 3f;
            }
            string key = name + "/" + want.ToString("0.00");
            float done;
            if (_solved.TryGetValue(key, out done))
            {
                return done;
            }
            final = false;
            float native;
            if (!_native.TryGetValue(name, out native))
            {
                // Measuring the native reach uses this frame's budget, so the Budget check further
                // down fails and the first trial probe waits for a later frame.
                if (!Budget())
                {
                    return want / 3f;
                }
                native = NativeRadius(name);
                // The native measurement failed. The 3 m fallback is returned as final but not
                // cached, so a later call measures again.
                if (!_native.ContainsKey(name))
                {
                    final = true;
                    return want / 3f;
                }
            }
            float scale;
            if (!_trial.TryGetValue(key, out scale))
            {
                scale = want / Mathf.Max(0.3f, native); // prediction from the unscaled reach, assuming it scales
            }
            if (!Budget())
            {
                return Mathf.Clamp(scale, 0.05f, 12f);
            }
            int rounds;
            // A missing entry leaves rounds at 0.
            _trialRounds.TryGetValue(key, out rounds);
            float got = Probe(name, scale);
            rounds++;
            // Settles on the scale just probed when the probe failed, came within 4%, or was the
            // fourth one. Unlike ScaleFor, no last correction is made.
            if (got <= 0.01f || Mathf.Abs(got - want) / want < 0.04f || rounds >= 4)
            {
                scale = Mathf.Clamp(scale, 0.05f, 12f);
                _solved[key] = scale;
                _trial.Remove(key);
                _trialRounds.Remove(key);
                if (_solveLogs++ < 12)
                {
                    Plugin.Log.LogInfo("Drenching mist: for a reach of " + want.ToString("0.00") + " m the cloud is scaled "
                        + scale.ToString("0.00") + (got > 0.01f ? " (measured " + got.ToString("0.00") + " m)" : " (not measured)"));
                }
                final = true;
                return scale;
            }
            scale *= Mathf.Clamp(want / got, 0.4f, 2.5f);
            _trial[key] = scale;
            _trialRounds[key] = rounds;
            return Mathf.Clamp(scale, 0.05f, 12f); // the displayed cloud moves to match while the measure homes in
        }

        /// <summary>
        /// Builds a cleaned, silent, unlit copy at the given scale and runs its particle systems
        /// for 4 s. It returns the 92nd-percentile horizontal reach of the particles, or 0 when the
        /// prefab is missing, fewer than 5 particles were seen, or anything throws.
        /// </summary>
        private static float Probe(string name, float scale)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                GameObject prefab = scene != null ? scene.GetPrefab(name) : null;
                if (prefab == null)
                {
                    return 0f;
                }
                float radius = 0f;
                GameObject go = FxPlayer.Clean(prefab);
                try
                {
                    go.transform.SetParent(null, false);
                    // Distances are taken relative to the copy's own position, so where it is
                    // placed does not change the result.
                    go.transform.position = new Vector3(0f, -3000f, 0f);
                    go.transform.rotation = Quaternion.identity;
                    if (!Mathf.Approximately(scale, 1f))
                    {
                        go.transform.localScale *= scale;
                    }
                    ScaleLook(go, prefab, scale);
                    Mute(go);
                    foreach (Light l in go.GetComponentsInChildren<Light>(true))
                    {
                        l.enabled = false;
                    }
                    // Systems are collected before activation, inactive ones included.
                    ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
                    go.SetActive(true);
                    List<float> dists = new List<float>();
                    Vector3 o = go.transform.position; // distances are horizontal, from the cloud's origin
                    foreach (ParticleSystem ps in systems)
                    {
                        ParticleSystem.MainModule main = ps.main;
                        if (main.maxParticles <= 0)
                        {
                            continue;
                        }
                        // At most 2000 particles are read per system per sample.
                        ParticleSystem.Particle[] buf = new ParticleSystem.Particle[Mathf.Min(main.maxParticles, 2000)];
                        // Two samples, two seconds apart.
                        ps.Simulate(2f, false, true, true);
                        // The first Simulate call restarts each system and runs it 2 s with a
                        // fixed time step. The second pass adds 2 s more without restarting,
                        // giving samples at 2 s and 4 s. withChildren is false because every
                        // system in the hierarchy is simulated on its own here.
                        for (int pass = 0; pass < 2; pass++)
                        {
                            if (pass == 1)
                            {
                                ps.Simulate(2f, false, false, true);
                            }
                            int n = ps.GetParticles(buf);
                            for (int i = 0; i < n; i++)
                            {
                                Vector3 s = buf[i].position;
                                // Local-space positions are turned into world space. Each distance
                                // adds half the particle's current size, so the cloud's edge is
                                // measured rather than the particle centres.
                                Vector3 w = main.simulationSpace != ParticleSystemSimulationSpace.World ? ps.transform.TransformPoint(s) : s;
                                float dx = w.x - o.x;
                                float dz = w.z - o.z;
                                dists.Add(Mathf.Sqrt(dx * dx + dz * dz) + buf[i].GetCurrentSize(ps) * 0.5f);
                            }
                        }
                    }
                    // With fewer than 5 distances the radius stays 0, which callers treat as a
                    // failed measurement.
                    if (dists.Count >= 5)
                    {
                        // The index is 92% of the count, truncated: with 50 distances the 47th
                        // smallest, dists[46], is taken and then held to 0.2..60 m.
                        dists.Sort();
                        // The upper tail rather than the maximum: one stray mote should not
                        // set the reach.
                        radius = Mathf.Clamp(dists[Mathf.Min(dists.Count - 1, (int)(dists.Count * 0.92f))], 0.2f, 60f);
                    }
                }
                finally
                {
                    // The copy is destroyed immediately, even when measuring throws, so none
                    // outlives the call.
                    UnityEngine.Object.DestroyImmediate(go);
                }
                return radius;
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Cloud measure failed: " + ex.Message);
                }
                return 0f;
            }
        }

        // Particle systems follow the hierarchy's scale. World-space systems also get their
        // start speed scaled, and lights their range, by the copy's scale against the prefab's.
        private static void ScaleLook(GameObject go, GameObject prefab, float scale)
        {
            // Ratio of the copy's world x scale to the prefab's, each floored at 0.05. A unit
            // prefab copied at scale 2 under an unscaled parent gives 2, doubling world-space
            // start speed and light range. Only the x axis is considered.
            float correct = Mathf.Max(0.05f, go.transform.lossyScale.x / Mathf.Max(0.05f, prefab.transform.lossyScale.x));
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                {
                    main.startSpeedMultiplier *= correct;
                }
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.range *= correct;
            }
        }

        private static void Strip<T>(GameObject go) where T : Component
        {
            // DestroyImmediate rather than Destroy, so the components are gone before the copy is
            // activated in the same frame. Inactive children are included.
            foreach (T c in go.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
        }

        // The cloud prefab name in use, or an empty string.
        internal static string ApprovedCloud()
        {
            // Returns an empty string, never null, when no cloud is known.
            return Resolve() ?? "";
        }

        private static string _name;
        /// <summary>
        /// _resolved is set only once a ZNetScene exists. From then on the outcome, even finding no
        /// cloud, is kept for the session and never searched again.
        /// </summary>
        private static bool _resolved;
        private static bool _warned;
        private static GameObject _holder;

        private static string Resolve()
        {
            if (_resolved)
            {
                return _name;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }
            _resolved = true;
            // A configured prefab name wins when the scene has it. A missing one is logged and the
            // search continues.
            string want = Plugin.Cfg.EffectString("toxic", "cloudEffectPrefab", "");
            if (want.Length > 0)
            {
                if (scene.GetPrefab(want) != null)
                {
                    _name = want;
                    Plugin.Log.LogInfo("Toxic: cloud visual = '" + want + "' (from config)");
                    return _name;
                }
                Plugin.Log.LogWarning("Toxic: cloudEffectPrefab '" + want + "' not found, searching for the Oozer's cloud instead");
            }
            // The Oozer's cloud is an Aoe carried in its effect and attack lists, not among
            // its prefab children.
            foreach (string mob in new string[] { "BlobElite", "Blob" })
            {
                // BlobElite is tried before Blob, and the first prefab FindAoe returns is used.
                GameObject bp = scene.GetPrefab(mob);
                if (bp == null)
                {
                    continue;
                }
                GameObject aoe = FindAoe(bp);
                if (aoe != null)
                {
                    _name = aoe.name;
                    Plugin.Log.LogInfo("Toxic: cloud visual = '" + _name + "' (found on " + mob + "; set toxic.cloudEffectPrefab to override)");
                    return _name;
                }
            }
            // These fixed name guesses are tried in this order when neither creature yields a
            // cloud.
            foreach (string guess in new string[] { "blob_aoe", "Blob_aoe", "BlobElite_aoe" })
            {
                if (scene.GetPrefab(guess) != null)
                {
                    _name = guess;
                    Plugin.Log.LogInfo("Toxic: cloud visual = '" + guess + "' (name guess)");
                    return _name;
                }
            }
            // Nothing found: log the candidates.
            List<string> candidates = new List<string>();
            foreach (GameObject pf in scene.m_prefabs)
            {
                // Lists only prefabs with an Aoe somewhere in their hierarchy and a name
                // containing one of these words. The list is only logged, and Resolve returns
                // null.
                if (pf == null || pf.GetComponentInChildren<Aoe>(true) == null)
                {
                    continue;
                }
                string l = pf.name.ToLowerInvariant();
                if (l.Contains("blob") || l.Contains("ooze") || l.Contains("poison") || l.Contains("cloud"))
                {
                    candidates.Add(pf.name);
                }
            }
            Plugin.Log.LogWarning("Toxic: no Oozer cloud found, clouds have no visual. Set toxic.cloudEffectPrefab to one of: " + (candidates.Count > 0 ? string.Join(", ", candidates.ToArray()) : "(no candidates)"));
            return null;
        }

        /// <summary>The first prefab carrying an Aoe among the creature's effects and its weapons' attacks and effects.</summary>
        private static GameObject FindAoe(GameObject root)
        {
            // Candidates are gathered in a fixed order: death effects and hit effects, then for
            // each weapon its projectile, spawn-on-trigger object and trigger, hit and start
            // effects. Null entries are skipped only at the end.
            List<GameObject> candidates = new List<GameObject>();
            Character ch = root.GetComponent<Character>();
            if (ch != null)
            {
                AddEffects(candidates, ch.m_deathEffects);
                AddEffects(candidates, ch.m_hitEffects);
            }
            Humanoid hu = root.GetComponent<Humanoid>();
            if (hu != null)
            {
                foreach (ItemDrop w in Weapons.Of(hu))
                {
                    ItemDrop.ItemData.SharedData sh = w.m_itemData.m_shared;
                    if (sh.m_attack != null)
                    {
                        candidates.Add(sh.m_attack.m_attackProjectile);
                        candidates.Add(sh.m_attack.m_spawnOnTrigger);
                    }
                    AddEffects(candidates, sh.m_triggerEffect);
                    AddEffects(candidates, sh.m_hitEffect);
                    AddEffects(candidates, sh.m_startEffect);
                }
            }
            foreach (GameObject c in candidates)
            {
                // The Aoe may sit on a child, inactive ones included.
                if (c != null && c.GetComponentInChildren<Aoe>(true) != null)
                {
                    return c;
                }
            }
            return null;
        }

        private static void AddEffects(List<GameObject> into, EffectList list)
        {
            // Missing lists are skipped. Null prefabs inside entries are still added here and
            // filtered out by FindAoe.
            if (list == null || list.m_effectPrefabs == null)
            {
                return;
            }
            foreach (EffectList.EffectData e in list.m_effectPrefabs)
            {
                if (e != null)
                {
                    into.Add(e.m_prefab);
                }
            }
        }
    }
}
