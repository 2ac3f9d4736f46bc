using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds;

// A loyal cares about its own kind: fed the right thing while at ease, it falls in love, and the
// next of its kind in love with it brings a mutant pup. The parents' mutations blend into the pup.
// The carried litter lives on the mother's ZDO; another instance's ZDO is written through an RPC
// to the instance that owns it.
public static class CompanionBreeding
{
    /// <summary>
    /// Each value is stored on the loyal's own ZDO, so every instance reads the same state; zero
    /// means unset, and an unset time is always in the past.
    /// </summary>
    private const string KLove = "pm_love";      // tick-time the loyal is in love until
    private const string KCool = "pm_breedcd";   // tick-time it may be fed again after resting
    private const string KDue = "pm_due";        // tick-time its carried litter is due
    private const string KKids = "pm_kids";      // the carried litter's mutations (mother's ZDO)
    /// <summary>
    /// Stored as 1 or 0: Birth reads only exactly 1 as elder.
    /// </summary>
    private const string KKidElder = "pm_kidelder";
    private const string KKidLevel = "pm_kidlevel"; // the carried litter's level (mother's ZDO)
    private const string FeedRpc = "pm_feed";
    private const string BredRpc = "pm_bred";

    // Hovers are polled often for every marked character; answer from a short cache.
    private static float _hoverAt = -10f;
    private static string _hoverText = "";
    private static ZDOID _hoverFor;

    // What is in a biome is world data, and the world's spawn tables do not exist until the world
    // is loaded. Read them then, once, and keep them.
    private static Dictionary<string, int> _biomes;
    private static LoyalBreedingCfg Cfg => Plugin.Cfg.loyalBreeding;

    /// <summary>
    /// Zero with no network, so every stored time counts as past and InLove and CooldownLeft both
    /// read as nothing pending.
    /// </summary>
    private static long Now() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
    /// <summary>
    /// DateTime ticks are 10,000,000 per second: In(30) lies 300,000,000 ticks past now.
    /// </summary>
    private static long In(float seconds) => Now() + TimeSpan.FromSeconds(seconds).Ticks;

    /// <summary>
    /// Tests presence rather than a future time, so an overdue litter still counts as expecting
    /// until Birth clears the key.
    /// </summary>
    public static bool Expecting(ZDO z) => z != null && z.GetLong(KDue) != 0;
    public static bool InLove(ZDO z) => z != null && z.GetLong(KLove) > Now();
    public static float CooldownLeft(ZDO z)
    {
        long left = z == null ? 0L : z.GetLong(KCool) - Now();
        // A cooldown of 15,000,000 ticks left reads as 1.5 seconds; anything already passed reads
        // as zero, never negative.
        return left <= 0L ? 0f : (float)new TimeSpan(left).TotalSeconds;
    }

    // ---- the hover readout --------------------------------------------------------------

    public static string HoverLines(Character c, ZDO z)
    {
        if (!Cfg.enabled || z == null || c == null) return "";
        // One cached entry for the last hovered ZDO, fresh for a quarter second of unscaled time;
        // switching targets rebuilds at once.
        if (z.m_uid == _hoverFor && Time.unscaledTime - _hoverAt < 0.25f) return _hoverText;
        string text = BuildHover(c, z);
        _hoverFor = z.m_uid;
        _hoverAt = Time.unscaledTime;
        _hoverText = text;
        return text;
    }

    private static string BuildHover(Character c, ZDO z)
    {
        long now = Now();
        // Order matters: only the first matching state is shown, with expecting over love over
        // rest over youth over crowding.
        if (Expecting(z))
        {
            // Ticks to seconds: a due time 600,000,000 ticks ahead shows 60 seconds. Past due can
            // go negative until the owner's tick births the litter.
            float left = (z.GetLong(KDue) - now) / 10000000f;
            return "\n<color=#ff8fb3>" + Loc.T("breed_expecting", Loc.Span(left)) + "</color>";
        }
        if (InLove(z))
        {
            float left = (z.GetLong(KLove) - now) / 10000000f;
            return "\n<color=#ff8fb3>" + Loc.T("breed_mood", Loc.Span(left)) + "</color>";
        }
        float rest = CooldownLeft(z);
        if (rest > 0f) return "\n<color=#aaaaaa>" + Loc.T("breed_rests", Loc.Span(rest)) + "</color>";
        if (Young(c, z)) return "\n<color=#aaaaaa>" + Loc.T("breed_young") + "</color>";
        if (MobRegistry.TryGet(c, out MobEntry e) && Crowded(e, z)) return "\n<color=#aaaaaa>" + Loc.T("breed_crowded") + "</color>";
        return "\n<color=#aaaaaa>" + Loc.T("breed_ready") + "</color>";
    }

