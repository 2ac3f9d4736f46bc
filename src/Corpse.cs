using System;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds;

/// <summary>
/// The colour a creature was tinted with, kept on it so its corpse can be tinted the same.
/// </summary>
public class TintMark : MonoBehaviour
{
    public Color color;
}

/// <summary>
/// Tint and size for the corpse.
///
/// A corpse is a <see cref="Ragdoll"/>, built when the creature dies, and it does not carry a recolour
/// made on the creature. So the ragdoll is corrected where it is built, and again when it wakes, from
/// what was stored on its own record.
/// A ragdoll is pieces on joints that pull the parts back together, and a joint's anchor is fixed from
/// the bodies as they were when it was connected. A ragdoll scaled afterwards has its joints connected
/// again here, after the transforms have been synced, so they run against where the parts are now.
/// </summary>
public class CorpseLook : MonoBehaviour
{
    public const string KSize = "pm_rsize";
    public const string KTint = "pm_rtint";
    Color _tint; bool _tinted; int _frames; bool _rejoint;

    /// <summary>
    /// Both halves, given a ragdoll: scale on top of what the clone already has, and a
    /// tint that lasts longer than one frame. The tint is also reapplied from LateUpdate
    /// rather than only once, because the model can be recoloured again after it is set.
    /// </summary>
    public static void Attach(Component ragdoll, float size, bool tinted, Color tint)
    {
        if (ragdoll == null || ragdoll.GetComponent<CorpseLook>() != null) return;
        // Size within 0.001 of 1 counts as unscaled, so joints are not rebuilt for nothing.
        bool scaled = Mathf.Abs(size - 1f) > 0.001f;
        // Scale multiplies what the ragdoll already has; joints are rebuilt after it, against the
        // new positions.
        if (scaled) { ragdoll.transform.localScale *= size; Rejoint(ragdoll.gameObject, size); }
        var c = ragdoll.gameObject.AddComponent<CorpseLook>();
        c._tinted = tinted; c._tint = tint; c._rejoint = scaled;
        if (tinted) Visuals.Tint(ragdoll.gameObject, tint, false);
    }

    static int _logged;
    /// <summary>
    /// Fixes the ragdoll's own seams for a scale it was not built at. Clearing each joint's connection
    /// and setting it again recaptures the anchor from where things are now; it runs after the transforms
    /// are synced so that is settled by the time it reads it. Only the first five are logged.
    /// </summary>
    private static void Rejoint(GameObject root, float size)
    {
        try
        {
            // Synced first, so the joints read the scaled positions rather than last physics
            // step's.
            Physics.SyncTransforms();
            var joints = root.GetComponentsInChildren<Joint>(true);
            for (int i = 0; i < joints.Length; i++)
            {
                var j = joints[i];
                if (j == null) continue;
                var target = j.connectedBody;
                // Clearing and setting back the same body makes the joint take its anchor again
                // from where the parts are now.
                j.connectedBody = null;
                j.connectedBody = target;
            }
            if (_logged++ < 5)
                Plugin.Log.LogInfo("Corpse: " + Utils.GetPrefabName(root) + " scaled x" + size.ToString("0.##") + ", " + joints.Length + " joint(s) re-anchored");
        }
        catch (Exception e) { Safe.Err("Corpse joints", e); }
    }

    /// <summary>Re-anchors a scaled ragdoll once more when the component starts.</summary>
    void Start() { if (_rejoint) { _rejoint = false; Rejoint(gameObject, transform.localScale.x); } }
    /// <summary>Reapplies the tint for a couple more frames, since a one-shot colour can be lost after the ragdoll is created.</summary>
    void LateUpdate()
    {
        if (_tinted) Visuals.Tint(gameObject, _tint, false);
        // The component lasts two frames, then removes itself.
        if (++_frames >= 2) Destroy(this);
    }
}

/// <summary>
/// The corpse's scale and colour, worked out where the ragdoll is built.
/// </summary>
public static class Corpse
{
    static bool _warned;

