using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>The creature's own sounds.
    ///
    /// They are read from the creature's own effect lists: only enabled effects whose prefab
    /// carries audio, and no prefab with a body, count as a sound.
    ///
    /// The mod's own effects are spawned the same way, from code, so they are read the same way.</summary>
    public static class Cue
    {
        /// <summary>Holds the sounds taken out of a prefab's particles.</summary>
        private static GameObject _soundHolder;

        /// <summary>Whether a prefab carries a sound.</summary>
        internal static bool HasAudio(GameObject prefab)
        {
            return prefab != null && (prefab.GetComponentInChildren<ZSFX>(true) != null || prefab.GetComponentInChildren<AudioSource>(true) != null);
        }

        /// <summary>A prefab with a body is left exactly as it is: instantiating one would give
        /// somebody a second body.</summary>
        private static bool IsBody(GameObject prefab)
        {
            return prefab != null && prefab.GetComponentInChildren<Ragdoll>(true) != null;
        }

        /// <summary>The sounds among a list's effects.</summary>
        public static List<GameObject> Sounds(EffectList list)
        {
            var sounds = new List<GameObject>();
            try
            {
                if (list == null || list.m_effectPrefabs == null) return sounds;
                var pr = list.m_effectPrefabs;
                // The three flags are parallel to the effect list, so an index from CueRules maps
                // straight back to the same entry.
                var enabled = new bool[pr.Length];
                var audio = new bool[pr.Length];
                var body = new bool[pr.Length];
                for (int i = 0; i < pr.Length; i++)
                {
                    // A null entry, a disabled one or one without a prefab is not enabled, and so
                    // counts neither as audio nor as a body.
                    enabled[i] = pr[i] != null && pr[i].m_enabled && pr[i].m_prefab != null;
                    audio[i] = enabled[i] && HasAudio(pr[i].m_prefab);
                    body[i] = enabled[i] && IsBody(pr[i].m_prefab);
                }
                // Which of the flagged entries become sounds is decided by CueRules, so the
                // indices it returns are the only ones played.
                foreach (var i in CueRules.SoundEntries(enabled, audio, body)) sounds.Add(pr[i].m_prefab);
            }
            catch (System.Exception e) { Safe.Err("Cue.Sounds", e); }
            // An empty list comes back on null input and on a failure, never null, so callers can
            // count it.
            return sounds;
        }

        /// <summary>Plays the first sound the lists give us. Lists are tried in the order asked,
        /// so a creature's own effects come before the effects they are built on.</summary>
        public static bool Play(string what, Vector3 pos, params EffectList[] lists)
        {
            try
            {
                // A dedicated server has no one to hear, so nothing is spawned there and the
                // answer is false.
                if (lists == null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return false;
                // Every list's sounds, counted BEFORE anything plays: a first list with none
                // must fall to the next one, and that cannot be seen while one of them is
                // being played.
                var each = new List<List<GameObject>>();
                var counts = new int[lists.Length];
                for (int i = 0; i < lists.Length; i++)
                {
                    var got = Sounds(lists[i]);
                    each.Add(got);
                    counts[i] = got.Count;
                }
                // A negative index means no list had a sound; otherwise only that one list plays,
                // never a mix of lists.
                int first = CueRules.FirstWithSound(counts);
                if (first < 0)
                {
                    Note(what, "no sound in the creature's own effects, so nothing plays");
                    return false;
                }
                var played = new List<string>();
                foreach (var s in each[first])
                {
                    // Every sound of the chosen list is spawned at the same spot, at pitch 1.
                    FxPlayer.SpawnPrefab(s, pos, 4f, 1f, 1f, 0f);
                    played.Add(s.name);
                }
                Note(what, "plays " + string.Join(", ", played.ToArray()) + " (from its effect list " + (first + 1) + " of " + lists.Length + ")");
                // This is true whenever a list was chosen, because a chosen list has at least one
                // sound.
                return played.Count > 0;
            }
            catch (System.Exception e) { Safe.Err("Cue " + what, e); return false; }
        }

        /// <summary>The same, played at a pitch of our choosing.</summary>
        public static bool PlayPitched(string what, Vector3 pos, float pitch, params EffectList[] lists)
        {
            try
            {
                if (lists == null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return false;
                // Lists are scanned in order and the first with any sound wins, as in Play, but
                // without counting them all first.
                for (int i = 0; i < lists.Length; i++)
                {
                    var sounds = Sounds(lists[i]);
                    if (sounds.Count == 0) continue;
                    var played = new List<string>();
                    foreach (var s in sounds) { FxPlayer.SpawnPrefab(s, pos, 4f, 1f, pitch, 0f); played.Add(s.name); }
                    Note(what, "plays " + string.Join(", ", played.ToArray()) + " at pitch " + pitch.ToString("0.##") + " (from its effect list " + (i + 1) + " of " + lists.Length + ")");
                    return true;
                }
                Note(what, "no sound in the creature's own effects, so nothing plays");
            }
            catch (System.Exception e) { Safe.Err("Cue " + what, e); }
            return false;
        }

        /// <summary>A named sound effect, the first of the names that exists in this game and
        /// carries a sound.</summary>
        public static bool PlayNamed(string what, Vector3 pos, string[] names, float pitch)
        {
            try
            {
                var scene = ZNetScene.instance;
                if (scene == null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return false;
                // A name missing from the scene, or one whose prefab has no sound, is skipped for
                // the next one.
                foreach (var n in names)
                {
                    // The prefab itself is not written into; its sound-only copy is played.
                    var prefab = scene.GetPrefab(n);
                    if (prefab == null || !HasAudio(prefab)) continue;
                    // A prefab that cannot be copied, such as one with a ZNetView or with nothing
                    // to strip, is played as it is.
                    FxPlayer.SpawnPrefab(SoundOnly(prefab) ?? prefab, pos, 4f, 1f, pitch, 0f);
                    Note(what, "plays " + n);
                    return true;
                }
                Note(what, "none of " + string.Join(", ", names) + " is in this game with a sound");
            }
            catch (System.Exception e) { Safe.Err("Cue " + what, e); }
            return false;
        }

        /// <summary>What a sound came down to, once per line.</summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static void Note(string what, string text)
        {
            var line = "Sound cue '" + what + "': " + text;
            // Each distinct line is logged once per session, so a cue repeated every hit does not
            // flood the log.
            if (Logged.Add(line)) Plugin.Log.LogInfo(line);
        }

        // ----- taking an effect's sound off -----

        /// <summary>A list without the effects that carry a sound, or null when none of them does.
        /// The prefabs the effects point at are not touched.</summary>
        public static EffectList Quiet(EffectList list)
        {
            try
            {
                // Null and empty lists come back as null, the same answer as a list with nothing
                // to take out.
                if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return null;
                var pr = list.m_effectPrefabs;
                var sound = new bool[pr.Length];
                for (int i = 0; i < pr.Length; i++) sound[i] = pr[i] != null && pr[i].m_prefab != null && HasAudio(pr[i].m_prefab);
                var keep = CueRules.WithoutAudio(sound);
                // Nothing was removed, so no new list is made and the caller keeps the original.
                if (keep.Count == pr.Length) return null;
                var taken = new EffectList.EffectData[keep.Count];
                for (int i = 0; i < keep.Count; i++) taken[i] = pr[keep[i]];
                return new EffectList { m_effectPrefabs = taken };
            }
            catch (System.Exception e) { Safe.Err("Cue.Quiet", e); return null; }
        }

        /// <summary>The sound-only copy of a prefab, or null when it has none.</summary>
        internal static GameObject SoundOnlyOf(GameObject prefab)
        {
            return SoundOnly(prefab);
        }

        private static readonly Dictionary<GameObject, GameObject> SoundOnlyCopies = new Dictionary<GameObject, GameObject>();

        private static GameObject SoundOnly(GameObject prefab)
        {
            // A cached null is also a hit, so a prefab that was refused or failed is never looked
            // at again.
            if (SoundOnlyCopies.TryGetValue(prefab, out var cached)) return cached;
            cached = null;
            try
            {
                // Only a prefab that draws something and has no ZNetView is copied; the copy
                // sits under an inactive holder and keeps only its sound.
                if ((prefab.GetComponentInChildren<ParticleSystem>(true) != null
                     || prefab.GetComponentInChildren<Renderer>(true) != null
                     || prefab.GetComponentInChildren<Light>(true) != null)
                    && prefab.GetComponentInChildren<ZNetView>(true) == null)
                {
                    if (_soundHolder == null)
                    {
                        _soundHolder = new GameObject("MutagenicWilds_soundholder");
                        // The holder is inactive, so copies under it never wake up or play by
                        // themselves; they only serve as prefabs to spawn from.
                        _soundHolder.SetActive(false);
                        // The holder and its copies survive scene loads, matching the cache, which
                        // lives for the whole session.
                        Object.DontDestroyOnLoad(_soundHolder);
                    }
                    cached = Object.Instantiate(prefab, _soundHolder.transform);
                    cached.name = prefab.name + "_sound";
                    // Particles, renderers and lights are stripped, so the copy can only be heard.
                    FxPlayer.Strip<ParticleSystem>(cached);
                    FxPlayer.Strip<Renderer>(cached);
                    FxPlayer.Strip<Light>(cached);
                }
            }
            catch (System.Exception e) { Safe.Err("Cue.SoundOnly", e); cached = null; }
            SoundOnlyCopies[prefab] = cached; // null too, so a failing prefab is not retried
            return cached;
        }

        /// <summary>A list with the same sounds and none of the particles, or null when no entry
        /// changes.</summary>
        public static EffectList SoundsOnly(EffectList list)
        {
            try
            {
                if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return null;
                var keep = new List<EffectList.EffectData>();
                bool any = false;
                foreach (var e in list.m_effectPrefabs)
                {
                    // An entry without a prefab or without a sound is dropped, and that counts as
                    // a change.
                    if (e == null || e.m_prefab == null) { any = true; continue; }
                    if (!HasAudio(e.m_prefab)) { any = true; continue; }
                    var snd = SoundOnly(e.m_prefab);
                    // An entry whose prefab needed no copy is kept unchanged and does not count as
                    // a change on its own.
                    if (snd == null) { keep.Add(e); continue; }
                    // The entry is cloned so the original list's data, which other creatures may
                    // share, keeps its prefab.
                    var copy = (EffectList.EffectData)MemberwiseClone.Invoke(e, null);
                    copy.m_prefab = snd;
                    keep.Add(copy);
                    any = true;
                }
                return any ? new EffectList { m_effectPrefabs = keep.ToArray() } : null;
            }
            catch (System.Exception e) { Safe.Err("Cue.SoundsOnly", e); return null; }
        }

        private static readonly MethodInfo MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Reduces an oozer's hit effects to their sounds, once per oozer.</summary>
        public static void QuietHits(Character oz)
        {
            try
            {
                // The marker is added before the work, so even a failing reduction is not
                // attempted again on this oozer.
                if (oz == null || oz.GetComponent<OozerQuiet>() != null) return;
                oz.gameObject.AddComponent<OozerQuiet>();
                var quiet = SoundsOnly(oz.m_hitEffects);
                if (quiet != null)
                {
                    oz.m_hitEffects = quiet;
                    Note("oozer hits", "its hit effects are reduced to their sound; the splash plays once, as the change");
                }
            }
            catch (System.Exception e) { Safe.Err("Cue.QuietHits", e); }
        }

        /// <summary>A mimic's reveal, played from the mimic's own alert list, then its idle sound.
        /// Answers whether a sound was played.</summary>
        public static bool MimicReveal(Character c)
        {
            if (c == null) return false;
            var ai = c.GetComponent<BaseAI>();
            if (ai == null) return false;
            // Alert effects come first, so the idle sound plays only when the alert list has none.
            return Play("mimic reveal", c.transform.position + Vector3.up, new[] { ai.m_alertedEffects, ai.m_idleSound });
        }

        /// <summary>The oozer's own hit sound, played when the change to an oozer completes.</summary>
        public static bool UndyingChange(Character oozer)
        {
            if (oozer == null) return false;
            return Play("undying to oozer", oozer.transform.position + Vector3.up * 0.5f, oozer.m_hitEffects);
        }

        /// <summary>A slain creature's own death effects, with every effect that carries a sound
        /// taken out of the list. The prefabs the effects point at are not touched: other
        /// creatures use them.</summary>
        public static void SilenceDeath(Character c)
        {
            try
            {
                var list = c != null ? c.m_deathEffects : null;
                if (list == null || list.m_effectPrefabs == null) return;
                var pr = list.m_effectPrefabs;
                var sound = new bool[pr.Length];
                for (int i = 0; i < pr.Length; i++) sound[i] = pr[i] != null && pr[i].m_prefab != null && HasAudio(pr[i].m_prefab);
                var keep = CueRules.WithoutAudio(sound);
                // Nothing carried audio, so the death effects are left as they are and nothing is
                // logged.
                if (keep.Count == pr.Length) return;
                var taken = new EffectList.EffectData[keep.Count];
                for (int i = 0; i < keep.Count; i++) taken[i] = pr[keep[i]];
                // The list is replaced, not edited, since the old EffectList may be shared with
                // other instances.
                c.m_deathEffects = new EffectList { m_effectPrefabs = taken };
                Note("oozer death", "its own death sound is left out (" + (pr.Length - taken.Length) + " of " + pr.Length + " effects had audio); the mob's death sound plays instead");
            }
            catch (System.Exception e) { Safe.Err("Cue.SilenceDeath", e); }
        }
    }

    /// <summary>Marks an oozer whose hit effects were already reduced to their sound.</summary>
    public class OozerQuiet : MonoBehaviour
    {
    }
}