    // ---- population ---------------------------------------------------------------------

    // Your own kind must not carpet the ground under you. Counted from the registry's list
    // rather than a fresh scan: it is already here.
    // A pup counts as present, or every expecting parent raises the count on its own.

    public static bool Crowded(MobEntry e, ZDO z)
    {
        // A zero or negative maxNearby turns the limit off.
        if (Cfg.maxNearby <= 0 || e.c == null) return false;
        long owner = CompanionEffect.OwnerId(z);
        int prefab = z.GetPrefab();
        float r2 = Cfg.populationRadius * Cfg.populationRadius;
        Vector3 pos = e.c.transform.position;
        int n = 0;
        foreach (MobEntry m in MobRegistry.Companions)
        {
            if (m.c == null || m.nv == null || !m.nv.IsValid() || Vital.Dead(m.c)) continue;
            ZDO o = m.nv.GetZDO();
            // Only the same prefab with the same owner counts; the loyal itself is in the list and
            // counts too.
            if (o.GetPrefab() != prefab || CompanionEffect.OwnerId(o) != owner) continue;
            if ((m.c.transform.position - pos).sqrMagnitude > r2) continue;
            n++;
            // Counted a second time so the unborn pup takes a place, keeping several expecting
            // mothers from each passing the limit on their own.
            if (Expecting(o)) n++;
        }
        return BreedingRules.Crowded(n, Cfg.maxNearby);
    }

    // Distinct per kind: the game's aging through Growup, and the blends growing (StatMods).
    private static bool Young(Character c, ZDO z) =>
        c.GetComponent<Growup>() != null || StatMods.IsGrowing(z);

    // ---- what they eat ------------------------------------------------------------------

    // The prefab's own diet, picked from what the game's tameables eat. Cached once the spawn
    // tables are present; the fallback given before then is not cached.
    private static readonly Dictionary<string, List<string>> _food = new Dictionary<string, List<string>>();
    public static List<string> FoodFor(string prefab)
    {
        if (_food.TryGetValue(prefab, out List<string> cached)) return cached;
        Dictionary<string, int> biomes = SpawnBiomes();
        // The fallback is handed out fresh, not cached, so the real diet is picked once the spawn
        // tables load.
        if (biomes == null) return new List<string> { Cfg.fallbackFood };
        // A prefab absent from every spawn list gets zero biome flags.
        biomes.TryGetValue(prefab, out int own);
        List<string> foods = BreedFoodRules.Pick(prefab, own, Tameables(biomes), Cfg.fallbackFood);
        _food[prefab] = foods;
        return foods;
    }

    public static bool IsFood(string prefab, ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        // Matched by the drop prefab's name; an item without one is never food.
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        return name != null && FoodFor(prefab).Contains(name);
    }

    public static string Describe(string prefab)
    {
        Dictionary<string, int> biomes = SpawnBiomes();
        int own = 0;
        if (biomes != null) biomes.TryGetValue(prefab, out own);
        return prefab + " (biomes " + own + "): " + string.Join(", ", FoodFor(prefab));
    }

