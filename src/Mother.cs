using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Mother: bears calves right away, then rolls for pregnancies at intervals. Each pending
    /// pregnancy bears another calf when it comes due, up to a lifetime cap and unless the area
    /// is already crowded with young of her kind.
    /// </summary>
    public static class MotherEffect
    {
        public const string Id = "mother";

        private const string KInit = "pm_mom_init";
        private const string KRoll = "pm_mom_roll";
        private const string KDue = "pm_mom_due";
        private const string KBorn = "pm_mom_born";

        private static float F(string key, float fallback) => Plugin.Cfg.EffectFloat(Id, key, fallback);

        /// <summary>
        /// Intervals are floored at one second, so a config value of zero or a negative number
        /// cannot make a timer fire on every tick.
        /// </summary>
        private static long Ticks(float seconds) => TimeSpan.FromSeconds(Math.Max(1f, seconds)).Ticks;

        public static List<long> Dues(ZDO z)
        {
            // Due times are stored as a comma-joined list of tick counts in invariant culture.
            // Entries that are empty or do not parse are dropped quietly. Example: "638000,638300"
            // gives two pending pregnancies.
            string s = z.GetString(KDue, "");
            List<long> list = new List<long>();
            foreach (string part in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long t)) list.Add(t);
            return list;
        }

        public static int Stacks(ZDO z) => Dues(z).Count;

        public static void Tick(MobEntry e)
        {
            if (ZNet.instance == null || Plugin.Cfg == null || e.c == null || e.nv == null || !e.nv.IsValid()) return;
            var c = e.c;
            if (c.IsDead() || Vital.Dead(c)) return;
            var z = e.nv.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            // Init runs once per ZDO. Because the flag lives on the ZDO, a reload or a change of
            // owner does not bear the first calves again.
            if (z.GetInt(KInit, 0) == 0)
            {
                z.Set(KInit, 1);
                BirthFirst(c, z, MutationStore.GetIds(z), MutationStore.IsElder(z));
                // The tick that bears the first calves does nothing more, so no due time can fire
                // on the same tick.
                return;
            }
            var dues = Dues(z);
            bool dirty = false;
            long next = z.GetLong(KRoll, 0L);
            // The first time this runs after init the timer is only armed, so no pregnancy can be
            // rolled on that same tick.
            if (next == 0) z.Set(KRoll, now + Ticks(F("pregnancyCheckSec", 60f)));
            else if (now >= next)
            {
                z.Set(KRoll, now + Ticks(F("pregnancyCheckSec", 60f)));
                // A roll is made only after the check time has passed, and the next check time is
                // set before the roll, so a failed roll still waits a full interval. The
                // pregnancyMaxStacks value is rounded and floored at zero, so zero or less turns
                // pregnancies off entirely.
                if (!AtLifetimeCap(z) && dues.Count < Math.Max(0, Mathf.RoundToInt(F("pregnancyMaxStacks", 1f))) && UnityEngine.Random.value < F("pregnancyChance", 0.2f))
                { dues.Add(now + Ticks(F("calfIntervalSec", 30f))); dirty = true; }
            }
            for (int i = 0; i < dues.Count; i++)
            {
                if (now < dues[i]) continue;
                dues[i] = now + Ticks(F("calfIntervalSec", 30f));
                // Each due time is pushed one calf interval forward before the checks below, so a
                // due slot that is skipped for crowding still waits a full interval before it is
                // tried again.
                dirty = true;
                // Reaching the lifetime cap drops every pending pregnancy at once; the emptied
                // list is written back as an empty string.
                if (AtLifetimeCap(z)) { dues.Clear(); dirty = true; break; }
                // A crowded area only skips this calf. The pregnancy stays pending and the born
                // count does not grow.
                if (!CrowdedAround(c)) { Birth(c, z); z.Set(KBorn, z.GetInt(KBorn, 0) + 1); dues.RemoveAt(i); i--; }
            }
            if (dirty) z.Set(KDue, string.Join(",", dues.Select(d => d.ToString(CultureInfo.InvariantCulture))));
        }

        private static bool AtLifetimeCap(ZDO z)
        {
            int max = Mathf.RoundToInt(F("maxCalves", 5f));
            // A maxCalves of zero or less means there is no lifetime cap.
            return max > 0 && Born(z) >= max;
        }

        public static int Born(ZDO z) => z.GetInt(KBorn, 0);

        private static bool CrowdedAround(Character c)
        {
            int cap = Mathf.RoundToInt(F("maxNearby", 3f));
            // A maxNearby of zero or less turns the crowding limit off.
            if (cap <= 0) return false;
            float r = F("nearbyRadius", 30f);
            float r2 = r * r;
            int myPrefab = c.GetComponent<ZNetView>().GetZDO().GetPrefab();
            int n = 0;
            foreach (var other in Character.GetAllCharacters())
            {
                if (other == null || other == c || other.IsDead() || other.IsPlayer()) continue;
                if ((other.transform.position - c.transform.position).sqrMagnitude > r2) continue;
                var nv = other.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                var z = nv.GetZDO();
                // The count takes in kids that name this prefab as their kid prefab, and also
                // same-prefab creatures that are age group 1 or still growing. Adults of the same
                // kind do not count.
                if (AgeGroups.KidOfPrefab(z) == myPrefab || (z.GetPrefab() == myPrefab && (AgeGroups.AgeOf(z) == AgeRules.Calf || StatMods.IsGrowing(z)))) n++;
            }
            return n >= cap;
        }

        /// <summary>First calves of a newly made Mother — immediate, capped by the lifetime limit.</summary>
        public static void FirstCalves(Character c, ZDO z, IList<string> ids, bool elder)
        {
            BirthFirst(c, z, ids, elder);
        }

        private static void BirthFirst(Character c, ZDO z, IList<string> ids, bool elder)
        {
            z.Set(KInit, 1);
            // Example: with calves=1 and a successful twin roll, count is 2. With maxCalves=1 it
            // is cut back to 1.
            int count = Math.Max(0, Mathf.RoundToInt(F("calves", 1f)));
            if (UnityEngine.Random.value < F("twinChance", 0.1f)) count++;
            int max = Mathf.RoundToInt(F("maxCalves", 5f));
            if (max > 0) count = Math.Min(count, max);
            for (int i = 0; i < count; i++) Birth(c, ids, elder);
            // The born count is set here, not added to. The first calves are the start of the
            // lifetime tally.
            z.Set(KBorn, count);
            z.Set(KRoll, ZNet.instance.GetTime().Ticks + Ticks(F("pregnancyCheckSec", 60f)));
        }

        private static void Birth(Character c, ZDO z) => Birth(c, MutationStore.GetIds(z), MutationStore.IsElder(z));

        /// <summary>
        /// The calf takes the Mother's traits (except Mother itself), filtered by the pass-down
        /// rules, and is spawned Young through <see cref="OffspringSpawner.SpawnBred"/>. An owned
        /// mother's calf keeps her owner; a friendly calf without an owner loses Rabid.
        /// </summary>
        private static void Birth(Character c, IList<string> motherIds, bool elder)
        {
            try
            {
                var rest = motherIds.Where(i => i != Id).ToList();
                // This is evaluated before the pass-down filter, and it may change the list in
                // place. A true result forces a new elder roll even when passOnElder is set.
                bool poisoned = Plugin.Cfg.AncientToVampiric(rest);
                var childIds = rest.Where(i => Plugin.Cfg.PassesDown(i)).ToList();
                if (poisoned || !Plugin.Cfg.offspring.passOnElder)
                    elder = ElderRoll.Roll(Plugin.Cfg, childIds, new System.Random(MutationRoller.MixSeed(Guid.NewGuid().GetHashCode())));
                var nvC = c.GetComponent<ZNetView>();
                var myZdo = nvC != null && nvC.IsValid() ? nvC.GetZDO() : null;
                string element = myZdo != null ? ElementalEffect.Of(myZdo) : "";
                long ownerId = CompanionRules.KidOwner(childIds.Contains("friendly"),
                                                       CompanionEffect.OwnerId(myZdo));
                // A friendly calf left with no owner loses Rabid, so it is never both friendly and
                // rabid without an owner.
                if (childIds.Contains("friendly") && ownerId == 0L)
                    childIds.Remove("rabid");
                OffspringSpawner.SpawnBred(c.transform.position, Utils.GetPrefabName(c.gameObject),
                    childIds, elder, ownerId, ownerId != 0 ? CompanionEffect.OwnerName(myZdo) : "",
                    1, true, element);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Mother: could not spawn a Young mob: {e.Message}"); }
        }
    }

    /// <summary>
    /// Rabid chase brain: hunts the nearest visible player within its radius, bursts of running
    /// limited by stamina, and bites on a cooldown after a telegraphed windup. While rallied it
    /// chases the target its alpha assigned, with a damage bonus.
    /// </summary>
    public class RabidDriver : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nv;
        private MobEntry _e;
        private BaseAI _ai;
        private readonly ChaseStamina _stamina = new ChaseStamina();
        private Character _target;
        private float _nextLook;
        private float _nextBite;
        private bool _aiOff;
        /// <summary>Windup: scene time at which the bite resolves; 0 = not winding up.
        /// Telegraphed so a dodge can avoid the bite.</summary>
        private double _windupEnd;

        /// <summary>Seconds a player target has gone unseen. Past <c>loseSeconds</c> the target is
        /// dropped, unless rallied.</summary>
        private float _unseen;

        /// <summary>The target the alpha assigned, while rallied.</summary>
        private Character _rallyTarget;

        /// <summary>The alpha that called the rally.</summary>
        private Character _rallyFrom;

        private float _rallyBonus;
        private float _rallyLeash;

        /// <summary>Scene time at which the rally takes effect; before it
        /// <see cref="RalliedNow"/> stays false.</summary>
        private double _rallyStart;
        private double _rallyUntil;

        /// <summary>Whether the rally was called by an alpha, so its death can end the rally.</summary>
        private bool _rallyHadAlpha;

        /// <summary>Scene time until which it is stunned by a parry.</summary>
        private double _stunUntil;

        private int _staggerParam = -1;

        /// <summary>A parry landed: the beast is stunned for <c>parryStunSeconds</c>, pushed back,
        /// and staggered where its animator supports it.</summary>
        public void Parried(Vector3 away)
        {
            if (_c == null || _c.IsDead()) return;
            float stun = F("parryStunSeconds", 1.5f);
            if (stun <= .01f) return;
            _stunUntil = Time.time + stun;
            _windupEnd = 0;          // a stun cancels a telegraphed bite
            // The next bite is held back until 0.3 s after the stun ends. Max keeps any later
            // cooldown that is already set.
            _nextBite = Mathf.Max(_nextBite, (float)_stunUntil + .3f);
            try
            {
                if (away.sqrMagnitude > .0001f) _c.ApplyPushback(away, 25f);
                // The cached value is -1 until first checked, then 1 or 0, so the animator is
                // searched only once per driver.
                if (_staggerParam < 0) _staggerParam = HasStaggerTrigger() ? 1 : 0;
                if (_staggerParam == 1) _c.Stagger(away);
            }
            catch (Exception err) { Safe.Err("Rabid:parried", err); }
        }

        /// <summary>Whether the animator has a <c>stagger</c> parameter. Checked once.</summary>
        private bool HasStaggerTrigger()
        {
            var a = _c.GetComponentInChildren<Animator>();
            if (a == null) return false;
            foreach (var p in a.parameters) if (p.name == "stagger") return true;
            return false;
        }

        public void Rally(Character target, Character alpha, float seconds, float bonus,
                          float delay, float leash)
        {
            _rallyTarget = target;
            _rallyFrom = alpha;
            _rallyHadAlpha = alpha != null;
            _rallyBonus = bonus;
            _rallyLeash = leash;
            // A negative delay or length is clamped to zero. The window is measured from the
            // delayed start, not from when the call arrived.
            _rallyStart = Time.time + Mathf.Max(0f, delay);
            _rallyUntil = _rallyStart + Mathf.Max(0f, seconds);
        }

        private bool Called() => Time.time < _rallyUntil && _rallyTarget != null && !_rallyTarget.IsDead();

        /// <summary>Whether the rally is active — past its delay, within its window, with a living
        /// target, and still allowed by the alpha's state and the leash distance.</summary>
        private bool RalliedNow()
        {
            if (Time.time < _rallyStart || !Called()) return false;
            return AlphaRules.StillHunting(Time.time, _rallyUntil,
                _rallyHadAlpha, _rallyFrom != null && !_rallyFrom.IsDead(), true,
                (_rallyTarget.transform.position - transform.position).magnitude, _rallyLeash);
        }

        private static MutationConfig _cacheCfg; private static readonly Dictionary<string, float> _cache = new Dictionary<string, float>(); private static float _cacheAt = -10f;
        private static float F(string key, float fallback)
        { var cfg = Plugin.Cfg;
          // Cached values are dropped when the config object is replaced, after a second has
          // passed, or when scene time runs backwards, as after a scene reload.
          if (!ReferenceEquals(cfg, _cacheCfg) || Time.time - _cacheAt > 1f || Time.time < _cacheAt)
          { _cache.Clear(); _cacheCfg = cfg; _cacheAt = Time.time; }
          if (!_cache.TryGetValue(key, out float v)) { _cache[key] = v = cfg.EffectFloat("rabid", key, fallback);}
          return v; }

        void Awake() { _c = GetComponent<Character>(); _nv = GetComponent<ZNetView>(); _ai = GetComponent<BaseAI>(); }

        void FixedUpdate()
        {
            if (_c == null || _nv == null || !_nv.IsValid() || !_nv.IsOwner() || _c.IsDead()) return;
            if (_e == null) MobRegistry.TryGet(_c, out _e);
            bool moronic = _e != null && _e.Has(Mut.Moronic);
            // A rally that has ended is cleared once its start has passed.
            bool rallied = RalliedNow();
            // A rally is cleared only after its start time. Otherwise a rally still waiting out
            // its delay would be wiped before it begins.
            if (!rallied && Time.time >= _rallyStart && _rallyUntil > 0) _rallyUntil = 0;
            bool allConsuming = _e != null && _e.Has(Mut.AllConsuming)
                && !_e.IsCompanion && !(_ai is MonsterAI);
            bool chases = _e != null && ((_e.Has(Mut.Rabid) && (!moronic || !(_ai is MonsterAI)))
                || (moronic && !(_ai is MonsterAI))) || allConsuming;
            // A mannequin keeps control of its own movement.
            bool yielded = _e != null && _e.Has(Mut.Mannequin);
            // Golden returns before the AI switch below, so a golden creature keeps its AI in
            // whatever state it was left.
            if (_e != null && _e.Has(Mut.Golden)) return;

            if (_c.IsTamed() || yielded || (!chases && !rallied))
            {
                // A mannequin's AI is not turned back on here, because the mannequin governs its
                // own movement.
                if (_aiOff && _ai != null && !yielded) { _ai.enabled = true; _aiOff = false; }
                return;
            }
            // _aiOff records that this driver turned the AI off, so only those disables are undone
            // later.
            if (_ai != null && _ai.enabled) { _ai.enabled = false; _aiOff = true; }
            if (Time.time < _stunUntil)
            {
                _c.SetMoveDir(Vector3.zero); _c.SetRun(false); _windupEnd = 0; return;
            }

            float radius = F("chaseRadius", 30f);
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + .5f;
                if (rallied) _target = _rallyTarget; // the alpha's call overrides anyone nearby
                else if (moronic) _target = MoronicEffect.Pick(_e);
                else if (allConsuming && !_e.Has(Mut.Rabid)) _target = AllConsumingEffect.PickPrey(_e, null);
                // A living target is kept while relentless or within twice the chase radius.
                else if (!(_target != null && !_target.IsDead() && ((_e != null && _e.Has(Mut.Relentless))
                        || (_target.transform.position - transform.position).sqrMagnitude < radius * radius * 4))) { _target = Nearest(radius); _unseen = 0; }
                // A player left unseen for loseSeconds is dropped, unless rallied.
                if (_target != null && _target.IsPlayer())
                {
                    // _unseen grows in 0.5 s steps, matching the look interval, so loseSeconds is
                    // counted in half-second steps.
                    _unseen = CanSee(_target) ? 0f : _unseen + .5f;
                    if (RabidRules.LosesInterest(_unseen, F("loseSeconds", 4f),
                            _e != null && _e.Has(Mut.Relentless)) && !rallied)
                    { _target = null; _unseen = 0; _windupEnd = 0; }
                }
            }
            if (_target == null || _target.IsDead()) { _stamina.Reset(); _windupEnd = 0; _c.SetMoveDir(Vector3.zero); _c.SetRun(false); return; }

            Vector3 to = _target.transform.position - transform.position; to.y = 0;
            float dist = to.magnitude;
            Vector3 dir = dist > .01f ? to / dist : transform.forward;
            float range = F("attackRange", 2.2f);
            float drop = Mathf.Abs(_target.transform.position.y - transform.position.y);
            double now = Time.time;

            _c.SetLookDir(dir);
            if (_windupEnd > 0)
            {   // Winding up: hold still, then either land the bite or let it lapse.
                _c.SetMoveDir(Vector3.zero); _c.SetRun(false);
                if (now >= _windupEnd)
                {
                    _windupEnd = 0;
                    // Range and drop are checked again when the bite resolves, so a target that
                    // moved away during the windup makes the bite miss.
                    if (RabidRules.BiteLands(dist, drop, range, 1.3f, 1.5f))
                    { _nextBite = Time.time + F("attackIntervalSec", 1.5f); Bite(_target, dir); }
                    else _nextBite = Time.time + .6f;   // missed — brief pause, then reassess
                }
                return;
            }
            // Movement stops within 80% of attack range, so the beast does not push into the
            // target.
            bool chase = dist > range * .8f;
            bool burst = _stamina.CanRun(now, chase, F("chargeSeconds", 8f), F("restSeconds", 2.5f));
            if (chase) { _c.SetMoveDir(dir); _c.SetRun(burst); } else { _c.SetMoveDir(Vector3.zero); _c.SetRun(false); }
            if (dist <= range && drop <= range + 1.5f && Time.time >= _nextBite)
            {
                float windup = F("windupSeconds", .45f);
                if (windup <= 0.01f) { _nextBite = Time.time + F("attackIntervalSec", 1.5f); Bite(_target, dir); }
                else _windupEnd = now + windup;
            }
        }

        /// <summary>Line-of-sight test against solid layers. Errors count as visible.</summary>
        private bool CanSee(Character target)
        {
            try
            {
                if (_solid < 0) _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
                // A mask of zero means none of the named layers exist, so every target counts as
                // visible.
                if (_solid == 0) return true;
                Vector3 from = _c.GetCenterPoint();
                Vector3 d = target.GetCenterPoint() - from;
                float len = d.magnitude;
                if (len < .5f) return true;
                // The ray stops 0.3 units short so that the target's own collider does not count
                // as blocking the view.
                return !Physics.Raycast(from, d / len, out _, len - .3f, _solid, QueryTriggerInteraction.Ignore);
            }
            catch (Exception e) { Safe.Err("Rabid:sight", e); return true; }
        }

        private static int _solid = -1;

        private Character Nearest(float radius)
        {
            var players = Player.GetAllPlayers();
            Character best = null;
            float bd = radius * radius;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p.IsDead() || p.InGhostMode()) continue;
                float d = (p.transform.position - transform.position).sqrMagnitude;
                if (d >= bd) continue;
                // Players within 5 units (25 squared) are taken even when out of sight.
                if (d >= 25f && !CanSee(p)) continue;
                bd = d;
                best = p;
            }
            return best;
        }

        private void Bite(Character target, Vector3 dir)
        {
            HitData h = new HitData();
            h.m_attacker = _nv.GetZDO().m_uid;
            h.m_point = target.GetCenterPoint();
            h.m_dir = dir;
            h.m_pushForce = F("pushForce", 30f);
            h.m_blockable = true;
            h.m_dodgeable = true;
            // Damage scales with the biter's health, clamped; a rally adds its bonus.
            h.m_damage.m_pierce = AbsorbRules.RabidBite(_c.m_health,
                F("biteHealthShare", .25f), F("biteMin", 3f), F("biteMax", 40f))
                * (Time.time >= _rallyStart && Time.time < _rallyUntil ? 1f + _rallyBonus : 1f);
            target.Damage(h);
        }
    }

    /// <summary>
    /// Parry handling for rabid bites: when a player parries a bite, the verdict is sent to the
    /// owner of the rabid creature through a routed RPC, which then stuns it.
    /// </summary>
    internal static class RabidParry
    {
        const string RpcName = "pm_rabid_parry";

        static readonly FieldInfo FTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        static readonly MethodInfo MBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        /// <summary>Whether the blocker's current block is within the timed-block (parry) window.</summary>
        internal static bool IsParry(Humanoid blocker)
        {
            try
            {
                if (MBlocker == null || FTimer == null) return false;
                var item = MBlocker.Invoke(blocker, null) as ItemDrop.ItemData;
                if (item == null || item.m_shared == null || item.m_shared.m_timedBlockBonus <= 1f) return false;
                float t = (float)FTimer.GetValue(blocker);
                // A timer of -1 means no block is in progress. Only a block raised under 0.25 s
                // ago on an item with a timed-block bonus counts as a parry.
                return t != -1f && t < .25f;
            }
            catch (Exception e) { Safe.Err("Rabid parry:read", e); return false; }
        }
        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<ZDOID, Vector3>(RpcName, OnParried); }
            catch (Exception e) { Plugin.Log.LogWarning($"Rabid: could not register the parry RPC: {e.Message}"); }
        }

        internal static void Tell(Character animal, Vector3 away)
        {
            var nv = animal != null ? animal.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            // The owner applies the stun directly. Others route it to the owning peer, since only
            // the owner runs RabidDriver's logic.
            if (nv.IsOwner()) { Apply(animal, away); return; }   // single-player / local host
            long owner = nv.GetZDO().GetOwner();
            if (owner == 0L || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcName, nv.GetZDO().m_uid, away);
        }

        static int _win; static float _winAt;
        static void OnParried(long sender, ZDOID id, Vector3 away)
        {
            try
            {
                if (ZNetScene.instance == null) return;
                // Cap arrivals per second so a peer cannot flood this RPC.
                if (Time.unscaledTime - _winAt > 1f) { _winAt = Time.unscaledTime; _win = 0; }
                // The window counter is shared across all senders, so at most 20 parries are
                // applied each second in total.
                if (++_win > 20) return;
                var go = ZNetScene.instance.FindInstance(id);
                var animal = go != null ? go.GetComponent<Character>() : null;
                var nv = animal != null ? animal.GetComponent<ZNetView>() : null;
                // Ownership may have moved since the sender looked. A peer that no longer owns the
                // creature ignores the message.
                if (animal == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                if (float.IsNaN(away.x) || float.IsNaN(away.z)) return;   // a NaN push feeds Character physics
                Apply(animal, away);
            }
            catch (Exception e) { Safe.Err("Rabid parry:rpc", e); }
        }

        static void Apply(Character animal, Vector3 away)
        {
            var rabid = animal.GetComponent<RabidDriver>();
            if (rabid != null) rabid.Parried(away);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class RabidParryPatch
    {
        static void Prefix(Humanoid __instance, Character attacker, out bool __state)
        {
            __state = false;
            try
            {
                if (attacker == null || __instance == null || attacker == __instance
                    || attacker.GetComponent<RabidDriver>() == null) return;
                __state = RabidParry.IsParry(__instance);   // read now: the block resets on success
            }
            catch (Exception e) { Safe.Err("Rabid parry:prefix", e); }
        }

        static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, bool __state)
        {
            try
            {
                if (!__state || !__result || attacker == null || hit == null || __instance == null) return;
                // A parry with no stamina left does not stun.
                if (!__instance.HaveStamina(0f)) return;
                Vector3 away = -hit.m_dir; away.y = 0;
                RabidParry.Tell(attacker, away.sqrMagnitude > .0001f ? away.normalized : Vector3.zero);
            }
            catch (Exception e) { Safe.Err("Rabid parry:postfix", e); }
        }
    }
}
