/*
 * Decides, stores and indexes the mutations of every non-player creature as it spawns. A Harmony
 * postfix on Character.Awake adds a MutagenHost and starts a coroutine that waits one frame, then
 * for network ownership and the config handshake, and then takes its mutations from a breeding
 * context, a split note left by a dead parent, or a fresh random roll, writes them to the ZDO and
 * applies them at once. The breeding and summon patches set static context around the game's own
 * spawn code, so the Awake postfix can tell where a creature came from. MobRegistry keeps
 * per-creature entries reachable by Character and by BaseAI. Safe logs each distinct error only
 * once, up to a cap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;
namespace MutagenicWilds;

public class MobEntry
{
	public Character c;

	public BaseAI ai;

	public ZNetView nv;

	public Mut flags;

	public Player master;

	public bool ownerFighting;

	public bool wasHunting;

	public FollowState follow;

	public Vector3 wanderPoint;

	public ZDOID lockId;

	public bool hasLock;

	public float sunOwed;

	public Vector3 lastCloudPos;

	public bool hasLastCloud;

	public float nextMoronicSearch;

	public float nextPreySearch;

	public bool tweaked;

	public bool frozen;

	public bool volatileLook;

	public bool ambientLook;

	public Behaviour[] animators;

	/// <summary>
	/// Negative means not yet computed. If the computed damage is itself negative, it is recomputed
	/// on every call.
	/// </summary>
	private float _baseDamage = -1f;

	private bool _youngChecked;

	private bool _youngForm;

	public float BaseDamage()
	{
		if (_baseDamage < 0f)
		{
			_baseDamage = AllConsumingEffect.BestWeaponDamage(c);
		}
		return _baseDamage;
	}

	public bool Has(Mut m)
	{
		return (flags & m) != Mut.None;
	}

	/// <summary>
	/// True for Loyal, or for Friendly and Rabid together. Friendly alone or Rabid alone does not
	/// make a companion.
	/// </summary>
	public bool IsCompanion
	{
		get
		{
			if (!Has(Mut.Loyal))
			{
				if (Has(Mut.Friendly))
				{
					return Has(Mut.Rabid);
				}
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Companions and tamed creatures both count. A null character counts as not tamed.
	/// </summary>
	public bool VanillaCombat
	{
		get
		{
			if (!IsCompanion)
			{
				if ((object)c != null)
				{
					return c.IsTamed();
				}
				return false;
			}
			return true;
		}
	}

	public bool Timid => CompanionRules.Timid(YoungForm, IsCompanion, (object)c != null && c.IsTamed());

	public bool NoTargeting => VanillaCombat || Timid;

	/// <summary>
	/// The Growup check runs once and its result is cached, including false after an exception. A
	/// null character returns false without caching, so a later call tries again.
	/// </summary>
	public bool YoungForm
	{
		get
		{
			if (!_youngChecked)
			{
				if ((object)c == null)
				{
					return false;
				}
				_youngChecked = true;
				try
				{
					Growup component = c.GetComponent<Growup>();
					_youngForm = component != null && component.m_grownPrefab != null;
				}
				catch (Exception)
				{
					_youngForm = false;
				}
			}
			return _youngForm;
		}
	}
}
/// <summary>
/// Both dictionaries point to the same MobEntry objects. Wardens and Companions hold the entries
/// that Index derives from their current flags.
/// </summary>
public static class MobRegistry
{
	public static readonly Dictionary<BaseAI, MobEntry> ByAI = new Dictionary<BaseAI, MobEntry>();

	public static readonly Dictionary<Character, MobEntry> ByChar = new Dictionary<Character, MobEntry>();

	public static readonly List<MobEntry> Wardens = new List<MobEntry>();

	public static readonly List<MobEntry> Companions = new List<MobEntry>();

	/// <summary>
	/// Registering a character again only replaces its flags; the nv and ai from the first
	/// registration stay. An entry whose creature has no BaseAI can be found only by Character.
	/// </summary>
	public static MobEntry Register(Character c, ZNetView nv, Mut flags)
	{
		if (ByChar.TryGetValue(c, out var value))
		{
			value.flags = flags;
		}
		else
		{
			value = new MobEntry
			{
				c = c,
				nv = nv,
				flags = flags,
				ai = c.GetComponent<BaseAI>()
			};
			ByChar[c] = value;
			if (value.ai != null)
			{
				ByAI[value.ai] = value;
			}
		}
		Index(value);
		return value;
	}

	/// <summary>
	/// Removing first means repeated calls never leave an entry in a list twice, and an entry that
	/// loses a flag drops out of that list.
	/// </summary>
	private static void Index(MobEntry e)
	{
		Wardens.Remove(e);
		Companions.Remove(e);
		if (e.Has(Mut.Warden))
		{
			Wardens.Add(e);
		}
		if (e.IsCompanion)
		{
			Companions.Add(e);
		}
	}

	/// <summary>
	/// Also clears the character from ImmortalRules.Marked and from every TargetBook, so none of
	/// them keep a reference to a creature that is gone.
	/// </summary>
	public static void Unregister(Character c)
	{
		if ((object)c != null && ByChar.TryGetValue(c, out var value))
		{
			ByChar.Remove(c);
			ImmortalRules.Marked.Remove(c);
			if (value.ai != null)
			{
				ByAI.Remove(value.ai);
			}
			Wardens.Remove(value);
			Companions.Remove(value);
			foreach (TargetBook item in TargetBook.All)
			{
				item.Forget(c);
			}
		}
	}

	public static bool TryGet(Character c, out MobEntry e)
	{
		return ByChar.TryGetValue(c, out e);
	}

	/// <summary>
	/// Accepts any object; anything that is not a registered BaseAI yields Mut.None.
	/// </summary>
	public static Mut FlagsOf(object ai)
	{
		BaseAI baseAI = ai as BaseAI;
		if (baseAI == null || ByAI.Count <= 0 || !ByAI.TryGetValue(baseAI, out var value))
		{
			return Mut.None;
		}
		return value.flags;
	}

	public static bool IsCompanionAI(object ai)
	{
		BaseAI key = ai as BaseAI;
		if (key == null || ByAI.Count <= 0)
		{
			return false;
		}
		if (ByAI.TryGetValue(key, out var value))
		{
			return value.IsCompanion;
		}
		return false;
	}

	/// <summary>
	/// Vanilla-combat entries report no flags at all. Timid entries report only Friendly, which
	/// hides their other flags from callers.
	/// </summary>
	public static Mut TargetingFlagsOf(object ai)
	{
		BaseAI baseAI = ai as BaseAI;
		if (baseAI == null || ByAI.Count == 0 || !ByAI.TryGetValue(baseAI, out var value))
		{
			return Mut.None;
		}
		if (value.VanillaCombat)
		{
			return Mut.None;
		}
		if (value.Timid)
		{
			return Mut.Friendly;
		}
		return value.flags;
	}
}
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class RpcRegisterPatch
{
	/// <summary>
	/// Runs each subsystem's Register once the scene's Awake has finished.
	/// </summary>
	private static void Postfix()
	{
		WardenEffect.Register();
		VampiricEffect.Register();
		FirstFinds.Register();
		CompanionEffect.Register();
		CompanionBreeding.Register();
		ExodiaLog.Register();
		MimicEffect.Register();
		GoldenEffect.Register();
		RabidParry.Register();
		AmbientNet.Register();
		FxPlayer.Register();
		ToxicVisual.Register();
		DebugCommandsRegister.Run("world load");
	}
}
public static class Safe
{
	/// <summary>
	/// At most 200 distinct error keys are logged; after that a single notice is logged and every
	/// later error is dropped, including ones already seen.
	/// </summary>
	public const int Cap = 200;

	private static readonly HashSet<string> Seen = new HashSet<string>();

	private static bool _capLogged;

	public static void Err(string where, Exception e, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
	{
		try
		{
			string at = FileName(file) + ":" + line + " " + member;
			if (Seen.Count >= Cap)
			{
				if (!_capLogged)
				{
					_capLogged = true;
					if (Plugin.Log != null)
					{
						Plugin.Log.LogError("Mutagenic Wilds: " + Cap + " different errors reported; further errors are suppressed");
					}
				}
			}
			else
			{
				if (!Seen.Add(Key(where, at, e)))
				{
					return;
				}
				if (Plugin.Log != null)
				{
					Plugin.Log.LogError("Mutagenic Wilds: error in " + (string.IsNullOrEmpty(where) ? "" : where + " ") + "(" + at + ", reported once): " + e);
				}
			}
		}
		catch (Exception)
		{
		}
	}

	public static void Err(Exception e, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
	{
		Err("", e, member, file, line);
	}

	public static string Key(string where, string at, Exception e)
	{
		return where + "|" + at + "|" + ((e != null) ? e.GetType().Name : "");
	}

	/// <summary>
	/// Splits on whichever of '/' or '\' comes last, so "src\Mod\A.cs" and "src/Mod/A.cs" both give
	/// "A.cs". A null or empty path gives "?".
	/// </summary>
	public static string FileName(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return "?";
		}
		int slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
		if (slash < 0)
		{
			return path;
		}
		return path.Substring(slash + 1);
	}
}
public static class MobClassifier
{
	/// <summary>
	/// ZDO int keys that CharacterAwakePatch sets to 1 on creatures spawned inside a summon.
	/// </summary>
	public const string KSummoned = "pm_summoned";

	public const string KPlayerSummon = "pm_psummon";

	public static string PrefabName(Character c)
	{
		return Utils.GetPrefabName(c.gameObject);
	}

	/// <summary>
	/// Passive is decided in this order: the PassiveSet override, then the HostileSet override,
	/// then whether the creature has an AnimalAI. Hostile is always the inverse. Armed marks a
	/// passive creature that still has a MonsterAI.
	/// </summary>
	public static MobTraits Classify(Character c)
	{
		MobOverrides mobOverrides = Plugin.Cfg.mobOverrides;
		string key = PrefabName(c);
		bool passive;
		if (mobOverrides.PassiveSet.Contains(key))
		{
			passive = true;
		}
		else if (mobOverrides.HostileSet.Contains(key))
		{
			passive = false;
		}
		else
		{
			passive = c.GetComponent<AnimalAI>() != null;
		}
		Humanoid humanoid = c as Humanoid;
		return new MobTraits
		{
			Passive = passive,
			Hostile = !passive,
			Melee = humanoid != null && HasMeleeAttack(humanoid) && !mobOverrides.RangedSet.Contains(key),
			Elemental = mobOverrides.ElementalMap.ContainsKey(key),
			Armed = (passive && c.GetComponent<MonsterAI>() != null)
		};
	}

	/// <summary>
	/// Creatures of the Players faction count even without the ZDO mark. Otherwise the pm_psummon
	/// int must equal 1.
	/// </summary>
	public static bool PlayerSummon(Character c)
	{
		if (c == null || c.IsPlayer())
		{
			return false;
		}
		if (c.GetFaction() == Character.Faction.Players)
		{
			return true;
		}
		ZNetView component = c.GetComponent<ZNetView>();
		if (component != null && component.IsValid())
		{
			return component.GetZDO().GetInt(KPlayerSummon) == 1;
		}
		return false;
	}

	public static bool EventOrSummoned(Character c)
	{
		MonsterAI component = c.GetComponent<MonsterAI>();
		if (component != null && component.IsEventCreature())
		{
			return true;
		}
		ZNetView netView = c.GetComponent<ZNetView>();
		if (netView != null && netView.IsValid())
		{
			return netView.GetZDO().GetInt(KSummoned) == 1;
		}
		return false;
	}

	/// <summary>
	/// Only attacks with no projectile and of type Horizontal, Vertical or Area count as melee.
	/// Every other attack type is ignored.
	/// </summary>
	public static bool HasMeleeAttack(Humanoid h)
	{
		foreach (ItemDrop item in Weapons.Of(h))
		{
			Attack attack = item.m_itemData.m_shared.m_attack;
			if (attack != null && !(attack.m_attackProjectile != null))
			{
				Attack.AttackType attackType = attack.m_attackType;
				if (attackType == Attack.AttackType.Horizontal || attackType == Attack.AttackType.Vertical || attackType == Attack.AttackType.Area)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Any matching check excludes the creature. The NeverSet override and the player and Trader
	/// checks apply no matter how the eligibility switches are set.
	/// </summary>
	public static bool Eligible(Character c)
	{
		MutationConfig cfg = Plugin.Cfg;
		if (c.IsPlayer())
		{
			return false;
		}
		if (c.GetComponent<Trader>() != null)
		{
			return false;
		}
		if (cfg.eligibility.excludeBosses && c.IsBoss())
		{
			return false;
		}
		if (cfg.eligibility.excludeTamed && c.IsTamed())
		{
			return false;
		}
		string key = PrefabName(c);
		if (cfg.mobOverrides.NeverSet.Contains(key))
		{
			return false;
		}
		if (cfg.eligibility.excludeMinibosses && cfg.mobOverrides.MinibossSet.Contains(key))
		{
			return false;
		}
		if (cfg.eligibility.excludeEpicLootBounties && EpicLootCompat.IsBountyCreature(c))
		{
			return false;
		}
		if (cfg.eligibility.excludeSummonedAndEventMobs && EventOrSummoned(c))
		{
			return false;
		}
		if (cfg.eligibility.excludePassive && Classify(c).Passive)
		{
			return false;
		}
		return true;
	}
}
public static class Weapons
{
	/// <summary>
	/// Yields lazily from the default items and then the random weapons, skipping null arrays, null
	/// prefabs and prefabs without an ItemDrop. A prefab listed twice is yielded twice.
	/// </summary>
	public static IEnumerable<ItemDrop> Of(Humanoid h)
	{
		GameObject[][] lists = new GameObject[2][] { h.m_defaultItems, h.m_randomWeapon };
		foreach (GameObject[] list in lists)
		{
			if (list == null)
			{
				continue;
			}
			foreach (GameObject prefab in list)
			{
				ItemDrop drop = ((prefab != null) ? prefab.GetComponent<ItemDrop>() : null);
				if (drop != null)
				{
					yield return drop;
				}
			}
		}
	}
}
[HarmonyPatch(typeof(Character), "Awake")]
internal static class CharacterAwakePatch
{
	/// <summary>
	/// Shared by every roll coroutine so that no new wait object is created per wait.
	/// </summary>
	private static readonly WaitForSeconds Half = new WaitForSeconds(0.5f);

	private static void Postfix(Character __instance)
	{
		if (__instance == null)
		{
			return;
		}
		// Every character gets a host, players included. Only non-players go on to be marked and
		// rolled.
		if (__instance.GetComponent<MutagenHost>() == null)
		{
			__instance.gameObject.AddComponent<MutagenHost>();
		}
		if (!__instance.IsPlayer())
		{
			if (SummonTrack.Depth > 0)
			{
				// Summon marks are written only by the ZDO owner, and only while a summon spawn
				// step is in progress.
				ZNetView component = __instance.GetComponent<ZNetView>();
				if (component != null && component.IsValid() && component.IsOwner())
				{
					component.GetZDO().Set(MobClassifier.KSummoned, 1);
					if (SummonTrack.PlayerDepth > 0)
					{
						component.GetZDO().Set(MobClassifier.KPlayerSummon, 1);
					}
				}
			}
			// The breeding context is captured now, during Awake, because BreedingPatch's
			// Finalizer clears it as soon as Procreate returns, before this coroutine runs a frame
			// later.
			__instance.StartCoroutine(RollNextFrame(__instance, BreedTrack.Capture()));
		}
	}

	internal static IEnumerator RollNextFrame(Character c, BreedTrack.Inherited inherited)
	{
		yield return null;
		if (c == null)
		{
			yield break;
		}
		ZNetView nview = c.GetComponent<ZNetView>();
		if (nview == null || !nview.IsValid())
		{
			yield break;
		}
		// Waits up to 20 half-second steps, about 10 s, to become owner. If another peer marks the
		// ZDO as rolled first, this peer stops.
		int wait = 0;
		while (wait < 20 && !nview.IsOwner())
		{
			if (MutationStore.IsRolled(nview.GetZDO()))
			{
				yield break;
			}
			yield return Half;
			if (c == null || nview == null || !nview.IsValid())
			{
				yield break;
			}
			wait++;
		}
		if (!nview.IsOwner())
		{
			MutagenHost component = c.GetComponent<MutagenHost>();
			if (component != null)
			{
				component.RollGaveUp = true;
			}
			yield break;
		}
		// Waits up to 30 half-second steps, about 15 s, for permission to roll. A Missing
		// handshake stops at once without setting RollGaveUp; after a timeout, RollGaveUp is set
		// only if the handshake is still Waiting.
		wait = 0;
		while (wait < 30 && !ConfigSync.MayRoll())
		{
			if (ConfigSync.Handshake() == HandshakeRules.State.Missing)
			{
				yield break;
			}
			yield return Half;
			if (c == null || nview == null || !nview.IsValid())
			{
				yield break;
			}
			wait++;
		}
		if (!ConfigSync.MayRoll())
		{
			MutagenHost host = c.GetComponent<MutagenHost>();
			if (host != null && ConfigSync.Handshake() == HandshakeRules.State.Waiting)
			{
				host.RollGaveUp = true;
			}
			yield break;
		}
		// Ownership and rolled state are checked again because time has passed during the waits. A
		// non-null Plugin.Degraded blocks rolling.
		if (nview.IsOwner() && !MutationStore.IsRolled(nview.GetZDO()) && Plugin.Degraded == null)
		{
			ZDO zdo = nview.GetZDO();
			if (!MutationStore.IsRolled(zdo))
			{
				if (inherited != null)
				{
					MutationStore.Assign(zdo, inherited.ids, inherited.mult, inherited.elder);
					ElementalEffect.Inherit(zdo, inherited.ids, inherited.element);
					// The owner is restored only when the inherited set has friendly and a nonzero
					// owner id.
					if (inherited.ownerId != 0L && inherited.ids.Contains("friendly"))
					{
						CompanionEffect.SetOwner(zdo, inherited.ownerId, inherited.ownerName);
					}
					ApplyNow(c);
					API.Raise(c, inherited.ids);
				}
				else
				{
					string element;
					bool elder;
					// A note from a parent that split on death takes priority over a fresh roll.
					List<string> splitIds = SplitBook.TakeFor(c, out element, out elder);
					if (splitIds != null)
					{
						MutationStore.Assign(zdo, splitIds, StatMods.FromIds(Plugin.Cfg, splitIds), elder);
						ElementalEffect.Inherit(zdo, splitIds, element);
						ApplyNow(c);
						API.Raise(c, splitIds);
					}
					else if (!MobClassifier.Eligible(c))
					{
						// Unlike the other branches, this one writes an empty list and neither
						// applies nor raises anything.
						MutationStore.Assign(zdo, new List<string>());
					}
					else
					{
						System.Diagnostics.Stopwatch stopwatch = Perf.Start();
						string biome = Heightmap.FindBiome(c.transform.position).ToString();
						// Each roll uses its own generator, seeded from a new GUID's hash.
						System.Random rng = new System.Random(MutationRoller.MixSeed(Guid.NewGuid().GetHashCode()));
						List<string> ids = MutationRoller.Roll(Plugin.Cfg, MobClassifier.Classify(c), biome, rng, MobClassifier.EventOrSummoned(c));
						if (MobClassifier.PlayerSummon(c))
						{
							// Player summons keep only size mutations from the roll.
							MutationRoller.KeepSizesOnly(ids);
						}
						ElementalEffect.PickAtRoll(zdo, c, ids);
						bool? elderRoll = null;
						// The elder roll happens only when mother was rolled, and the first calves
						// are handled with that result.
						if (ids.Contains("mother"))
						{
							elderRoll = MutationStore.RollElder(ids);
							MotherEffect.FirstCalves(c, zdo, ids, elderRoll.Value);
						}
						int age = AgeGroups.Decide(c, nview, rng);
						// Age group 1 is turned into 0 for creatures of the Undead faction.
						if (age == 1 && c.GetFaction() == Character.Faction.Undead)
						{
							age = 0;
						}
						StatMult m = AgeGroups.Apply(zdo, age, ids, StatMods.FromIds(Plugin.Cfg, ids));
						MutationStore.Assign(zdo, ids, m, elderRoll);
						Perf.Stop(stopwatch, "rolling " + MobClassifier.PrefabName(c));
						ApplyNow(c);
						API.Raise(c, ids);
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs the host's Tick once right away, so the new mutations take effect without waiting for
	/// its next update.
	/// </summary>
	internal static void ApplyNow(Character c)
	{
		if (!(c == null))
		{
			MutagenHost component = c.GetComponent<MutagenHost>();
			if (component != null)
			{
				System.Diagnostics.Stopwatch stopwatch = Perf.Start();
				component.Tick();
				Perf.Stop(stopwatch, "applying " + MobClassifier.PrefabName(c));
			}
		}
	}
}
[HarmonyPatch]
internal static class BreedingPatch
{
	private static MethodBase TargetMethod()
	{
		return AccessTools.Method(typeof(Procreation), "Procreate");
	}

	/// <summary>
	/// The patch is skipped when Procreation.Procreate cannot be found.
	/// </summary>
	private static bool Prepare()
	{
		return TargetMethod() != null;
	}

	private static void Prefix(Procreation __instance)
	{
		ZNetView component = __instance.GetComponent<ZNetView>();
		if (component != null && component.IsValid() && component.IsOwner())
		{
			BreedTrack.Begin(component, __instance);
		}
	}

	/// <summary>
	/// Runs even when Procreate throws, so the context never leaks into a later, unrelated spawn.
	/// </summary>
	private static void Finalizer()
	{
		BreedTrack.End();
	}
}
public static class BreedTrack
{
	public class Inherited
	{
		public List<string> ids;

		public StatMult mult;

		public bool elder;

		public long ownerId;

		public string ownerName;

		public string element = "";
	}

	/// <summary>
	/// Thread-static, so a context set on one thread is never seen by a spawn on another thread.
	/// </summary>
	[ThreadStatic]
	private static Inherited _current;

	/// <summary>
	/// Without a Procreation, the mother's stored set is copied to the offspring as it is.
	/// </summary>
	public static void Begin(ZNetView motherNv)
	{
		Begin(motherNv, null);
	}

	public static void Begin(ZNetView motherNv, Procreation proc)
	{
		_current = null;
		if (motherNv == null || !motherNv.IsValid())
		{
			return;
		}
		ZDO zdo = motherNv.GetZDO();
		if (proc == null)
		{
			if (!MutationStore.IsRolled(zdo))
			{
				return;
			}
			List<string> ids = MutationStore.GetIds(zdo);
			StatMult statMult = StatMods.Read(zdo);
			// Nothing is passed on when there are no ids and the multiplier is neutral.
			if (ids.Count == 0 && StatMods.IsNeutral(statMult))
			{
				return;
			}
			long ownerId = CompanionEffect.OwnerId(zdo);
			// A friendly mother with no owner passes on friendly without rabid. By the IsCompanion
			// rule, the offspring is then not a companion.
			if (ids.Contains("friendly") && ownerId == 0L)
			{
				ids.Remove("rabid");
			}
			_current = new Inherited
			{
				ids = ids,
				mult = statMult,
				elder = MutationStore.IsElder(zdo),
				ownerId = ownerId,
				ownerName = CompanionEffect.OwnerName(zdo),
				element = ElementalEffect.Of(zdo)
			};
			return;
		}
		// With a Procreation, the mother's set is combined with that of the nearest partner. An
		// empty or null result sets no context, so the offspring gets an ordinary roll. No owner
		// is carried on this path.
		List<string> motherIds = (MutationStore.IsRolled(zdo) ? MutationStore.GetIds(zdo) : new List<string>());
		ZDO partner = FindPartner(proc);
		List<string> partnerIds = ((partner != null && MutationStore.IsRolled(partner)) ? MutationStore.GetIds(partner) : new List<string>());
		System.Random rng = new System.Random(MutationRoller.MixSeed(Guid.NewGuid().GetHashCode()));
		BreedingRules.Result result = BreedingRules.Combine(Plugin.Cfg, motherIds, MutationStore.IsElder(zdo), partnerIds, partner != null && MutationStore.IsElder(partner), rng, 0);
		if (result != null && result.ids.Count != 0)
		{
			// If the result holds exactly the mother's ids, her stored multiplier is reused;
			// otherwise it is recomputed. For example, mother [a,b] and result [b,a] reuse it,
			// while result [a] recomputes it.
			StatMult mult = ((result.ids.Count == motherIds.Count && result.ids.All(motherIds.Contains)) ? StatMods.Read(zdo) : StatMods.FromIds(Plugin.Cfg, result.ids));
			_current = new Inherited
			{
				ids = result.ids,
				mult = mult,
				elder = result.elder,
				element = ElementalEffect.Of(zdo)
			};
		}
	}

	/// <summary>
	/// Finds the nearest tamed creature with a Procreation and the same prefab within
	/// m_partnerCheckRange. Because of &lt;=, an equally near creature found later wins. Any
	/// exception is treated as no partner.
	/// </summary>
	private static ZDO FindPartner(Procreation proc)
	{
		try
		{
			ZNetView component = proc.GetComponent<ZNetView>();
			if (component == null || !component.IsValid())
			{
				return null;
			}
			int prefab = component.GetZDO().GetPrefab();
			float bestSqr = proc.m_partnerCheckRange * proc.m_partnerCheckRange;
			ZDO result = null;
			foreach (Character other in Character.GetAllCharacters())
			{
				if (other == null || other.gameObject == proc.gameObject || !other.IsTamed() || other.GetComponent<Procreation>() == null)
				{
					continue;
				}
				ZNetView otherView = other.GetComponent<ZNetView>();
				if (!(otherView == null) && otherView.IsValid() && otherView.GetZDO().GetPrefab() == prefab)
				{
					float sqrMagnitude = (other.transform.position - proc.transform.position).sqrMagnitude;
					if (sqrMagnitude <= bestSqr)
					{
						bestSqr = sqrMagnitude;
						result = otherView.GetZDO();
					}
				}
			}
			return result;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public static void End()
	{
		_current = null;
	}

	public static Inherited Capture()
	{
		return _current;
	}
}
[HarmonyPatch]
internal static class SummonSpawnPatch
{
	/// <summary>
	/// Reads the "&lt;&gt;4__this" field of the nested spawn type to reach the SpawnAbility that is
	/// running.
	/// </summary>
	private static readonly FieldInfo FThis = AccessTools.Field(TargetMethod()?.DeclaringType ?? typeof(object), "<>4__this");

	private static readonly FieldInfo FOwner = AccessTools.Field(typeof(SpawnAbility), "m_owner");

	/// <summary>
	/// Patches MoveNext of SpawnAbility's nested type whose name starts with "&lt;Spawn&gt;", so
	/// the counters are raised around each step of that spawn coroutine.
	/// </summary>
	private static MethodBase TargetMethod()
	{
		Type[] nestedTypes = typeof(SpawnAbility).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
		foreach (Type type in nestedTypes)
		{
			if (type.Name.StartsWith("<Spawn>"))
			{
				return AccessTools.DeclaredMethod(type, "MoveNext");
			}
		}
		return null;
	}

	private static bool Prepare()
	{
		return TargetMethod() != null;
	}

	/// <summary>
	/// Depth is always raised. PlayerDepth is raised only when the ability's owner is a player, and
	/// __state records this so the Finalizer lowers only what was raised. Any reflection error just
	/// leaves PlayerDepth alone.
	/// </summary>
	private static void Prefix(object __instance, out bool __state)
	{
		SummonTrack.Depth++;
		__state = false;
		try
		{
			SpawnAbility spawnAbility = ((FThis != null) ? (FThis.GetValue(__instance) as SpawnAbility) : null);
			Character character = (((spawnAbility != null && FOwner != null) ? (FOwner.GetValue(spawnAbility) as Character) : null));
			if (character != null && character.IsPlayer())
			{
				SummonTrack.PlayerDepth++;
				__state = true;
			}
		}
		catch (Exception)
		{
		}
	}

	private static void Finalizer(bool __state)
	{
		// Neither counter is allowed to go below zero.
		if (SummonTrack.Depth > 0)
		{
			SummonTrack.Depth--;
		}
		if (__state && SummonTrack.PlayerDepth > 0)
		{
			SummonTrack.PlayerDepth--;
		}
	}
}
/// <summary>
/// Lets creatures spawned when a mob splits on death take over the parent's mutations, if they
/// appear within 4 s and 8 units of where it died.
/// </summary>
public static class SplitBook
{
	private class Note
	{
		public Vector3 pos;

		public float time;

		public List<string> ids;

		public string element;

		public string[] children;

		public bool elder;
	}

	private const float Window = 4f;

	private const float Reach = 8f;

	private static readonly List<Note> Notes = new List<Note>();

	/// <summary>
	/// These ids are never passed from a dying parent to its split children.
	/// </summary>
	private static readonly HashSet<string> Never = new HashSet<string>
	{
		"mimic", "mother", "immortal", "undying", "friendly", "rabid", "impregnator", "golden"
	};

	public static void OnDeath(Character c, ZNetView nv)
	{
		MutationConfig cfg = Plugin.Cfg;
		if (cfg == null || cfg.mobOverrides.SplitMap == null || cfg.mobOverrides.SplitMap.Count == 0)
		{
			return;
		}
		string[] children;
		bool splits = cfg.mobOverrides.SplitMap.TryGetValue(Utils.GetPrefabName(c.gameObject), out children);
		ZDO zdo = nv.GetZDO();
		// Only prefabs listed in SplitMap leave a note, and never from an oozer.
		if (!splits || UndyingEffect.IsOozer(zdo))
		{
			return;
		}
		List<string> ids = MutationStore.GetIds(zdo).Where((string i) => !Never.Contains(i) && cfg.IsOn(i)).ToList();
		if (ids.Count != 0)
		{
			// Stale notes are pruned before adding, so the list only holds deaths from the last 4
			// seconds.
			Notes.RemoveAll((Note n) => Time.time - n.time > Window);
			Notes.Add(new Note
			{
				pos = c.transform.position,
				time = Time.time,
				ids = ids,
				element = ElementalEffect.Of(zdo),
				children = children,
				elder = MutationStore.IsElder(zdo)
			});
		}
	}

	/// <summary>
	/// A note is not removed once it is taken, so every child of one split can draw from it. A copy
	/// of the ids is returned, so a caller's changes leave the note as it was.
	/// </summary>
	public static List<string> TakeFor(Character c, out string element, out bool elder)
	{
		element = "";
		elder = false;
		if (Notes.Count == 0)
		{
			return null;
		}
		Notes.RemoveAll((Note n) => Time.time - n.time > Window);
		string prefab = Utils.GetPrefabName(c.gameObject);
		Note note = null;
		// Reach squared: only notes within 8 units can match, and the closest wins.
		float best = Reach * Reach;
		foreach (Note candidate in Notes)
		{
			if (Array.IndexOf(candidate.children, prefab) >= 0)
			{
				float sqrMagnitude = (candidate.pos - c.transform.position).sqrMagnitude;
				if (sqrMagnitude <= best)
				{
					note = candidate;
					best = sqrMagnitude;
				}
			}
		}
		if (note == null)
		{
			return null;
		}
		element = note.element;
		elder = note.elder;
		return new List<string>(note.ids);
	}
}