    // Every SpawnSystem's spawn lists, biome flags combined per prefab. The lists only exist
    // once the world is loaded.
    private static Dictionary<string, int> SpawnBiomes()
    {
        if (_biomes != null) return _biomes;
        // Distinct SpawnSystemLists only: the same list asset may be held more than once.
        HashSet<SpawnSystemList> lists = new HashSet<SpawnSystemList>();
        foreach (SpawnSystem s in UnityEngine.Object.FindObjectsOfType<SpawnSystem>())
            if (s != null && s.m_spawnLists != null)
                foreach (SpawnSystemList l in s.m_spawnLists)
                    if (l != null) lists.Add(l);
        // With no live SpawnSystem found, any loaded SpawnSystemList asset is used instead.
        if (lists.Count == 0)
            foreach (SpawnSystemList l in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                if (l != null) lists.Add(l);
        if (lists.Count == 0) return null;        // not loaded yet; do not cache the emptiness
        Dictionary<string, int> biomes = new Dictionary<string, int>();
        foreach (SpawnSystemList list in lists)
            foreach (SpawnSystem.SpawnData sp in list.m_spawners)
            {
                if (sp == null || sp.m_prefab == null) continue;
                biomes.TryGetValue(sp.m_prefab.name, out int b);
                // Flags are ORed, so a prefab spawning in two biomes holds both bits.
                biomes[sp.m_prefab.name] = b | (int)sp.m_biome;
            }
        return _biomes = biomes;
    }

    // Every prefab the game will tame, with what it eats and where it can be met.
    private static List<FoodCandidate> Tameables(Dictionary<string, int> biomes)
    {
        List<FoodCandidate> list = new List<FoodCandidate>();
        if (ZNetScene.instance == null) return list;
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
        {
            if (go == null || go.GetComponent<Tameable>() == null) continue;
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai == null || ai.m_consumeItems == null) continue;
            // Only prefabs with both Tameable and a MonsterAI food list are candidates.
            FoodCandidate c = new FoodCandidate { name = go.name, procreates = go.GetComponent<Procreation>() != null };
            biomes.TryGetValue(go.name, out c.biomes);
            foreach (ItemDrop item in ai.m_consumeItems) if (item != null) c.foods.Add(item.name);
            list.Add(c);
        }
        return list;
    }

    // ---- feeding ------------------------------------------------------------------------

    // Decided before anything is spent; the food is removed from the inventory and no taming
    // happens. True when the item use was handled here.
    public static bool TryFeed(Player p, Character c, ItemDrop.ItemData item, Inventory inv)
    {
        if (!Cfg.enabled || p == null || c == null || inv == null) return false;
        if (!MobRegistry.TryGet(c, out MobEntry e) || !e.IsCompanion || e.nv == null || !e.nv.IsValid()) return false;
        if (!IsFood(Utils.GetPrefabName(c.gameObject), item)) return false;
        ZDO z = e.nv.GetZDO();
        string name = Localization.instance.Localize(c.m_name);
        // Returns true without spending food: the wrong-owner message still counts as the use
        // being handled, so the game takes no action of its own.
        if (!CompanionEffect.IsOwner(z, p))
        {
            p.Message(MessageHud.MessageType.Center, Loc.T("msg_belongs", name,
                CompanionEffect.OwnerName(z).Length > 0 ? CompanionEffect.OwnerName(z) : Loc.T("msg_someone_else")));
            return true;
        }
        if (Young(c, z)) { p.Message(MessageHud.MessageType.Center, Loc.T("msg_too_young", name)); return true; }
        if (InLove(z)) { p.Message(MessageHud.MessageType.Center, Loc.T("msg_already_mood", name)); return true; }
        float rest = CooldownLeft(z);
        if (rest > 0f) { p.Message(MessageHud.MessageType.Center, Loc.T("msg_not_ready", name, Mathf.CeilToInt(rest).ToString())); return true; }
        if (Crowded(e, z)) { p.Message(MessageHud.MessageType.Center, Loc.T("msg_crowded", name)); return true; }
        // Removal failing still returns true so the item is not used as normal.
        if (!inv.RemoveItem(item, 1)) return true;
        // Only the ZDO's owner writes it; otherwise the owning instance is asked to set love, and
        // re-checks every condition there.
        if (e.nv.IsOwner()) SetLove(z);
        else if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(z.GetOwner(), FeedRpc, z.m_uid, p.GetZDOID());
        p.Message(MessageHud.MessageType.Center, Loc.T("msg_in_mood", name));
        Effect("fx_boar_love", c.transform.position + Vector3.up);
        return true;
    }

    private static void SetLove(ZDO z) => z.Set(KLove, In(Cfg.loveSeconds));

    // ---- the link between two in love ---------------------------------------------------

