/*
 * Lets a companion's owner toggle it between staying and following with use, and rename it with
 * the alternate use key. Other players are only told who owns it. The stay flag and the given name
 * are stored on the character's ZDO. Three Harmony patches route the game's hooks here. The hover
 * postfix replaces the text with owner-aware prompts. Prefixes on Player.Interact and
 * Tameable.Interact send uses of registered companions to a CompanionCommand, which is added to
 * the character when first needed.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    public class CompanionCommand : MonoBehaviour, Interactable
    {
        private Character _c; private ZNetView _nv;
        public const string KName = "pm_loyal_name";
        private RenameReceiver _receiver;
        private void Awake() { _c = GetComponent<Character>(); _nv = GetComponent<ZNetView>(); }
        /// <summary>
        /// Without a valid network view this reads as following.
        /// </summary>
        public bool IsStaying() { return _nv != null && _nv.IsValid() && _nv.GetZDO().GetBool("pm_stay", false); }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player p = user as Player; if (p == null || _c == null || _nv == null || !_nv.IsValid()) return false;
            // A non-owner gets a message naming the owner, or a generic phrase when no owner name
            // is stored. It still returns true, so the use counts as handled.
            if (!CompanionEffect.IsOwner(_nv.GetZDO(), p))
                { string o = CompanionEffect.OwnerName(_nv.GetZDO()); p.Message(MessageHud.MessageType.Center, Loc.T("msg_belongs", PlainName(), o.Length > 0 ? o : Loc.T("msg_someone_else"))); return true; }
            if (alt) { OpenRename(); return true; }
            // The requested state is the opposite of the stored one, and the message reports that
            // new state.
            bool stay = !IsStaying();
            CompanionEffect.SendCommand(_nv, _c, stay, p);
            p.Message(MessageHud.MessageType.Center, Loc.T(stay ? "msg_will_stay" : "msg_will_follow", PlainName()));
            return true;
        }
        public static string GivenName(ZDO z) { return z != null ? z.GetString(KName, "") : ""; }
        private void OpenRename()
        {
            // One receiver is created per component and reused, and the input box is limited to 20
            // characters.
            try { var ti = TextInput.instance; if (ti == null) return; if (_receiver == null) _receiver = new RenameReceiver(this); ti.RequestText(_receiver, "$hud_rename", 20); }
            catch (Exception e) { Safe.Err("Loyal rename box", e); }
        }
        private string PlainName() { return Localization.instance.Localize(_c.m_name); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        private sealed class RenameReceiver : TextReceiver
        {
            private readonly CompanionCommand _o;
            public RenameReceiver(CompanionCommand o) { _o = o; }
            public string GetText() { return _o._nv != null && _o._nv.IsValid() ? GivenName(_o._nv.GetZDO()) : ""; }
            public void SetText(string text)
            {
                try
                {
                    if (_o._nv == null || !_o._nv.IsValid()) return;
                    // Null input becomes empty, and the trimmed name is cut to 20 characters.
                    string n = (text ?? "").Trim(); if (n.Length > 20) n = n.Substring(0, 20);
                    // Ownership is taken before the write so this client sets the ZDO as its
                    // owner.
                    if (!_o._nv.IsOwner()) _o._nv.ClaimOwnership();
                    _o._nv.GetZDO().Set(KName, n);
                    Plugin.Log.LogInfo("Loyal: named \"" + n + "\"");
                }
                catch (Exception e) { Safe.Err("Loyal rename", e); }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class CompanionHoverPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                // Only registered companions are changed. For them, the game's hover text is
                // replaced entirely, starting from the localized name.
                MobEntry e; if (!MobRegistry.TryGet(__instance, out e) || !e.IsCompanion) return;
                __result = Localization.instance.Localize(__instance.m_name);
                var cc = __instance.GetComponent<CompanionCommand>();
                // The component is added here if missing, so the stay state can be read before any
                // interaction has happened.
                if (cc == null) cc = __instance.gameObject.AddComponent<CompanionCommand>();
                ZDO z = e.nv.GetZDO(); Player lp = Player.m_localPlayer;
                // Non-owners see only a grey ownership line and get no command prompts.
                if (!CompanionEffect.IsOwner(z, lp)) { string o = CompanionEffect.OwnerName(z); __result += "\n<color=#aaaaaa>" + Loc.T("hover_companion_of", o.Length > 0 ? o : Loc.T("hover_another_player")) + "</color>"; return; }
                string st = Loc.T(cc.IsStaying() ? "hover_staying" : "hover_following");
                // The prompt offers the opposite of the current state, for example "follow" while
                // the companion is staying.
                string next = Loc.T(cc.IsStaying() ? "hover_follow" : "hover_stay");
                __result += Localization.instance.Localize(Loc.T("hover_use_line", next, st));
                // The key hint shown depends on whether a gamepad is active.
                __result += Localization.instance.Localize(Loc.T("hover_rename_line", ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace"));
                __result += CompanionBreeding.HoverLines(__instance, z);
            }
            catch (Exception ex) { Safe.Err(ex); }
        }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class CompanionPlayerInteractPatch
    {
        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            // If anything throws, the catch logs a warning and returns true, so the game's own
            // interaction runs.
            try
            {
                if (go == null) return true;
                Character c = go.GetComponentInParent<Character>();
                if (c == null || c.IsPlayer()) return true;
                MobEntry entry; if (!MobRegistry.TryGet(c, out entry) || !entry.IsCompanion) return true;
                // While attacking or dodging, the press is swallowed: the companion gets no
                // command and the game's handler does not run.
                if (__instance.InAttack() || __instance.InDodge()) return false;
                // Held presses return false as well, so holding the key on a companion does
                // nothing.
                if (hold) return false;
                var cc = c.GetComponent<CompanionCommand>();
                if (cc == null) cc = c.gameObject.AddComponent<CompanionCommand>();
                cc.Interact(__instance, hold, alt);
                // Returning false skips the game's Player.Interact for companions.
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Companion command failed: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class CompanionTameableInteractPatch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            try
            {
                Character c = __instance.GetComponent<Character>(); MobEntry entry;
                if (c == null || !MobRegistry.TryGet(c, out entry) || !entry.IsCompanion) return true;
                var cc = __instance.GetComponent<CompanionCommand>();
                if (cc == null) cc = __instance.gameObject.AddComponent<CompanionCommand>();
                // The companion's Interact result becomes Tameable.Interact's result, and the
                // game's own taming interaction is skipped.
                __result = cc.Interact(user, hold, alt);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Companion command failed: " + e.Message); return true; }
        }
    }
}
