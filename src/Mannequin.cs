/*
 * Freezes creatures flagged as mannequins. MannequinEffect.Tick, run per registry entry, adds
 * MannequinQuiet to silence effect lists, footsteps and audio. It also disables AI and animators,
 * then copies the prefab's rest transforms onto the instance's bones. MannequinPoseHold keeps
 * reapplying that captured pose in LateUpdate while the figure is visible. Repeat ticks cost
 * little, because MobEntry caches the animators and its frozen flag stops the pose from being
 * copied again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    public class MannequinQuiet : MonoBehaviour
    {
        /// <summary>
        /// Instance IDs of audio sources already muted, so each is set once while sources that
        /// appear later still get muted.
        /// </summary>
        private readonly HashSet<int> _muted = new HashSet<int>();
        /// <summary>
        /// The effect-list pass runs once per component.
        /// </summary>
        private bool _lists;
        /// <summary>
        /// Cache shared by all instances, keyed by component type.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] ListFields(Type t)
        {
            FieldInfo[] fs;
            if (Fields.TryGetValue(t, out fs)) return fs;
            var list = new List<FieldInfo>();
            // Walks up the base classes with DeclaredOnly, because GetFields on a derived type
            // does not return private fields declared in its bases.
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && c != typeof(Behaviour);
                 c = c.BaseType)
                foreach (var f in c.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                         BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(EffectList)) list.Add(f);
            fs = list.ToArray();
            Fields[t] = fs;
            return fs;
        }

        public void Apply()
        {
            try
            {
                // On a dedicated server nothing is changed.
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                if (!_lists)
                {
                    _lists = true;
                    foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (mb == null || mb == this) continue;
                        if (mb is FootStep) { mb.enabled = false; continue; }
                        foreach (var f in ListFields(mb.GetType()))
                        {
                            // The result of Cue.Quiet is written back only when it is not null.
                            var list = Cue.Quiet(f.GetValue(mb) as EffectList);
                            if (list != null) f.SetValue(mb, list);
                        }
                    }
                }
                // Runs on every Apply, unlike the list pass above, so audio sources added later
                // are muted too.
                foreach (var a in GetComponentsInChildren<AudioSource>(true))
                    if (a != null && _muted.Add(a.GetInstanceID())) a.mute = true;
            }
            catch (Exception ex) { Safe.Err("Mannequin quiet", ex); }
        }
    }

    // A mannequin stands still: silent, without AI, its pose frozen.
    public static class MannequinEffect
    {
        public static bool Is(Character c)
        {
            MobEntry e;
            // An empty ByChar map short-circuits before the lookup.
            return c != null && MobRegistry.ByChar.Count > 0 &&
                   MobRegistry.TryGet(c, out e) && (e.flags & Mut.Mannequin) != 0;
        }

        // Hidden mimics and mannequins are ignored.
        public static bool Ignored(Character c)
        {
            return MimicEffect.IsHidden(c) || Is(c);
        }

        public static void Tick(MobEntry e)
        {
            var ch = e.c;
            (ch.GetComponent<MannequinQuiet>() ?? ch.gameObject.AddComponent<MannequinQuiet>()).Apply();
            var ai = e.ai != null ? e.ai : ch.GetComponent<BaseAI>();
            if (ai != null && ai.enabled) ai.enabled = false;
            // Animator and Animation behaviours, inactive ones included, are matched by type name
            // and gathered once per entry.
            if (e.animators == null)
            {
                var lst = new List<Behaviour>();
                foreach (var b in ch.GetComponentsInChildren<Behaviour>(true))
                    if (b != null && (b.GetType().Name == "Animator" || b.GetType().Name == "Animation"))
                        lst.Add(b);
                e.animators = lst.ToArray();
            }
            // The pose is copied on the first tick, and again whenever an animator is found
            // switched back on.
            bool again = !e.frozen;
            foreach (var a in e.animators)
                if (a != null && a.enabled) { a.enabled = false; again = true; }
            if (!again) return;
            e.frozen = true;
            try
            {
                // The prefab is looked up by name; its unanimated hierarchy supplies the rest
                // pose.
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(MobClassifier.PrefabName(ch)) : null;
                if (prefab != null)
                {
                    var bones = new List<Transform>();
                    CopyPose(ch.transform, prefab.transform, bones);
                    (ch.GetComponent<MannequinPoseHold>() ??
                        ch.gameObject.AddComponent<MannequinPoseHold>()).Capture(ch.transform, bones, e.animators);
                }
                else
                    Plugin.Log.LogWarning("Mannequin: original prefab not found, pose left as it was");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Mannequin pose failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Children are matched by index when the names agree, otherwise by a direct-child name
        /// search. An unmatched child's whole subtree is skipped, and every copied transform goes
        /// into done.
        /// </summary>
        private static void CopyPose(Transform inst, Transform prefab, List<Transform> done)
        {
            for (int i = 0; i < inst.childCount; i++)
            {
                Transform c = inst.GetChild(i);
                Transform o = i < prefab.childCount && prefab.GetChild(i).name == c.name
                    ? prefab.GetChild(i) : prefab.Find(c.name);
                if (o == null) continue;
                c.localPosition = o.localPosition;
                c.localRotation = o.localRotation;
                c.localScale    = o.localScale;
                done.Add(c);
                CopyPose(c, o, done);
            }
        }
    }

    public class MannequinPoseHold : MonoBehaviour
    {
        /// <summary>
        /// Parallel arrays indexed by bone, filled by Capture.
        /// </summary>
        private Transform[] _bones;
        private Vector3[] _positions;
        private Quaternion[] _rotations;
        private Vector3[] _scales;
        private Behaviour[] _animators;
        /// <summary>
        /// First skinned mesh renderer under the root; when there is none, the pose is held every
        /// frame.
        /// </summary>
        private Renderer _view;

        public void Capture(Transform root, List<Transform> bones, Behaviour[] animators)
        {
            int n = bones.Count;
            _bones = new Transform[n]; _positions = new Vector3[n]; _rotations = new Quaternion[n]; _scales = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Transform t = bones[i];
                _bones[i] = t;
                _positions[i] = t.localPosition;
                _rotations[i] = t.localRotation;
                _scales[i] = t.localScale;
            }
            _animators = animators;
            _view = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
        }

        // While the figure is visible, its animators stay off and the captured pose is held.
        private void LateUpdate()
        {
            if (_bones == null) return;
            // While the renderer is offscreen, neither the animators nor the bones are touched.
            if (_view != null && !_view.isVisible) return;
            if (_animators != null)
                for (int i = 0; i < _animators.Length; i++)
                    if (_animators[i] != null && _animators[i].enabled) _animators[i].enabled = false;
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform t = _bones[i];
                if (t == null) continue;
                t.localPosition = _positions[i];
                t.localRotation = _rotations[i];
                t.localScale    = _scales[i];
            }
        }
    }
}