    // Runs on the owning instance's tick. The pair's meeting is matched by prefab and owner
    // rather than peer ids: that id is re-chosen on every login.
    public static void Tick(MobEntry e)
    {
        if (!Cfg.enabled || e.nv == null || !e.nv.IsValid()) return;
        ZDO z = e.nv.GetZDO();
        // An expecting loyal never looks for a partner; it only waits for its due time.
        if (Expecting(z)) { if (Now() >= z.GetLong(KDue)) Birth(e, z); return; }
        if (!InLove(z)) return;
        if (Young(e.c, z) || CooldownLeft(z) > 0f) return;
        if (Crowded(e, z)) return;
        long owner = CompanionEffect.OwnerId(z);
        int prefab = z.GetPrefab();
        float range2 = Cfg.partnerRange * Cfg.partnerRange;
        foreach (MobEntry o in MobRegistry.Companions)
        {
            if (o == e || o.c == null || o.nv == null || !o.nv.IsValid() || Vital.Dead(o.c)) continue;
            ZDO oz = o.nv.GetZDO();
            if (oz.GetPrefab() != prefab || CompanionEffect.OwnerId(oz) != owner) continue;
            if (!InLove(oz) || Young(o.c, oz) || CooldownLeft(oz) > 0f) continue;
            if ((o.c.transform.position - e.c.transform.position).sqrMagnitude > range2) continue;
            // Both partners run this tick; only the lower id acts, so a pair breeds once and its
            // lower-id side carries the litter.
            if (z.m_uid.CompareTo(oz.m_uid) > 0) continue;        // by globally unique id: one side only
            Breed(e, o);
            return;
        }
    }

    // The parents' loyal mutations blend into the litter, which takes the higher parent's level.
    private static void Breed(MobEntry a, MobEntry b)
    {
        ZDO az = a.nv.GetZDO(), bz = b.nv.GetZDO();
        // A fresh Guid per breeding so that two pairs on one tick do not share a seed.
        System.Random rng = new System.Random(MutationRoller.MixSeed(Guid.NewGuid().GetHashCode()));
        var outcome = BreedingRules.CombineLoyal(Plugin.Cfg, MutationStore.GetIds(az), MutationStore.IsElder(az), MutationStore.GetIds(bz), MutationStore.IsElder(bz), rng);
        Effect("fx_boar_love", (a.c.transform.position + b.c.transform.position) * 0.5f + Vector3.up);
        az.Set(KDue, In(Cfg.gestationSeconds));
        az.Set(KKids, string.Join(",", outcome.ids));
        az.Set(KKidElder, outcome.elder ? 1 : 0);
        // Pup level is the higher parent's: levels 2 and 3 give 3.
        az.Set(KKidLevel, Math.Max(a.c.GetLevel(), b.c.GetLevel()));
        // Rest covers gestation plus cooldown: 600 and 300 seconds give 900 before either parent
        // can be fed again.
        Rested(az);
        // The partner's ZDO is written only by its owner; remotely it is asked through an RPC.
        if (b.nv.IsOwner()) Rested(bz);
        else if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(bz.GetOwner(), BredRpc, bz.m_uid, az.m_uid);
    }

