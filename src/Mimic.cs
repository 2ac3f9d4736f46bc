/*
 * Disguises creatures with the Mimic mutation as a wooden chest until someone uses them, then
 * reveals them on every peer. An int on the creature's ZDO marks it open. MimicEffect.PeerTick
 * reads that flag each tick and either attaches and holds a MimicDisguise or reveals it. Using the
 * creature, through MimicInteract or the Player.Interact patch, sends a routed RPC. Its handler
 * sets the flag on the owner and reveals the local disguise. While the creature hides, the
 * remaining patches show chest hover text and keep the enemy hud away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    // The Mimic hides behind a wooden chest until a player uses it. The open state lives on
    // the ZDO, so every peer agrees on whether the creature is still hidden.
    public static class MimicEffect
    {
        /// <summary>
        /// ZDO key that is written only by OnOpen, with the value 1.
        /// </summary>
        public const string KOpen = "pm_mimic_open";
        private const string Rpc = "pm_mimic_open";
        private const string ChestPrefab = "piece_chest_wood";

        /// <summary>
        /// With the default of 0, a creature whose ZDO never had the key written counts as hidden.
        /// </summary>
        public static bool Hidden(ZDO z) => z.GetInt(KOpen, 0) == 0;

        public static bool IsHidden(Character c)
        {
            // Only registered mobs whose flags include Mut.Mimic can be hidden. Anything else, or
            // a mimic without a valid ZNetView, reads as not hidden.
            if (c == null || !MobRegistry.TryGet(c, out MobEntry e) || (e.flags & Mut.Mimic) == 0)
                return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && Hidden(nv.GetZDO());
        }

        public static void Register()
        {
            // Nothing is registered while no routed RPC instance exists.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZDOID>(Rpc, OnOpen);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Mimic: could not register RPC: " + ex.Message);
            }
        }

        public static void Open(ZDOID id)
        {
            // Target 0 sends the call to every peer, which matches how OnOpen is handled on each
            // of them.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, id);
        }

        // Every peer drops its own disguise; only the owner writes the open state.
        private static void OnOpen(long sender, ZDOID id)
        {
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (go == null) return;
                ZNetView nv = go.GetComponent<ZNetView>();
                // Only the owner writes the ZDO. Other peers get the open state once the owner's
                // change reaches them, and in the meantime they reveal their local disguise
                // directly.
                if (nv != null && nv.IsValid() && nv.IsOwner())
                    nv.GetZDO().Set(KOpen, 1);
                MimicDisguise disguise = go.GetComponent<MimicDisguise>();
                if (disguise != null) disguise.Reveal();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Mimic: could not reveal: " + ex.Message);
            }
        }

        public static void PeerTick(MobEntry e)
        {
            // The entry's nv and c are used without null checks, so the caller must pass an entry
            // that carries both.
            ZDO zdo = e.nv.GetZDO();
            MimicDisguise disguise = e.c.GetComponent<MimicDisguise>();
            if (Hidden(zdo))
            {
                // A dead creature gets no new disguise and is not held any further.
                if (e.c.IsDead()) return;
                // The RPC has already revealed the creature here, before the owner's open state
                // arrived, so it must not be disguised again.
                if (disguise != null && disguise.Revealed) return;
                if (disguise == null)
                {
                    disguise = e.c.gameObject.AddComponent<MimicDisguise>();
                    // If Begin fails, the component is removed, so a later tick adds a new one and
                    // tries again.
                    if (!disguise.Begin(e.c))
                    {
                        UnityEngine.Object.Destroy(disguise);
                        return;
                    }
                }
                // Hold runs on every tick while the creature is hidden, keeping the AI off, later
                // sounds muted and the body anchored.
                disguise.Hold();
                return;
            }
            if (disguise != null) disguise.Reveal();
        }

        public static string ChestName()
        {
            // Plain fallback text for when no localization is available.
            if (Localization.instance == null) return "Wood Chest";
            return Localization.instance.Localize("$piece_chestwood");
        }
    }

    // Lets a player open the hidden Mimic by using it like a chest.
    public class MimicInteract : MonoBehaviour, Interactable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold interactions do nothing. A plain use sends the open RPC for this creature.
            if (hold) return false;
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            MimicEffect.Open(nv.GetZDO().m_uid);
            return true;
        }

        /// <summary>
        /// Items cannot be used on the hidden mimic.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // Hides the creature behind a chest: its renderers, lights, animators, footsteps and
    // sounds go quiet, its AI stops and, once it stands on the ground, it is held in place.
    // A dedicated server has no looks to hide and only stops the AI and the body.
    public class MimicDisguise : MonoBehaviour
    {
        private Character _c;
        private BaseAI _ai;
        private bool _aiWasOn;
        private bool _done;
        private GameObject _chest;
        private MimicInteract _interact;
        private Rigidbody _body;
        private Vector3 _anchor;
        private bool _anchored;
        private RigidbodyConstraints _bodyConstraints;
        /// <summary>
        /// True on a dedicated server. In that case no renderers, lights, sounds or chest are
        /// touched, and no MimicInteract is added.
        /// </summary>
        private bool _headless;

        /// <summary>
        /// Each bool list is index-aligned with the list above it: _rendererOn[i] holds the enabled
        /// flag that _renderers[i] had when Begin ran.
        /// </summary>
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<bool> _rendererOn = new List<bool>();
        private readonly List<Light> _lights = new List<Light>();
        private readonly List<bool> _lightOn = new List<bool>();
        private readonly List<AudioSource> _sounds = new List<AudioSource>();
        /// <summary>
        /// Keyed by instance id, it keeps each muted source's earlier mute flag for RestoreSounds.
        /// </summary>
        private readonly MuteLedger _muted = new MuteLedger();
        private readonly List<Animator> _animators = new List<Animator>();
        private readonly List<bool> _animatorOn = new List<bool>();
        private readonly List<Behaviour> _stepScripts = new List<Behaviour>();
        private readonly List<bool> _stepOn = new List<bool>();
        /// <summary>
        /// Three index-aligned lists: the component, the EffectList field on it, and the value that
        /// field held before Quieten swapped in a quiet one.
        /// </summary>
        private readonly List<object> _listOwners = new List<object>();
        private readonly List<FieldInfo> _listFields = new List<FieldInfo>();
        private readonly List<EffectList> _listOriginals = new List<EffectList>();

        /// <summary>
        /// Shared by all disguises and keyed by concrete component type.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> ListFields = new Dictionary<Type, FieldInfo[]>();

        public bool Revealed => _done;

        public bool Begin(Character c)
        {
            _c = c;
            _headless = ZNet.instance != null && ZNet.instance.IsDedicated();
            ZNetScene scene = ZNetScene.instance;
            // The chest prefab is looked up only on a client that has a scene.
            GameObject prefab = _headless || scene == null ? null : scene.GetPrefab("piece_chest_wood");
            if (!_headless && prefab == null)
            {
                Plugin.Log.LogWarning("Mimic: the wooden chest prefab was not found, so a Mimic stays as the mob");
                return false;
            }
            if (!_headless)
            {
                // Renderers and lights are collected before BuildChest adds the chest as a child,
                // so Hide never hides the chest itself. The same order keeps the chest's animators
                // and scripts out of Quieten.
                foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
                {
                    _renderers.Add(r);
                    _rendererOn.Add(r.enabled);
                }
                foreach (Light l in c.GetComponentsInChildren<Light>(true))
                {
                    _lights.Add(l);
                    _lightOn.Add(l.enabled);
                }
                Quieten();
                MuteSounds();
                BuildChest(prefab);
            }
            _ai = c.GetComponent<BaseAI>();
            // Saved so that Reveal turns the AI back on only if it was on to begin with.
            _aiWasOn = _ai != null && _ai.enabled;
            _body = c.GetComponent<Rigidbody>();
            // The original constraints are saved before Hide freezes the body, so Reveal can put
            // them back.
            if (_body != null) _bodyConstraints = _body.constraints;
            if (!_headless) _interact = gameObject.AddComponent<MimicInteract>();
            Hide();
            return true;
        }

        // A bare copy of the chest: no colliders, no body, no scripts.
        private void BuildChest(GameObject prefab)
        {
            _chest = FxPlayer.Clean(prefab);
            _chest.name = "pm_mimic_chest";
            FxPlayer.Strip<Collider>(_chest);
            FxPlayer.Strip<Rigidbody>(_chest);
            // DestroyImmediate removes the chest's scripts at once, before the copy is activated
            // below, rather than at the end of the frame.
            foreach (MonoBehaviour mb in _chest.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(mb);
            // The chest is parented without keeping its world pose and then zeroed, so it sits on
            // the creature's origin and moves with it.
            _chest.transform.SetParent(_c.transform, false);
            _chest.transform.localPosition = Vector3.zero;
            _chest.transform.localRotation = Quaternion.identity;
            _chest.SetActive(true);
            KeepChestSize();
        }

        // The chest keeps its own size whatever the creature's scale.
        private void KeepChestSize()
        {
            if (_chest == null) return;
            Vector3 s = transform.lossyScale;
            // The inverse of the creature's world scale cancels it out: at scale 2 the chest gets
            // 0.5 and ends up at world size 1. Any axis at 0.01 or below, including zero and
            // negative values, keeps 1.
            _chest.transform.localScale = new Vector3(
                s.x > 0.01f ? 1f / s.x : 1f,
                s.y > 0.01f ? 1f / s.y : 1f,
                s.z > 0.01f ? 1f / s.z : 1f);
        }

        private void MuteSounds()
        {
            if (_done || _headless) return;
            try
            {
                // Hold calls this on every tick, so sources added after Begin are muted too.
                foreach (AudioSource src in GetComponentsInChildren<AudioSource>(true))
                {
                    if (src == null) continue;
                    // Sounds on the chest copy are left alone.
                    if (_chest != null && src.transform.IsChildOf(_chest.transform)) continue;
                    int id = src.GetInstanceID();
                    // The source's current mute flag goes to the ledger before mute is forced on.
                    // The source joins _sounds only when Silence returns true, and RestoreSounds
                    // later reads the flag back by instance id.
                    if (_muted.Silence(id, src.mute)) _sounds.Add(src);
                    src.mute = true;
                }
            }
            catch (Exception e) { Safe.Err("Mimic mute", e); }
        }

        // Some mobs keep their footsteps, landing or death effects in an EffectList field on a
        // component of their own. Every such field on the type and its bases is found once and cached.
        private static FieldInfo[] EffectFieldsOf(Type t)
        {
            if (ListFields.TryGetValue(t, out FieldInfo[] cached)) return cached;
            List<FieldInfo> found = new List<FieldInfo>();
            // Walks up through base types and stops at MonoBehaviour or Behaviour. DeclaredOnly
            // lists each level's own fields once, which also finds private fields of base classes
            // that a single GetFields call on the derived type would miss.
            for (Type k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour); k = k.BaseType)
            {
                foreach (FieldInfo f in k.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance |
                                                    BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (f.FieldType == typeof(EffectList)) found.Add(f);
                }
            }
            cached = found.ToArray();
            ListFields[t] = cached;
            return cached;
        }

        private void Quieten()
        {
            try
            {
                foreach (Animator anim in GetComponentsInChildren<Animator>(true))
                {
                    _animators.Add(anim);
                    _animatorOn.Add(anim.enabled);
                    anim.enabled = false;
                }
                foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null || mb == this) continue;
                    // FootStep scripts are disabled, and like every other script they are still
                    // checked for effect lists below.
                    if (mb is FootStep)
                    {
                        _stepScripts.Add(mb);
                        _stepOn.Add(mb.enabled);
                        mb.enabled = false;
                    }
                    foreach (FieldInfo f in EffectFieldsOf(mb.GetType()))
                    {
                        EffectList original = f.GetValue(mb) as EffectList;
                        EffectList quiet = Cue.Quiet(original);
                        // When Cue.Quiet returns null, the field is left untouched and is not
                        // recorded.
                        if (quiet == null) continue;
                        _listOwners.Add(mb);
                        _listFields.Add(f);
                        _listOriginals.Add(original);
                        // The quiet list replaces the field's value, and the original is kept for
                        // Unquieten.
                        f.SetValue(mb, quiet);
                    }
                }
            }
            catch (Exception e) { Safe.Err("Mimic quieten", e); }
        }

        private void Unquieten()
        {
            try
            {
                for (int i = 0; i < _listOwners.Count; i++)
                {
                    // Each recorded field gets its original EffectList back.
                    if (_listOwners[i] != null) _listFields[i].SetValue(_listOwners[i], _listOriginals[i]);
                }
                for (int i = 0; i < _stepScripts.Count; i++)
                {
                    if (_stepScripts[i] != null) _stepScripts[i].enabled = _stepOn[i];
                }
                for (int i = 0; i < _animators.Count; i++)
                {
                    if (_animators[i] != null) _animators[i].enabled = _animatorOn[i];
                }
            }
            catch (Exception e) { Safe.Err("Mimic unquieten", e); }
            // The lists are cleared even after an exception, so a later call has nothing left to
            // restore.
            _listOwners.Clear();
            _listFields.Clear();
            _listOriginals.Clear();
            _stepScripts.Clear();
            _stepOn.Clear();
            _animators.Clear();
            _animatorOn.Clear();
        }

        private void RestoreSounds()
        {
            try
            {
                for (int i = 0; i < _sounds.Count; i++)
                {
                    if (_sounds[i] != null) _sounds[i].mute = _muted.Original(_sounds[i].GetInstanceID());
                }
            }
            catch (Exception e) { Safe.Err("Mimic unmute", e); }
            _sounds.Clear();
            _muted.Clear();
        }

        private void Hide()
        {
            for (int i = 0; i < _renderers.Count; i++)
            {
                // forceRenderingOff stops drawing without touching the enabled flag. Hide runs
                // again from Hold and from every LateUpdate, so anything switched back on in
                // between is hidden again.
                if (_renderers[i] != null) _renderers[i].forceRenderingOff = true;
            }
            for (int i = 0; i < _lights.Count; i++)
            {
                if (_lights[i] != null) _lights[i].enabled = false;
            }
            // FreezeAll stops the body's physics movement and rotation until Reveal restores the
            // saved constraints.
            if (_body != null) _body.constraints = RigidbodyConstraints.FreezeAll;
        }

        public void Hold()
        {
            if (_ai != null && _ai.enabled) _ai.enabled = false;
            MuteSounds();
            // The anchor is taken once, the first time the creature is found on the ground.
            if (!_anchored && _c != null && _c.IsOnGround())
            {
                _anchor = transform.position;
                _anchored = true;
            }
            Hide();
        }

        private void LateUpdate()
        {
            if (_done) return;
            KeepChestSize();
            Hide();
            // Until an anchor exists, only the hiding is enforced.
            if (!_anchored) return;
            if (_body != null)
            {
                _body.velocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
            }
            // Any drift of more than 0.01 units (0.0001 squared) snaps the creature back to its
            // anchor.
            if ((transform.position - _anchor).sqrMagnitude > 0.0001f)
                transform.position = _anchor;
        }

        public void Reveal()
        {
            // Setting _done first makes repeated calls return at once, and it makes MuteSounds do
            // nothing from here on.
            if (_done) return;
            _done = true;
            for (int i = 0; i < _renderers.Count; i++)
            {
                if (_renderers[i] != null) _renderers[i].forceRenderingOff = false;
            }
            for (int i = 0; i < _lights.Count; i++)
            {
                if (_lights[i] != null) _lights[i].enabled = _lightOn[i];
            }
            if (_chest != null) UnityEngine.Object.Destroy(_chest);
            if (_body != null) _body.constraints = _bodyConstraints;
            if (_ai != null && _aiWasOn) _ai.enabled = true;
            RestoreSounds();
            Unquieten();
            Cue.MimicReveal(_c);
            if (_interact != null) UnityEngine.Object.Destroy(_interact);
            // Disabling the component stops LateUpdate from hiding or anchoring the creature
            // again.
            enabled = false;
        }

        private void OnDestroy()
        {
            // If the component is destroyed while still disguised, the chest is removed with it.
            // After a reveal, the chest is already gone.
            if (!_done && _chest != null) UnityEngine.Object.Destroy(_chest);
        }
    }

    // Using a hidden mimic opens it instead of whatever the player would otherwise use.
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class MimicPressPatch
    {
        private static bool Prefix(GameObject go)
        {
            try
            {
                // GetComponentInParent finds the creature from whichever part of it was used.
                Character mob = go != null ? go.GetComponentInParent<Character>() : null;
                if (mob == null || !MimicEffect.IsHidden(mob)) return true;
                // Returning false skips the game's own interaction. On any exception, the game's
                // interaction runs instead.
                MimicEffect.Open(mob.GetComponent<ZNetView>().GetZDO().m_uid);
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    // While it hides, a looked-at mimic reads as a wood chest, not as the creature.
    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class MimicHoverTextPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                // The text is replaced with the localized chest name and the use prompt.
                if (!MimicEffect.IsHidden(__instance) || Localization.instance == null) return;
                __result = Localization.instance.Localize("$piece_chestwood\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
            }
            catch (Exception e) { Safe.Err(e); }
        }
    }

    /// <summary>
    /// Returning false skips ShowHud, so no enemy hud is made for a hidden mimic.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class MimicHudPatch
    {
        private static bool Prefix(Character c) => !MimicEffect.IsHidden(c);
    }

    // A hud made before a mob hid behind its chest would stay: sweep it away.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class MimicHudSweepPatch
    {
        /// <summary>
        /// The hud dictionary field is looked up once. If it is not found, the sweep does nothing.
        /// </summary>
        private static readonly FieldInfo FHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");

        private static void Postfix(EnemyHud __instance)
        {
            try
            {
                IDictionary huds = FHuds != null ? FHuds.GetValue(__instance) as IDictionary : null;
                if (huds == null || huds.Count == 0) return;
                List<Character> hidden = null;
                foreach (DictionaryEntry pair in huds)
                {
                    Character c = pair.Key as Character;
                    if (c == null || !MimicEffect.IsHidden(c)) continue;
                    if (hidden == null) hidden = new List<Character>();
                    hidden.Add(c);
                }
                // Entries are gathered first and removed afterwards, because removing from a
                // dictionary while enumerating it throws.
                if (hidden == null) return;
                foreach (Character c in hidden)
                {
                    object hud = huds[c];
                    FieldInfo fGui = hud.GetType().GetField("m_gui",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    GameObject gui = fGui != null ? fGui.GetValue(hud) as GameObject : null;
                    // The hud's GameObject is destroyed before its entry is dropped, so nothing is
                    // left on screen.
                    if (gui != null) UnityEngine.Object.Destroy(gui);
                    huds.Remove(c);
                }
            }
            catch (Exception e) { Safe.Err(e); }
        }
    }
}
