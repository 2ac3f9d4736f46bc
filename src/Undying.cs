using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// Undying: a mob with the mutation does not die the first time. An oozer
    /// takes its place, a sluggish blob that regenerates once it is left alone.
    /// Healed back to full, it turns into the original again; killed, it brings
    /// the original back and kills it, so the original dies only once.
    ///
    /// The oozer carries the original's data as "pm_oz_*": prefab, mutation ids,
    /// level, name, size, health and damage multipliers, owner, tame state,
    /// kill counter, element and aura.
    /// </summary>
    public static class UndyingEffect
    {
        // markers on the original
        public const string KUsed = "pm_ud_used";
        /// <summary>
        /// Set on the original once its oozer exists, so any later death call on that same body is
        /// swallowed rather than run twice.
        /// </summary>
        public const string KSupp = "pm_ud_supp";
        public const string KDoomed = "pm_ud_doomed"; // set when the original is recreated for its final death

        // markers on the oozer
        public const string KOozer = "pm_oozer";
        const string KPrefab = "pm_oz_prefab";
        const string KIds    = "pm_oz_ids";     // the original's mutation ids, comma separated
        const string KLevel  = "pm_oz_level";
        const string KName   = "pm_oz_name";
        const string KElder  = "pm_oz_elder";
        const string KOwner     = "pm_oz_owner";
        const string KOwnerName = "pm_oz_ownername";
        const string KStay      = "pm_oz_stay";
        const string KTamed     = "pm_oz_tamed";
        const string KEatenCopy = "pm_oz_eaten";   // the kill counter
        const string KElemCopy  = "pm_oz_elem";    // the element
        const string KMomCopy   = "pm_oz_mom";     // the mom marker
        const string KHpAddCopy  = "pm_oz_hpadd";
        const string KDmgAddCopy = "pm_oz_dmgadd";
        const string KXid       = "pm_oz_xid";     // the original's exodia key
        public const string KAura = "pm_oz_aura";  // radiating: the original's centre damage
        public const string KAuraRadius = "pm_oz_arad";

        public static bool IsOozer(ZDO z) { return z.GetInt(KOozer, 0) == 1; }

        /// <summary>The mutation ids of the original, for the Compendium's oozer pass.</summary>
        public static string ParentIds(ZDO z)
        {
            if (z == null || !IsOozer(z)) return "";
            return z.GetString(KIds, "");
        }
        const string KSize   = "pm_oz_size";
        const string KHp     = "pm_oz_hp";     // the original's hp mult
        const string KDmg    = "pm_oz_dmg";
        const string KMax    = "pm_oz_max";    // its health cap, written at the death
        const string KLast   = "pm_oz_last";
        const string KBorn   = "pm_oz_born";   // the grace window (oozerGraceSec)
        public static bool InGrace(ZDO z) {
            if (z == null || !IsOozer(z) || ZNet.instance == null) return false;
            return UndyingRules.InGrace(z.GetLong(KBorn, 0), ZNet.instance.GetTime().Ticks,
                Pct("oozerGraceSec", 0.5f));
        }

        // ---------------------------------------------------------- death

        const float DefaultOozerMaxPct = 0.5f;
        static float Pct(string key, float fallback) { return Plugin.Cfg.EffectFloat("undying", key, fallback); }

        static readonly HashSet<ZDOID> Cued = new HashSet<ZDOID>();

        /// <summary>The mutations an oozer keeps from its original.</summary>
        public static readonly string[] OozerKeeps = { "radiating", "volatile", "drenching" };

        /// <summary>
        /// Returns true only when an oozer was spawned and the original destroyed; on false the
        /// caller lets the death go on as usual.
        /// </summary>
        public static bool Proc(Character c, ZDO z)
        {
            if (ZNetScene.instance == null) return false;

            string prefab = Plugin.Cfg.EffectString("undying", "oozerPrefab", "BlobElite"); // the monster that comes back
            var blob = ZNetScene.instance.GetPrefab(prefab);
            if (blob == null) { Plugin.Log.LogWarning("Undying: oozer prefab '" + prefab + "' not found, mob dies normally"); return false; }

            Vector3 pos = c.transform.position;
            var go = UnityEngine.Object.Instantiate(blob, pos, c.transform.rotation);
            var nv = go.GetComponent<ZNetView>();
            var ch = go.GetComponent<Character>();
            if (nv == null || !nv.IsValid() || ch == null) { UnityEngine.Object.Destroy(go); return false; }

            var zdo = nv.GetZDO();
            var ai = go.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = false; // it stays where the original died

            // the original's faction
            ch.m_faction = c.m_faction;
            // The prefab's own health is preferred, so buffs applied to this instance do not
            // inflate the oozer's cap; the instance base is the fallback.
            var src = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject));
            var srcChar = src != null ? src.GetComponent<Character>() : null;
            // For example, a prefab with 200 health at level 2 gives a base of 400 before the hp
            // multiplier and the oozer percentage are applied.
            float baseMaxHp = (srcChar != null ? srcChar.m_health : c.GetMaxHealthBase()) * c.GetLevel();
            var sm = StatMods.Read(z);
            float max = UndyingRules.OozerMaxScaled(baseMaxHp, sm.hp, Pct("oozerHpPctOfBase", DefaultOozerMaxPct),
                Pct("oozerMinHp", 30f));
            float start = UndyingRules.OozerStart(max, Pct("oozerStartHpPct", 0.4f));

            // only the mutations an oozer keeps
            var keepIds = MutationStore.GetIds(z).Where(i => Array.IndexOf(OozerKeeps, i) >= 0).ToList();
            MutationStore.Assign(zdo, keepIds);

            // scale the oozer to the original's hitbox
            float fit = FitScale(c, blob);
            // Within 2% of the blob's own size nothing is written, so the oozer keeps its stock
            // multipliers.
            if (Mathf.Abs(fit - 1f) > 0.02f) StatMods.Write(zdo, new StatMult { size = fit, hp = 1f, dmg = 1f });

            zdo.Set(KOozer, 1);
            zdo.Set(KPrefab, Utils.GetPrefabName(c.gameObject));
            // An empty id list is stored as an empty string, which FinishOriginal turns back into
            // an empty list instead of one blank id.
            zdo.Set(KIds, string.Join(",", MutationStore.GetIds(z).ToArray()));
            zdo.Set(KElder, MutationStore.IsElder(z) ? 1 : 0);
            zdo.Set(KLevel, c.GetLevel());
            zdo.Set(KName, c.GetHoverName());
            zdo.Set(KSize, sm.size);
            zdo.Set(KHp, sm.hp);
            zdo.Set(KDmg, sm.dmg);
            zdo.Set(KMax, max);
            zdo.Set(KXid, ExodiaLog.KeyOf(z));
            Stash(c, z, zdo);
            if (keepIds.Contains("volatile")) VolatileEffect.Carry(z, zdo);

            // what the kept mutations need from the original
            if (keepIds.Count > 0)
            {
                string elem = ElementalEffect.Of(z);
                if (elem.Length > 0) zdo.Set("pm_elem", elem);
                if (keepIds.Contains("radiating"))
                {
                    zdo.Set(KAura, RadiatingEffect.CentreDamage(c));
                    zdo.Set(KAuraRadius, RadiatingEffect.Radius(c));
                }
            }
            // KLast starts the regeneration delay and KBorn starts the grace window, both counted
            // from the moment of death.
            zdo.Set(KLast, ZNet.instance.GetTime().Ticks);
            zdo.Set(KBorn, ZNet.instance.GetTime().Ticks);

            // The max is set before the health so the starting health is not clamped against the
            // blob's stock cap.
            ch.SetMaxHealth(max);
            ch.SetHealth(start);

            // These markers go on the original's ZDO before it is destroyed, so a repeated death
            // call on it in the same frame is swallowed by the prefix.
            z.Set(KSupp, 1);
            z.Set(KUsed, 1);

            // Marking the oozer as already cued keeps OozerTick from playing the transformation
            // cue a second time on this process.
            Cued.Add(zdo.m_uid);
            Cue.UndyingChange(ch); // the whole transformation
            Cue.QuietHits(ch);     // and no hit sound afterwards: the oozer is silent
            ZNetScene.instance.Destroy(c.gameObject);
            return true;
        }

        /// <summary>The scale that fits an oozer to its original's hitbox.</summary>
        static float FitScale(Character c, GameObject ozPrefab)
        {
            try
            {
                float min = Pct("oozerSizeFit", 0.9f);
                // A zero or negative oozerSizeFit turns fitting off and keeps the blob's own
                // scale.
                if (min <= 0f) return 1f; // off

                var a = c.GetComponent<CapsuleCollider>();
                var b = ozPrefab.GetComponent<CapsuleCollider>();
                if (a == null || b == null) return 1f;

                // The width takes the larger horizontal scale, so a body stretched along one axis
                // is matched by its wider side.
                float wa = a.radius * Mathf.Max(Mathf.Abs(c.transform.lossyScale.x), Mathf.Abs(c.transform.lossyScale.z));
                float ha = a.height * Mathf.Abs(c.transform.lossyScale.y);
                float wb = b.radius * Mathf.Max(Mathf.Abs(ozPrefab.transform.lossyScale.x), Mathf.Abs(ozPrefab.transform.lossyScale.z));
                float hb = b.height * Mathf.Abs(ozPrefab.transform.lossyScale.y);

                float f = UndyingRules.OozerScale(wa, ha, wb, hb, min);
                Plugin.Log.LogInfo("Undying: oozer for " + Utils.GetPrefabName(c.gameObject) + " scaled x" + f.ToString("0.00")
                    + " (its hitbox " + wa.ToString("0.00") + " x " + ha.ToString("0.00") + " m, the blob's "
                    + wb.ToString("0.00") + " x " + hb.ToString("0.00") + " m)");
                return f;
            }
            catch (Exception ex) { Safe.Err("Undying:fit", ex); return 1f; }
        }

        // everything the effects keep on the body, carried over
        static void Stash(Character c, ZDO from, ZDO oz)
        {
            long owner = CompanionEffect.OwnerId(from);
            if (owner != 0) { oz.Set(KOwner, owner); oz.Set(KOwnerName, CompanionEffect.OwnerName(from)); }
            if (from.GetBool("pm_stay", false)) oz.Set(KStay, 1);
            if (c.IsTamed()) oz.Set(KTamed, 1);
            string eaten = from.GetString("pm_eaten", "");
            if (eaten.Length > 0) oz.Set(KEatenCopy, eaten);
            float hpAdd = from.GetFloat("pm_hpadd", 0f);
            float dmgAdd = from.GetFloat("pm_dmgadd", 0f);
            if (hpAdd != 0) oz.Set(KHpAddCopy, hpAdd);
            if (dmgAdd != 0) oz.Set(KDmgAddCopy, dmgAdd);
            string el = from.GetString("pm_elem", "");
            if (el.Length > 0) oz.Set(KElemCopy, el);
            if (from.GetInt("pm_mom_init", 0) == 1) oz.Set(KMomCopy, 1);
        }
        /// <summary>
        /// Undoes Stash on the rebuilt original. Only values that were written are restored, so
        /// absent keys leave the new mob's defaults in place.
        /// </summary>
        static void Restore(Character ch, ZDO oz, ZDO z)
        {
            long owner = oz.GetLong(KOwner, 0);
            if (owner != 0) CompanionEffect.SetOwner(z, owner, oz.GetString(KOwnerName, ""));
            if (oz.GetInt(KStay, 0) == 1) z.Set("pm_stay", true);
            string eaten = oz.GetString(KEatenCopy, "");
            if (eaten.Length > 0) z.Set("pm_eaten", eaten);
            float hpAdd = oz.GetFloat(KHpAddCopy, 0f);
            float dmgAdd = oz.GetFloat(KDmgAddCopy, 0f);
            if (hpAdd != 0) z.Set("pm_hpadd", hpAdd);
            if (dmgAdd != 0) z.Set("pm_dmgadd", dmgAdd);
            string el = oz.GetString(KElemCopy, "");
            // The name is rebuilt after the element returns, so it includes the element.
            if (el.Length > 0) { z.Set("pm_elem", el); MutationStore.Rename(z); }
            if (oz.GetInt(KMomCopy, 0) == 1) z.Set("pm_mom_init", 1);
            // a mob that was tamed stays tamed
            if (oz.GetInt(KTamed, 0) == 1)
                try { ch.SetTamed(true); }
                catch (Exception ex) { Plugin.Log.LogWarning("Undying: could not restore the tame state: " + ex.Message); }
        }

        // ---------------------------------------------------------- the oozer

        /// <summary>Every network frame. The oozer carries what the mutations stamped on it.</summary>
        public static void OozerTick(Character oz, ZNetView nv, ZDO z, ref bool tinted)
        {
            // HashSet.Add is false for an id that is already present, so the cue runs at most once
            // per oozer while the set holds it.
            if (Cued.Add(z.m_uid))
            {
                // a bound set, or it grows all session
                if (Cued.Count > 256) { Cued.Clear(); Cued.Add(z.m_uid); }
                // The cue plays only within 6 seconds of birth, so a process that first meets an
                // old oozer does not replay the transformation.
                if (CueRules.Fresh(z.GetLong(KBorn, 0), ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0, 6d))
                    Cue.UndyingChange(oz);
            } // once per oozer, even when the transforming original was not heard
            Cue.QuietHits(oz);
            // an elemental original's element stays on the oozer
            string elem = z.GetString(KElemCopy, "");
            // Visual only, so a dedicated server skips it.
            if (elem.Length > 0 && (ZNet.instance == null || !ZNet.instance.IsDedicated()))
                ElementalEffect.Look(oz, elem, false);
            if (!tinted)
            {
                // without an element, the oozer gets the bleached tint
                if (elem.Length == 0)
                    Visuals.Tint(oz.gameObject, new Color(Pct("tintR", 0.72f),
                        Pct("tintG", 0.68f), Pct("tintB", 0.58f), 1f), false);
                tinted = true;
            }
            var ai = oz.GetComponent<BaseAI>();
            // Disabled every frame because something else may turn the AI back on; the oozer must
            // stay where it fell.
            if (ai != null && ai.enabled) ai.enabled = false;

            // Regeneration and the change back run only on the owner, so the original is spawned
            // once.
            if (!nv.IsOwner()) return;

            // regenerate, slowly, only once it has been left alone
            float max = z.GetFloat(KMax, oz.GetMaxHealth());
            long now = ZNet.instance.GetTime().Ticks;
            long sinceHit = now - z.GetLong(KLast, now);
            long delay = TimeSpan.FromSeconds(Pct("regenDelaySec", 5f)).Ticks;
            // For example, with a 5 s delay and 5% per second, a 100 hp cap regains 5 hp per tick
            // once 5 s pass with no hit.
            if (sinceHit >= delay && oz.GetHealth() < max)
            {
                float add = max * Pct("regenPctPerSec", 0.05f);
                oz.SetHealth(Mathf.Min(max, oz.GetHealth() + add));
            }

            // back to the original once it is whole again
            if (oz.GetHealth() >= max - 0.01f)
            {
                var back = SpawnOriginal(oz.transform.position, z);
                // The oozer is destroyed only if the original actually spawned; otherwise it stays
                // and tries again on the next tick.
                if (back != null) ZNetScene.instance.Destroy(oz.gameObject);
            }
        }

        /// <summary>The oozer was struck: a killing blow ends the original for good,
        /// any other hit restarts the regeneration delay.</summary>
        public static void OnOozerHit(Character oozer, ZDO oz, HitData hit, bool died)
        {
            if (died) { FinalDeath(oozer, oz, hit); return; }
            // Any hit that does not kill resets KLast, pushing regeneration back by the full
            // delay.
            oz.Set(KLast, ZNet.instance.GetTime().Ticks);
        }

        /// <summary>The original back, rebuilt from what the oozer carries.</summary>
        static Character SpawnOriginal(Vector3 pos, ZDO oz)
        {
            if (ZNetScene.instance == null) return null;
            var prefab = ZNetScene.instance.GetPrefab(oz.GetString(KPrefab, ""));
            if (prefab == null) { Plugin.Log.LogWarning("Undying: original prefab not found"); return null; }

            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var nv = go.GetComponent<ZNetView>();
            var ch = go.GetComponent<Character>();
            if (nv == null || !nv.IsValid() || ch == null) { UnityEngine.Object.Destroy(go); return null; }
            try
            {
                return FinishOriginal(go, ch, nv, oz);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Undying: could not rebuild the original mob (" + ex.Message + ")");
                // A networked destroy is tried first, with a plain Unity destroy as the fallback
                // if it throws.
                try { ZNetScene.instance.Destroy(go); }
                catch (Exception) { UnityEngine.Object.Destroy(go); }
                return null;
            }
        }

        static Character FinishOriginal(GameObject go, Character ch, ZNetView nv, ZDO oz)
        {
            var zdo = nv.GetZDO();

            int lvl = oz.GetInt(KLevel, 1);
            // Level 1 is the default, so SetLevel is only called above it.
            if (lvl > 1) ch.SetLevel(lvl);

            // the mutations exactly as they were, ids included
            string ids = oz.GetString(KIds, "");
            var origIds = ids.Length == 0 ? new List<string>() : ids.Split(',').ToList();
            var sm = new StatMult { size = oz.GetFloat(KSize, 1f), hp = oz.GetFloat(KHp, 1f), dmg = oz.GetFloat(KDmg, 1f) };
            MutationStore.Assign(zdo, origIds, sm, elder: oz.GetInt(KElder, 0) == 1);

            // carry the exodia identity across the rebuild
            string xid = oz.GetString(KXid, "");
            // The exodia key is kept only if the restored ids still form an exodia set.
            if (xid.Length > 0 && CompendiumBook.IsExodia(origIds))
                zdo.Set("pm_xid", xid);

            zdo.Set(KUsed, 1);
            Restore(ch, oz, zdo);
            return ch;
        }

        // -------- final death

        /// <summary>
        /// The oozer is dead, for good this time: recreate the original and
        /// strike it with a hit large enough to kill it whatever its mutations.
        /// </summary>
        static void FinalDeath(Character oozer, ZDO oz, HitData hit)
        {
            Character ch = SpawnOriginal(oozer.transform.position, oz);
            if (ch == null)
            {
                Plugin.Log.LogWarning("Undying: final kill, but the original mob could not be recreated, so it drops nothing");
                return;
            }

            var fake = new HitData();
            // The real attacker is passed on so the kill is credited to whoever dealt the blow.
            if (hit != null) fake.m_attacker = hit.m_attacker;
            fake.m_point = oozer.transform.position;
            // Ten million damage is meant to outweigh any health or resistance that mutations can
            // add.
            fake.m_damage.m_damage = 10000000f;
            ch.Damage(fake);
            // Runs even when the strike already killed, since UndyingFinish stops on the first
            // frame it sees the mob dead.
            UndyingFinish.Begin(ch, hit != null ? hit.m_attacker : ZDOID.None);

            Plugin.Log.LogInfo("Undying: final kill, original " + ch.name.Replace("(Clone)", "")
                + " recreated and killed" + (Vital.Dead(ch) ? "" : " (death not registered yet)"));
        }
    }

    /// <summary>
    /// Finishes an Undying death across physics frames: if the recreated
    /// original is still alive after its final strike, it is struck again on
    /// the owner's next physics frames until it dies or the time is up.
    /// </summary>
    public class UndyingFinish : MonoBehaviour
    {
        Character _c;
        ZNetView _nv;
        ZDOID _attacker;
        float _age;
        int _tries;

        public static void Begin(Character c, ZDOID attacker)
        {
            try
            {
                if (c == null) return;
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                // Flags the recreated original as doomed before the repeat strikes begin.
                nv.GetZDO().Set(UndyingEffect.KDoomed, 1);
                var f = c.gameObject.AddComponent<UndyingFinish>();
                f._c = c;
                f._nv = nv;
                f._attacker = attacker;
            }
            catch (Exception ex) { Safe.Err("Undying:finish", ex); }
        }

        void FixedUpdate()
        {
            try
            {
                // Only the owner may strike; anything else removes the component.
                if (_c == null || _nv == null || !_nv.IsValid() || !_nv.IsOwner()) { Destroy(this); return; }
                _age += Time.fixedDeltaTime;
                if (_age < 0.1f) return; // give the Damage call time to take effect
                // Gives up after 4 seconds and logs a warning if the mob is still alive.
                if (!UndyingRules.StillNeedsKilling(_c.IsDead(), _c.GetHealth(), _age, 4f))
                {
                    if (!_c.IsDead() && _c.GetHealth() > 0f)
                        Plugin.Log.LogWarning("Undying: the recreated " + Utils.GetPrefabName(_c.gameObject)
                            + " would not die after " + _tries + " strikes");
                    Destroy(this);
                    return;
                }
                _tries++;
                if (_tries == 1)
                    Plugin.Log.LogInfo("Undying: " + Utils.GetPrefabName(_c.gameObject)
                        + " came back with health left after its final strike; striking again");
                var fake = new HitData();
                fake.m_attacker = _attacker;
                fake.m_point = _c.transform.position;
                fake.m_damage.m_damage = 10000000f;
                // Health is zeroed first so the strike lands on a mob at 0 even when its damage is
                // reduced.
                _c.SetHealth(0f);
                _c.Damage(fake);
            }
            catch (Exception ex) { Safe.Err("Undying:finish", ex); Destroy(this); }
        }
    }

    /// <summary>Mobs with Undying: a lethal blow turns into the spawn of the oozer instead.</summary>
    [HarmonyPatch]
    static class UndyingDeathPatch
    {
        static readonly System.Reflection.FieldInfo LastHit =
            AccessTools.Field(typeof(Character), "m_lastHit");

        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            => PatchUtil.OnDeathOf(typeof(Character), typeof(Humanoid));

        static void ForgetLastHit(Character c)
        {
            // Clearing the last hit stops the swallowed death from counting as a kill by the
            // attacker.
            try { if (LastHit != null) LastHit.SetValue(c, null); }
            catch (Exception) { }
        }

        static int _spentLogs;

        static bool Prefix(Character __instance)
        {
            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
            var z = nv.GetZDO();

            // oozer deaths go on as usual, silently: only the original is heard
            if (UndyingEffect.IsOozer(z))
            {
                Cue.SilenceDeath(__instance);
                return true;
            }

            if (!MutationStore.Has(z, "undying")) return true;

            // Returning false cancels OnDeath for a body whose oozer already stands in its place.
            if (z.GetInt(UndyingEffect.KSupp, 0) == 1) // already replaced by its oozer: no death of its own
            {
                ForgetLastHit(__instance);
                return false;
            }

            if (z.GetInt(UndyingEffect.KUsed, 0) == 1)
            {
                // Only the first ten of these lines are logged per session.
                if (_spentLogs++ < 10)
                    Plugin.Log.LogInfo("Undying: " + Utils.GetPrefabName(__instance.gameObject) + " died for good"
                        + " (it had already come back once)");
                return true; // the second death is final
            }

            bool spawned = UndyingEffect.Proc(__instance, z);
            if (spawned)
                ForgetLastHit(__instance);
            return !spawned; // nothing spawned at all: the death goes on as usual
        }
    }

    /// <summary>An oozer does not drop anything (no pelt from the original's table).</summary>
    [HarmonyPatch]
    static class OozerNoDropPatch
    {
        static System.Reflection.MethodBase TargetMethod()
            => PatchUtil.FirstMethod(typeof(CharacterDrop), "OnDeath");

        /// <summary>
        /// The patch is skipped when CharacterDrop has no OnDeath.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;

        static bool Prefix(CharacterDrop __instance)
        {
            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return true;
            // Cancelling the drop for oozers leaves drops to the original's real death.
            return !UndyingEffect.IsOozer(nv.GetZDO());
        }
    }
}