    // Cared for through its time: the litter arrives tame and loyal, which is the act's reward.
    private static void Birth(MobEntry mother, ZDO z)
    {
        List<string> kids = z.GetString(KKids, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        bool elder = z.GetInt(KKidElder, 0) == 1;
        int level = z.GetInt(KKidLevel, 1);
        // The litter is cleared before spawning so a failure or dead mother cannot birth it twice.
        z.Set(KDue, 0L);
        z.Set(KKids, "");
        z.Set(KKidElder, 0);
        z.Set(KKidLevel, 1);
        // An empty litter or dead mother yields no pup, but the litter is still gone.
        if (kids.Count == 0 || Vital.Dead(mother.c)) return;
        OffspringSpawner.SpawnBred(mother.c.transform.position, Utils.GetPrefabName(mother.c.gameObject), kids, elder,
            CompanionEffect.OwnerId(z), CompanionEffect.OwnerName(z), level, false, "");
        Effect("fx_boar_love", mother.c.transform.position + Vector3.up);
    }

    private static void Rested(ZDO z)
    {
        z.Set(KLove, 0L);
        z.Set(KCool, In(Cfg.gestationSeconds + Cfg.cooldownSeconds));
    }

    // ---- RPCs: a client's authority over a remote instance's ZDO is not its to write ----

    public static void Register()
    {
        if (ZRoutedRpc.instance == null) return;
        try
        {
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(FeedRpc, OnFeed);
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(BredRpc, OnBred);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Loyal breeding: could not register RPC: {e.Message}"); }
    }

    private static void OnFeed(long sender, ZDOID companionId, ZDOID playerId)
    {
        try
        {
            if (!Cfg.enabled || ZNetScene.instance == null) return;
            GameObject go = ZNetScene.instance.FindInstance(companionId);
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || !MobRegistry.TryGet(c, out MobEntry e) || !e.IsCompanion || e.nv == null || !e.nv.IsValid() || !e.nv.IsOwner()) return;
            GameObject pgo = ZNetScene.instance.FindInstance(playerId);
            ZNetView pview = pgo != null ? pgo.GetComponent<ZNetView>() : null;
            Player p = pgo != null ? pgo.GetComponent<Player>() : null;
            if (pview == null || !pview.IsValid() || p == null) return;
            ZDO z = e.nv.GetZDO();
            // The remote feed is accepted only if the sender owns the player, the player owns the
            // loyal, all feed checks still hold, and the player is within 12 units.
            if (BreedingRules.FeedAllowed(pview.GetZDO().GetOwner() == sender, CompanionEffect.IsOwner(z, p),
                Young(c, z), InLove(z), CooldownLeft(z), Crowded(e, z), (pgo.transform.position - go.transform.position).magnitude, 12f))
                SetLove(z);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Loyal breeding RPC failed: {e.Message}"); }
    }

    private static void OnBred(long sender, ZDOID partnerId, ZDOID motherId)
    {
        try
        {
            if (!Cfg.enabled || ZNetScene.instance == null || ZDOMan.instance == null) return;
            GameObject go = ZNetScene.instance.FindInstance(partnerId);
            ZNetView pview = go != null ? go.GetComponent<ZNetView>() : null;
            if (pview == null || !pview.IsValid() || !pview.IsOwner()) return;
            ZDO z = pview.GetZDO();
            ZDO mother = ZDOMan.instance.GetZDO(motherId);
            if (mother == null) return;
            // The partner rests only if the sender owns the mother, kinds and a non-zero owner
            // match, it is still in love, and it is within partnerRange plus 6 units, which leaves
            // room for movement since the pair was matched.
            if (BreedingRules.BredAllowed(mother.GetOwner() == sender, mother.GetPrefab() == z.GetPrefab(),
                CompanionEffect.OwnerId(mother) == CompanionEffect.OwnerId(z) && CompanionEffect.OwnerId(z) != 0,
                InLove(z), (mother.GetPosition() - z.GetPosition()).magnitude, Cfg.partnerRange + 6f))
                Rested(z);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Loyal breeding RPC failed: {e.Message}"); }
    }

    private static void Effect(string prefab, Vector3 pos)
    {
        try
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go != null) UnityEngine.Object.Instantiate(go, pos, Quaternion.identity);
        }
        catch (Exception e) { Safe.Err(e); }
    }
}

// ---- feeding a loyal: the UseItem hook --------------------------------------------------

// Humanoid.UseItem is the one path every item use goes through.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class CompanionFeedPatch
{
    private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        try
        {
            // Only the local player's use on a hovered creature; inventory-screen uses pass
            // through to the game.
            if (!(__instance is Player p) || p != Player.m_localPlayer || fromInventoryGui || item == null) return true;
            GameObject hover = p.GetHoverObject();
            Character c = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (c == null || c.IsPlayer()) return true;
            Inventory inv = inventory ?? p.GetInventory();
            // An item not in the inventory is left to the game, so food is never taken from
            // elsewhere.
            if (!inv.ContainsItem(item)) return true;
            // Returning false skips the game's UseItem, so the food is not also used to tame or
            // eat.
            return !CompanionBreeding.TryFeed(p, c, item, inv);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Companion feeding failed: {e.Message}"); return true; }
    }
}