    /// <summary>
    /// Run once a ragdoll exists. Skips anything that already has the component, so a ragdoll
    /// seen through both the Character and the Humanoid entry can't end up scaled twice. Reads
    /// the tint from the creature's own <see cref="TintMark"/>.
    /// </summary>
    public static void OnCreated(Character c, Ragdoll r)
    {
        try
        {
            if (c == null || r == null || r.GetComponent<CorpseLook>() != null) return;
            OweEpicLootRolls(c, r);
            bool scaleEnabled = Plugin.ScaleCorpses == null || Plugin.ScaleCorpses.Value;
            var host = c.GetComponent<MutagenHost>();
            float size = host != null && scaleEnabled ? host.SizeFactor() : 1f;
            var tintMark = c.GetComponent<TintMark>();
            bool tinted = tintMark != null;
            // A size within 0.005 of 1 and no tint leave the ragdoll as the game made it.
            if (Mathf.Abs(size - 1f) < 0.005f && !tinted) return;
            // Stored on the corpse's own record, so OnAwake reads it from the instance itself.
            var nv = r.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                var zdo = nv.GetZDO();
                // Only a real change in size is written, so an unscaled corpse reads back the
                // default 1.
                if (Mathf.Abs(size - 1f) >= 0.005f) zdo.Set(CorpseLook.KSize, size);
                // The tint is stored without alpha; OnAwake puts back an alpha of 1.
                if (tinted) zdo.Set(CorpseLook.KTint, new Vector3(tintMark.color.r, tintMark.color.g, tintMark.color.b));
            }
            // A clone that already has the creature's own scale carries the size with it, and scaling it again
            // would leave it at the square of the model, so then only the tint is applied.
            bool scaleBeenApplied = Mathf.Abs(r.transform.localScale.x - c.transform.localScale.x) < 0.02f * Mathf.Max(1f, c.transform.localScale.x);
            // The clone counts as already scaled when its scale is within 2% of the creature's;
            // then 1 is passed so a size of 1.5 does not become 2.25.
            CorpseLook.Attach(r, scaleBeenApplied && Mathf.Abs(size - 1f) > 0.05f ? 1f : size, tinted, tinted ? tintMark.color : Color.white);
        }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>
    /// When Epic Loot is active and drops at the corpse, the extra rolls it owes for this creature are stored on the corpse.
    /// </summary>
    private static void OweEpicLootRolls(Character c, Ragdoll r)
    {
        if (!EpicLootCompat.Active || EpicLootCompat.InstantDropsNow()) return;
        int rolls = EpicLootCompat.ExtraRolls(c);
        if (rolls <= 0) return;
        var nv = r.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.GetZDO().Set("pm_elx", rolls);
    }

    /// <summary>
    /// Run when a ragdoll wakes. Applies the size and tint stored on the ragdoll's own record,
    /// so a corpse that never went through <see cref="OnCreated"/> still comes back as it was.
    /// </summary>
    public static void OnAwake(Ragdoll r)
    {
        try
        {
            var nv = r.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            var zdo = nv.GetZDO();
            float size = zdo.GetFloat(CorpseLook.KSize, 1f);
            bool tinted = zdo.GetVec3(CorpseLook.KTint, out Vector3 tint);
            // The setting is read on wake too, so turning it off also stops corpses stored with a
            // size.
            if (Plugin.ScaleCorpses != null && !Plugin.ScaleCorpses.Value) size = 1f;
            // Nothing stored means nothing to apply.
            if (Mathf.Abs(size - 1f) < 0.005f && !tinted) return;
            CorpseLook.Attach(r, size, tinted, new Color(tint.x, tint.y, tint.z, 1f));
        }
        catch (Exception e) { Warn(e); }
    }

    private static void Warn(Exception e)
    {
        // Only the first failure is logged, so a broken case does not flood the log on every
        // death.
        if (_warned) return;
        _warned = true;
        Plugin.Log.LogWarning("Corpse look failed: " + e.Message);
    }
}

/// <summary>
/// The two patches. Character.OnRagdollCreated and Humanoid.OnRagdollCreated are declared
/// separately (Humanoid overrides it rather than inheriting), so patching only one of them
/// misses some of the game's ragdolls, hence both, each found with DeclaredMethod and skipped
/// when it is not there.
/// </summary>
[HarmonyPatch]
internal static class RagdollCharacterPatch
{
    static System.Reflection.MethodBase TargetMethod()
        => AccessTools.DeclaredMethod(typeof(Character), "OnRagdollCreated", new[] { typeof(Ragdoll) });
    /// <summary>
    /// When the game does not declare the method on Character, Prepare skips this patch rather than
    /// failing.
    /// </summary>
    static bool Prepare() => TargetMethod() != null;
    static void Postfix(Character __instance, Ragdoll ragdoll) => Corpse.OnCreated(__instance, ragdoll);
}

/// <summary>
/// The Humanoid declaration needs its own patch; the Character patch does not reach it.
/// </summary>
[HarmonyPatch]
internal static class RagdollHumanoidPatch
{
    static System.Reflection.MethodBase TargetMethod()
        => AccessTools.DeclaredMethod(typeof(Humanoid), "OnRagdollCreated", new[] { typeof(Ragdoll) });
    static bool Prepare() => TargetMethod() != null;
    static void Postfix(Humanoid __instance, Ragdoll ragdoll) => Corpse.OnCreated(__instance, ragdoll);
}

/// <summary>
/// Applies the stored size and tint when a ragdoll wakes.
/// </summary>
[HarmonyPatch(typeof(Ragdoll), "Awake")]
internal static class RagdollAwakePatch
{
    static void Postfix(Ragdoll __instance) => Corpse.OnAwake(__instance);
}
