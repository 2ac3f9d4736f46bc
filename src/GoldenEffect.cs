using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds
{
    public static class GoldenEffect
    {
        public const string Id = "golden";

        // ZDO keys:
        //   KSeen   the server's clock when the vanish clock starts counting.
        //   KShown  that somebody has actually seen it; set by MarkShown.
        //   KGone   that it is on its way out.
        //   KSpot   when somebody spotted it, in milliseconds.
        //   KBiome  the biome it was first ticked in.
        const string KSeen = "pm_gold_t0";
        const string KShown = "pm_gold_shown";
        const string KGone = "pm_gold_gone";
        const string KSpot = "pm_gold_spot";          // when somebody spotted it
        public const string RpcSeen = "pm_gold_seen";
        const string KBiome = "pm_gold_biome";

        public static readonly Color Gold = new Color(1f, 0.78f, 0.06f, 1f);

        public static bool Shown(ZDO z) => z.GetInt(KShown, 0) != 0;

        /// <summary>When somebody spotted it, in the server's clock; 0 before anyone has.</summary>
        public static double SpottedAt(ZDO z) => z.GetLong(KSpot, 0L) / 1000.0;

        /// <summary>
        /// Marks the creature as seen. With startle the sighting time is stamped from the
        /// network clock, otherwise it is left at 0.
        /// </summary>
        public static void MarkShown(ZDO z, bool startle = true)
        {
            // Only the first sighting is stamped; later ones leave the time as it is.
            if (Shown(z)) return;
            z.Set(KSpot, startle && ZNet.instance != null
                ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L);
            z.Set(KShown, 1);   // last, because it is what starts the clock
        }

        internal static float F(string key, float fallback) => Plugin.Cfg.EffectFloat(Id, key, fallback);
        internal static bool On(string key, bool fallback) =>
            Plugin.Cfg.EffectFloat(Id, key, fallback ? 1f : 0f) > 0.5f;


        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            // Registering can throw, for instance when the name is already registered, so the
            // failure is logged rather than passed on.
            try { ZRoutedRpc.instance.Register<ZDOID>(RpcSeen, OnSeen); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Golden: could not register RPC: " + e.Message); }
        }

        /// <summary>
        /// Sends a sighting to the creature's owner. Incoming sightings are rate-limited
        /// globally.
        /// </summary>
        static float _winStart;
        static int _winCount;
        public static void ReportSeen(ZDO z)
        {
            // An owner of 0 means there is no peer to route the sighting to.
            long owner = z.GetOwner();
            if (owner == 0 || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcSeen, z.m_uid);
        }
        static void OnSeen(long sender, ZDOID id)
        {
            try
            {
                if (ZNetScene.instance == null || ZNet.instance == null) return;
                // At most 20 sightings a second are looked at; every call is counted, accepted
                // or not.
                float now = Time.unscaledTime;
                // This is a fixed one-second window: the count resets on the first call after the
                // window has passed, and not as a sliding average.
                if (now - _winStart > 1f) { _winStart = now; _winCount = 0; }
                // The count goes up before the checks below, so rejected sightings also use up the
                // window.
                if (++_winCount > 20) return;
                var go = ZNetScene.instance.FindInstance(id);
                var c = go != null ? go.GetComponent<Character>() : null;
                if (c == null || !MobRegistry.TryGet(c, out var e) || !e.Has(Mut.Golden)) return;
                // Only the owner writes the ZDO, so any other peer ignores the sighting.
                if (e.nv == null || !e.nv.IsValid() || !e.nv.IsOwner()) return;
                var z = e.nv.GetZDO();
                if (Shown(z)) return;
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return;
                // The sender's distance to the creature bounds what counts as a sighting.
                if (!GoldenRules.AcceptSighting(
                    (peer.GetRefPos() - c.transform.position).magnitude, F("spotDistance", 30f))) return;
                MarkShown(z);
            }
            catch (System.Exception e) { Safe.Err("Golden sighting", e); }
        }

        public static bool Gone(ZDO z) => z.GetInt(KGone, 0) != 0;

        /// <summary>
        /// Adds the golden creature's loot: coins for its biome, plus a few gems drawn from
        /// the biome's gem pool. A gem name the game does not know is logged and skipped.
        /// </summary>
        public static void AddLoot(System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<GameObject, int>> list, ZDO z, Vector3 where)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            var cfg = Plugin.Cfg;

            // The biome stored on the first tick, else the one at the given position.
            int bi = z.GetInt(KBiome, 0);
            // The stored biome is used because the creature may have wandered into another biome
            // before it dies.
            string biome = bi != 0 ? ((Heightmap.Biome)bi).ToString() : Heightmap.FindBiome(where).ToString();

            // Coins per biome, falling back to the shared amount.
            int coins = Mathf.RoundToInt(cfg.EffectFloat(Id, "coins" + biome, cfg.EffectFloat(Id, "coins", 500f)));
            var prefab = scene.GetPrefab("Coins");
            if (prefab != null && coins > 0) list.Add(new System.Collections.Generic.KeyValuePair<GameObject, int>(prefab, coins));

            // A gem or two on top, from the biome's pool.
            var pool = cfg.EffectString(Id, "gems" + biome, "").Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
            int n = Mathf.Max(0, Mathf.RoundToInt(cfg.EffectFloat(Id, "gemMin", 1f)));
            // hi is at least n, so the range is never inverted; gemMin 1 and gemMax 2 gives 1 or 2
            // gems.
            int hi = Mathf.Max(n, Mathf.RoundToInt(cfg.EffectFloat(Id, "gemMax", 2f)));
            // The int overload of Random.Range excludes its upper bound, hence hi + 1.
            n = Random.Range(n, hi + 1);
            // An empty pool gives no gems, whatever count was drawn.
            for (int i = 0; i < n && pool.Length != 0; i++)
            {
                string name = pool[Random.Range(0, pool.Length)].Trim();
                var g = scene.GetPrefab(name);
                if (g == null)
                {
                    Plugin.Log.LogWarning("Golden: gem '" + name + "' is not an item in this game");
                    continue;
                }
                list.Add(new System.Collections.Generic.KeyValuePair<GameObject, int>(g, 1));
            }
        }

        /// <summary>
        /// Runs on every peer: colours the creature gold and, except on a dedicated server,
        /// adds its glow, cues and spotter.
        /// </summary>
        public static void PeerTick(MobEntry e)
        {
            var em = e.c.GetComponent<ElementalMark>();
            // The colour is set again on every tick, so the gold wins over any other colour set on
            // the mark.
            if (em == null) em = e.c.gameObject.AddComponent<ElementalMark>();
            em.col = GoldenEffect.Gold; em.vivid = true;
            // Nothing is shown on a dedicated server, so the visual components stay off it.
            if (ZNet.instance == null || !ZNet.instance.IsDedicated())
            {
                // Each component is added only when it is missing, so ticking again does not stack
                // copies.
                if (e.c.GetComponent<GoldenGlow>() == null) e.c.gameObject.AddComponent<GoldenGlow>();
                if (e.c.GetComponent<GoldenCues>() == null) e.c.gameObject.AddComponent<GoldenCues>();
                if (e.c.GetComponent<GoldenSpotter>() == null) e.c.gameObject.AddComponent<GoldenSpotter>();
            }
        }

        // How near the nearest player is.
        static float NearestPlayer(Vector3 pos)
        {
            float nearest = float.MaxValue;
            var all = Player.GetAllPlayers();
            // With no players the distance is float.MaxValue, which is farther than any positive
            // vanishDistance.
            if (all == null) return nearest;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == null) continue;
                float d = Vector3.Distance(all[i].transform.position, pos);
                if (d < nearest) nearest = d;
            }
            return nearest;
        }

        // Owner-side clock: once spotted, the creature goes after vanishSeconds or when the
        // nearest player is farther than vanishDistance.
        public static void Tick(MobEntry e)
        {
            var c = e.c;
            // Tamed creatures never vanish, and their clock is not started.
            if (c == null || c.IsDead() || c.IsTamed()) return;
            if (c.GetComponent<GoldenDriver>() == null) c.gameObject.AddComponent<GoldenDriver>();

            var cfg = Plugin.Cfg;

            // The biome is resolved once, on the first tick, from where the creature is.
            if (e.nv.GetZDO().GetInt(KBiome, 0) == 0)
                e.nv.GetZDO().Set(KBiome, (int)Heightmap.FindBiome(c.transform.position));

            ZDO z = e.nv.GetZDO();
            long seen = z.GetLong(KSeen, 0L);
            if (seen == 0L)
            {
                // Once it has been seen, the clock is seeded from the network time.
                if (Shown(z) && ZNet.instance != null) z.Set(KSeen, (long)ZNet.instance.GetTimeSeconds() + 1L);
                return;                 // not yet spotted by a player
            }
            float vanishS = cfg.EffectFloat(Id, "vanishSeconds", 120f);
            // Either the clock running out or the nearest player being too far away is enough;
            // vanishDistance 0 leaves only the clock.
            float vanishD = cfg.EffectFloat(Id, "vanishDistance", 80f);
            bool awayByDistance = vanishD > 0f && NearestPlayer(c.transform.position) > vanishD;
            // vanishSeconds 0 turns the clock off; with the default of 120, a creature seeded at
            // 1000 goes once the time passes 1120.
            bool awayByClock = vanishS > 0f && ZNet.instance != null && ZNet.instance.GetTimeSeconds() - seen > vanishS;
            if ((awayByDistance || awayByClock) && ZNet.instance != null && ZNetScene.instance != null)
            {
                // The first time it is only marked gone; the next tick removes it from the scene.
                if (!Gone(z)) { z.Set(KGone, 1); return; }
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }
    }
}
