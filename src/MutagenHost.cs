/*
 * Drives one creature's mutation state from its ZDO. Awake starts players ticking at once. Other
 * creatures run Settle, which polls every 0.05 s for up to 300 tries (about 15 s) until the ZDO
 * shows a roll, ticks once, then repeats Tick each second after a random 0.3 to 1.3 s offset. Each
 * Tick reapplies scale, flags and health through Mutated, runs PeerTick on every peer, and leaves
 * OwnerTick and pregnancy to the ZDO owner. The MobEntry from MobRegistry.Register is the handle
 * passed to each effect tick, and OnDestroy unregisters the character.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MutagenicWilds;

/// <summary>
/// Runs on every creature of this mod: waits for the roll, scales, and keeps effects ticking.
/// </summary>
public class MutagenHost : MonoBehaviour
{
    private Character _c = null!;
    private ZNetView _nv = null!;
    private MobEntry? _entry;
    /// <summary>
    /// -1 until the first Tick; after that, the config epoch last seen, so a reload can be
    /// detected.
    /// </summary>
    private int _epoch = -1;
    /// <summary>
    /// Set once a non-growing creature's scale has been applied.
    /// </summary>
    private bool _scaleDone;
    private bool _tinted;
    /// <summary>
    /// The speed and attack factors currently applied, kept so that a change is applied as a ratio
    /// instead of compounding.
    /// </summary>
    private float _youngMove = 1f, _youngAtk = 1f;
    /// <summary>
    /// Set when the creature has no flags, isn't a kid, has neutral stats and isn't growing;
    /// Mutated is then skipped until a config change.
    /// </summary>
    private bool _plain;
    private bool _statusMayExist = true;
    private bool _baseSet;
    /// <summary>
    /// localScale at the first Mutated call; every later scale is computed from it.
    /// </summary>
    private Vector3 _baseScale;
    /// <summary>
    /// Set when the flags are empty and the creature isn't a kid, so registration isn't tried again
    /// until the config changes.
    /// </summary>
    private bool _noFlags;
    /// <summary>
    /// Set when rolling gave up before a roll existed, so the first tick that sees roll
    /// authority can roll once.
    /// </summary>
    public bool RollGaveUp;
    /// <summary>
    /// Set by the first Tick, so Settle adds no extra Tick once ticking has already started.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Limits RepairPassive to one attempt per host.
    /// </summary>
    private bool _repaired;

    /// <summary>
    /// Reapplies movement and attack-speed bonuses from size tier when they change.
    /// </summary>
    private void YoungSpeed(ZDO z)
    {
        StatMods.YoungSpeed(z, out float m, out float a);
        if (!Mathf.Approximately(m, _youngMove))
        {
            // Example: speeds at factor 1 are multiplied by 1.2 when m becomes 1.2; when m drops
            // back to 1, f is 1/1.2 and the original speeds return.
            var f = m / _youngMove;
            _youngMove = m;
            _c.m_walkSpeed *= f;
            _c.m_runSpeed  *= f;
            _c.m_swimSpeed *= f;
        }

        if (!Mathf.Approximately(a, _youngAtk))
        {
            _youngAtk = a;
            // The attack factor goes to an AnimSpeedDriver, which is added the first time it is
            // needed.
            var d = _c.GetComponent<AnimSpeedDriver>() ?? _c.gameObject.AddComponent<AnimSpeedDriver>();
            d.young = a;
        }
    }

    private void Awake()
    {
        _c  = GetComponent<Character>();
        _nv = GetComponent<ZNetView>();

        // a player has no roll to wait for
        if (_c is Player)
        {
            // The random start spreads players' ticks apart.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.3f, 1.3f), 1f);
            return;
        }

        StartCoroutine(Settle());
    }

    /// <summary>
    /// Waits for the mob to settle before rolling mutations and starting the tick loop.
    /// </summary>
    private System.Collections.IEnumerator Settle()
    {
        yield return null;

        var step = new WaitForSeconds(0.05f);
        for (int i = 0; i < 300; i++)
        {
            if (_c == null || _nv == null)
            {
                yield break;
            }

            // Waiting ends once the ZDO holds a roll; after 300 tries it carries on anyway, so a
            // creature that was never rolled still gets ticked.
            if (_nv.IsValid() && MutationStore.IsRolled(_nv.GetZDO()))
            {
                break;
            }

            yield return step;
        }

        // The creature may have been destroyed while waiting.
        if (_c == null || _nv == null)
        {
            yield break;
        }

        if (!_started)
        {
            Tick();
        }

        // The random offset spreads creatures' ticks across different frames.
        yield return new WaitForSeconds(UnityEngine.Random.Range(0.3f, 1.3f));
        InvokeRepeating(nameof(Tick), 0f, 1f);
    }

    private void OnDestroy()
    {
        MobRegistry.Unregister(_c);
    }

    /// <summary>
    /// Ticks active mutations: scaling, aging, and per-mutation effects. Owner applies state, peers mirror.
    /// </summary>
    public void Tick()
    {
        if (_c == null || _nv == null || !_nv.IsValid())
        {
            return;
        }

        _started = true;
        var z = _nv.GetZDO();

        // the first tick only records the config epoch; a later change re-reads the
        // flags and registers the entry again
        if (_epoch != Plugin.CfgEpoch)
        {
            // Clearing _noFlags and _plain makes Mutated re-evaluate the creature under the new
            // config. An existing entry is registered again with the current ids, and Relentless
            // state is loaded only when the new flags add it.
            var firstTick = _epoch < 0;
            _epoch = Plugin.CfgEpoch;
            if (!firstTick && MutationStore.IsRolled(z))
            {
                _noFlags = false;
                _plain = false;
                if (_entry != null)
                {
                    var ids = MutFlags.FromIds(MutationStore.ViewIds(z));
                    var wasRelentless = _entry.Has(Mut.Relentless);
                    _entry = MobRegistry.Register(_c, _nv, ids);
                    if (_entry.Has(Mut.Relentless) && !wasRelentless)
                    {
                        RelentlessEffect.Load(_entry);
                    }
                }
            }
        }

        // a roll that gave up earlier is retried once, on the first tick with authority
        // and nothing in the ZDO
        if (RollGaveUp && _nv.IsOwner() && !MutationStore.IsRolled(z) && !_c.IsPlayer())
        {
            // Cleared before the coroutine starts, so the retry happens only once.
            RollGaveUp = false;
            StartCoroutine(CharacterAwakePatch.RollNextFrame(_c, null));
        }

        // A plain creature skips Mutated until a config change clears _plain.
        if (!_plain && MutationStore.IsRolled(z))
        {
            Mutated(z);
        }

        if (UndyingEffect.IsOozer(z))
        {
            UndyingEffect.OozerTick(_c, _nv, z, ref _tinted);
        }

        if (_entry != null)
        {
            // PeerTick runs on every client, the owner included; only owner-side work follows the
            // ownership check below.
            PeerTick(_entry);
        }

        if (!_nv.IsOwner())
        {
            return;
        }

        if (_entry != null)
        {
            OwnerTick(_entry);
        }

        Pregnancy.Tick(_c, z, ref _statusMayExist);
    }

    /// <summary>
    /// This mob's current scale next to the scale it was first seen at; 1 until that base is known.
    /// </summary>
    public float SizeFactor()
    {
        // Example: first seen at x 1.0 and now at 1.3, the factor is 1.3; a near-zero base gives 1
        // instead of dividing.
        return !_baseSet || _baseScale.x <= 0.0001f ? 1f
            : _c.transform.localScale.x / _baseScale.x;
    }

    // drops stored mutations that the current rules no longer allow together
    private void RepairPassive(ZDO z)
    {
        try
        {
            // A creature with no stored mutations has nothing to repair.
            if (MutationStore.Count(z) == 0)
            {
                return;
            }

            var ids = MutationStore.GetIds(z);
            // The roller edits the id list in place and reports whether it changed anything; only
            // then is the list written back with the current stats and elder flag.
            if (!MutationRoller.RepairPassive(Plugin.Cfg, MobClassifier.Classify(_c), ids))
            {
                return;
            }

            Plugin.Log.LogInfo("Repaired " + MobClassifier.PrefabName(_c) + ": removed a mutation that needs Rabid; now " + (ids.Count == 0 ? "none" : string.Join(",", ids)));
            MutationStore.Assign(z, ids, StatMods.Read(z), MutationStore.IsElder(z));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Repair failed: " + e.Message);
        }
    }

    /// <summary>
    /// Scales the body (growing young ones), registers the mob's flags, and on the owner applies health.
    /// </summary>
    private void Mutated(ZDO z)
    {
        bool growing = StatMods.IsGrowing(z);
        // Growing creatures take StatMods.Current on each tick; grown ones read the stored values.
        var r = growing ? StatMods.Current(z) : StatMods.Read(z);

        if (!_baseSet)
        {
            // Captured before any scaling, so repeated ticks scale from the original size instead
            // of compounding.
            _baseScale = _c.transform.localScale;
            _baseSet = true;
        }

        // A growing body is rescaled on every tick and a grown one only once. On the tick growth
        // ends with speed factors still off 1, only YoungSpeed runs, and the one-time scale
        // follows on a later tick.
        if (growing)
        {
            StatMods.SetScaleLocal(_c, _baseScale, r);
            YoungSpeed(z);
        }
        else if (_youngMove != 1f || _youngAtk != 1f)
        {
            // a creature that has finished growing puts its speed bonuses back
            YoungSpeed(z);
        }
        else if (!_scaleDone)
        {
            StatMods.SetScaleLocal(_c, _baseScale, r);
            _scaleDone = true;
        }

        if (_entry == null && !_noFlags && !_c.IsPlayer())
        {
            // a session begun on an older build may hold mutations the rules now exclude
            if (!_repaired && _nv.IsOwner())
            {
                _repaired = true;
                RepairPassive(z);
            }

            var flags = MutFlags.FromIds(MutationStore.ViewIds(z));
            // A flagless creature still counts as a kid when its prefab's age group isn't Adult,
            // it isn't tamed and it has a Growup component; kids are registered so that they get
            // an entry.
            bool kid = (int)flags == 0 && AgeGroups.KidOfPrefab(z) != AgeGroup.Adult &&
                       !_c.IsTamed() && _c.GetComponent<Growup>() != null;

            if ((int)flags == 0 && !kid)
            {
                // no flags and not a kid: nothing to register
                _noFlags = true;
            }

            if ((int)flags == 0 && !kid && StatMods.IsNeutral(r) && !growing)
            {
                _plain = true;
                return;
            }

            // Only flags or kid status lead to registration; a flagless non-kid with non-neutral
            // stats still has health applied below but gets no entry.
            if ((int)flags != 0 || kid)
            {
                _entry = MobRegistry.Register(_c, _nv, flags);
                if (_entry.Has(Mut.Relentless))
                {
                    RelentlessEffect.Load(_entry);
                }
            }
        }

        if (_nv.IsOwner())
        {
            // Health is applied only on the owner.
            StatMods.ApplyHealthOwner(_c, z, r);
        }

        if (_entry != null)
        {
            MobTweaks.EveryPeer(_entry);
        }
    }

    private static void PeerTick(MobEntry e)
    {
        // Each effect runs in its own try/catch and reports through Safe.Err, so one failing
        // effect doesn't stop the rest.
        if (e.Has(Mut.Mimic))
        {
            try { MimicEffect.PeerTick(e); }
            catch (Exception ex) { Safe.Err(nameof(MimicEffect) + "." + nameof(MimicEffect.PeerTick), ex); }
        }

        if (e.Has(Mut.Drenching))
        {
            try { DrenchingEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(DrenchingEffect) + "." + nameof(DrenchingEffect.Tick), ex); }
        }

        // Visual components are skipped on a dedicated server, and the flag on the entry stops the
        // check from repeating once the component is in place.
        if (!e.volatileLook && e.Has(Mut.Volatile) && e.c != null && (ZNet.instance == null || !ZNet.instance.IsDedicated()))
        {
            e.volatileLook = true;
            if (e.c.GetComponent<VolatileCharge>() == null)
            {
                e.c.gameObject.AddComponent<VolatileCharge>();
            }
        }

        if (e.Has(Mut.Elemental))
        {
            try { ElementalEffect.PeerTick(e); }
            catch (Exception ex) { Safe.Err(nameof(ElementalEffect) + "." + nameof(ElementalEffect.PeerTick), ex); }
        }

        if (e.Has(Mut.Radiating))
        {
            try { RadiatingEffect.PeerTick(e); }
            catch (Exception ex) { Safe.Err(nameof(RadiatingEffect) + "." + nameof(RadiatingEffect.PeerTick), ex); }
        }

        if (e.Has(Mut.Golden))
        {
            try { GoldenEffect.PeerTick(e); }
            catch (Exception ex) { Safe.Err(nameof(GoldenEffect) + "." + nameof(GoldenEffect.PeerTick), ex); }
        }

        if (!e.ambientLook && e.c != null && (ZNet.instance == null || !ZNet.instance.IsDedicated()))
        {
            // AmbientLook.Wants is asked on each tick until it says yes; the component is then
            // added once.
            if (AmbientLook.Wants(e))
            {
                e.ambientLook = true;
                try
                {
                    if (e.c.GetComponent<AmbientLook>() == null)
                    {
                        e.c.gameObject.AddComponent<AmbientLook>();
                    }
                }
                catch (Exception ex) { Safe.Err(nameof(AmbientLook), ex); }
            }
        }
    }

    private static void OwnerTick(MobEntry e)
    {
        // A hidden Mimic skips every owner-side effect.
        if (e.Has(Mut.Mimic) && MimicEffect.Hidden(e.nv.GetZDO()))
        {
            return;
        }

        if (e.Has(Mut.Elemental))
        {
            try { ElementalEffect.OwnerTick(e); }
            catch (Exception ex) { Safe.Err(nameof(ElementalEffect) + "." + nameof(ElementalEffect.OwnerTick), ex); }
        }

        if (e.Has(Mut.Volatile))
        {
            try { VolatileEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(VolatileEffect) + "." + nameof(VolatileEffect.Tick), ex); }
        }

        if (e.Has(Mut.Radiating))
        {
            try { RadiatingEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(RadiatingEffect) + "." + nameof(RadiatingEffect.Tick), ex); }
        }

        if (e.Has(Mut.Golden))
        {
            try { GoldenEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(GoldenEffect) + "." + nameof(GoldenEffect.Tick), ex); }
        }

        if (e.Has(Mut.Shedding) && !e.NoTargeting)
        {
            try { SheddingEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(SheddingEffect) + "." + nameof(SheddingEffect.Tick), ex); }
        }

        // While NoTargeting is set, Shedding, Relentless, AllConsuming, Moronic and Warden don't
        // tick.
        var grounded = e.NoTargeting;

        if (e.Has(Mut.Relentless) && !grounded)
        {
            try { RelentlessEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(RelentlessEffect) + "." + nameof(RelentlessEffect.Tick), ex); }
        }

        if (e.Has(Mut.Vampiric))
        {
            try { VampiricEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(VampiricEffect) + "." + nameof(VampiricEffect.Tick), ex); }
        }

        if (e.Has(Mut.AllConsuming) && !grounded)
        {
            try { AllConsumingEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(AllConsumingEffect) + "." + nameof(AllConsumingEffect.Tick), ex); }
        }

        // Runs for Friendly creatures and for timid ones, but never when VanillaCombat is set.
        if ((e.Has(Mut.Friendly) || e.Timid) && !e.VanillaCombat)
        {
            try { FriendlyEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(FriendlyEffect) + "." + nameof(FriendlyEffect.Tick), ex); }
        }

        if (e.Has(Mut.Moronic) && !grounded)
        {
            try { MoronicEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(MoronicEffect) + "." + nameof(MoronicEffect.Tick), ex); }
        }

        if (e.Has(Mut.Warden) && !grounded)
        {
            try { WardenEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(WardenEffect) + "." + nameof(WardenEffect.Tick), ex); }
        }

        if (e.Has(Mut.Mother))
        {
            try { MotherEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(MotherEffect) + "." + nameof(MotherEffect.Tick), ex); }
        }

        if (e.IsCompanion)
        {
            // The companion and breeding ticks are caught separately, so either can fail without
            // stopping the other.
            try { CompanionEffect.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(CompanionEffect) + "." + nameof(CompanionEffect.Tick), ex); }

            try { CompanionBreeding.Tick(e); }
            catch (Exception ex) { Safe.Err(nameof(CompanionBreeding) + "." + nameof(CompanionBreeding.Tick), ex); }
        }
    }
}
