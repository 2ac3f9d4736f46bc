// Stand-in for the game's own assembly: see README.md.
// The game's content as plain numbers, no art: creatures, items, recipes, stations, status effects
// and effects. Built once, like loaded assets, under an inactive holder that outlives the worlds;
// a world's ZNetScene and ObjectDB get the lists before they wake (GameWorld.Start).
using System.Collections.Generic;
using UnityEngine;
using Faction = Character.Faction;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// Builds all the content on the first use of any public member, from inline tables. Each prefab is
/// a child of one inactive holder kept across scene loads, and each is indexed by name so later
/// entries can refer to earlier ones. FillScene and FillDB add these same objects, not copies, to a
/// world's lists and skip any already there, so filling each new world adds nothing twice. Unlike
/// the game's loaded assets, the only icon is a blank white sprite, and every sound clip made here
/// is a silent one-second clip.
/// </summary>
public static class GameContent
{
    private static GameObject s_holder;
    private static Sprite s_icon;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
    private static readonly List<SpawnSystemList> s_spawnLists = new List<SpawnSystemList>();
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>();

    // The English texts of the content's "$word" tokens (Localization loads them).
    public static Dictionary<string, string> Words { get { Build(); return s_words; } }
    public static List<SpawnSystemList> SpawnLists { get { Build(); return s_spawnLists; } }

    public static void FillScene(ZNetScene scene)
    {
        Build();
        foreach (GameObject go in s_prefabs) if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
    }

    public static void FillDB(ObjectDB db)
    {
        Build();
        foreach (GameObject go in s_items) if (!db.m_items.Contains(go)) db.m_items.Add(go);
        foreach (Recipe r in s_recipes) if (!db.m_recipes.Contains(r)) db.m_recipes.Add(r);
        foreach (StatusEffect se in s_effects) if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
    }

    private static void Build()
    {
        // The holder doubles as the built flag. Unity's null check is also true once the holder
        // has been destroyed, and then the lists are cleared and everything is rebuilt under a new
        // holder.
        if (s_holder != null) return;
        foreach (var list in new System.Collections.IList[] { s_prefabs, s_items, s_recipes, s_effects, s_spawnLists }) list.Clear();
        s_byName.Clear();
        s_holder = new GameObject("_GameContent");
        // The holder is made inactive before any component is added, so the components of the
        // prefabs under it do not wake while they sit here.
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        var tex = new Texture2D(32, 32);
        var px = new Color[32 * 32];
        for (int i = 0; i < px.Length; i++) px[i] = Color.white;
        tex.SetPixels(px);
        s_icon = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        foreach (var w in new[] { "KEY_Use:E", "KEY_AltPlace:Shift", "KEY_AltKeys:Shift", "hud_rename:Rename", "piece_use:Open",
            "hud_tame:Tame", "hud_pet:Pet", "inventory_damage:Damage",
            "item_stack:Stack", "item_weight:Weight", "msg_bedenemiesnearby:Enemies nearby" })
            s_words[w.Substring(0, w.IndexOf(':'))] = w.Substring(w.IndexOf(':') + 1);

        // Status effects.
        Status<SE_Burning>("Burning", "Burning", 5f, "vfx_burning");
        Status<SE_Poison>("Poison", "Poisoned", 5f, "vfx_poison");
        var frost = Status<SE_Frost>("Frost", "Frost", 5f, "vfx_frost");
        frost.m_frostSlowMultipliers.Add(new SE_Frost.FrostSlowMultiplier { m_modifier = HitData.DamageModifier.Weak, m_multiplier = 1.5f });
        frost.m_frostSlowMultipliers.Add(new SE_Frost.FrostSlowMultiplier { m_modifier = HitData.DamageModifier.Resistant, m_multiplier = 0.5f });
        Status<SE_Stats>("Lightning", "Shocked", 5f, "vfx_lightning");
        Status<SE_Smoke>("Smoked", "Smoked", 3f, "vfx_smoked").m_damage.m_damage = 1f;
        Status<SE_Stats>("Wet", "Wet", 120f, "vfx_wet");
        Status<SE_Stats>("Cold", "Cold", 0f, "vfx_cold");
        Status<SE_Stats>("Freezing", "Freezing", 0f, "vfx_freezing");
        Status<SE_Stats>("Warm", "Warm", 0f);
        Status<SE_Stats>("CampFire", "Campfire", 1f, "vfx_campfire");
        Status<SE_Rested>("Rested", "Rested", 300f);
        Status<SE_Puke>("Puke", "Vomiting", 1f, "vfx_puke");
        var healthPotion = Status<SE_Stats>("Potion_health_minor", "Minor healing", 10f, "vfx_Potion_health_minor");
        healthPotion.m_healthOverTime = 50f;
        var staminaPotion = Status<SE_Stats>("Potion_stamina_minor", "Minor stamina", 120f, "vfx_Potion_stamina_minor");

        // Effects that only the code looks up by name.
        foreach (string n in new[] { "vfx_HitSparks", "vfx_explosion", "sfx_explosion", "vfx_fire_hit", "sfx_fire_hit", "vfx_frost_hit",
            "sfx_lightning_hit", "vfx_poison_hit", "vfx_spirit_hit", "fx_boar_love", "vfx_Potion_eitr_minor", "fx_Fader_Fireball_hit",
            "sfx_teleport", "sfx_lootspawn", "sfx_gold_pickup", "sfx_coins_pickup", "sfx_dverger_vanish" })
            Fx(n);

        // Items.
        foreach (var it in new (string name, string text, ItemType type, int stack, float weight)[] {
            ("LeatherScraps", "Leather scraps", ItemType.Material, 50, 0.5f), ("Wood", "Wood", ItemType.Material, 50, 2f),
            ("Resin", "Resin", ItemType.Material, 50, 0.3f), ("ElderBark", "Ancient bark", ItemType.Material, 50, 2f),
            ("DeerHide", "Deer hide", ItemType.Material, 50, 1f), ("Feathers", "Feathers", ItemType.Material, 50, 0.1f),
            ("Coins", "Coins", ItemType.Material, 999, 0.01f), ("Bloodbag", "Bloodbag", ItemType.Material, 50, 0.5f),
            ("SilverOre", "Silver ore", ItemType.Material, 30, 10f), ("Silver", "Silver", ItemType.Material, 30, 10f),
            ("IronOre", "Iron ore", ItemType.Material, 30, 10f), ("Iron", "Iron", ItemType.Material, 30, 10f),
            ("TinOre", "Tin ore", ItemType.Material, 30, 10f), ("Tin", "Tin", ItemType.Material, 30, 10f),
            ("Coal", "Coal", ItemType.Material, 50, 2f), ("BoneFragments", "Bone fragments", ItemType.Material, 50, 0.5f),
            ("Ooze", "Ooze", ItemType.Material, 50, 0.5f), ("TrophyNeck", "Neck trophy", ItemType.Trophy, 20, 0.5f),
            ("Dandelion", "Dandelion", ItemType.Material, 50, 0.1f), ("Thistle", "Thistle", ItemType.Material, 50, 0.1f),
            ("RawMeat", "Boar meat", ItemType.Material, 20, 1f), ("ChickenEgg", "Egg", ItemType.Material, 20, 0.5f),
            ("Honey", "Honey", ItemType.Consumable, 50, 0.2f), ("Raspberry", "Raspberries", ItemType.Consumable, 50, 0.1f),
            ("Blueberries", "Blueberries", ItemType.Consumable, 50, 0.1f), ("Cloudberry", "Cloudberries", ItemType.Consumable, 50, 0.1f),
            ("Carrot", "Carrot", ItemType.Consumable, 50, 0.3f),
            ("Amber", "Amber", ItemType.Material, 50, 0.1f), ("AmberPearl", "Amber pearl", ItemType.Material, 50, 0.1f),
            ("Ruby", "Ruby", ItemType.Material, 50, 0.1f),
            ("MeadBaseHealthMinor", "Mead base: Minor healing", ItemType.Material, 1, 1f),
            ("MeadBaseStaminaMinor", "Mead base: Minor stamina", ItemType.Material, 1, 1f) })
            Item(it.name, it.text, it.type, it.stack, it.weight);
        Item("MeadHealthMinor", "Minor healing mead", ItemType.Consumable, 10, 0.5f).m_itemData.m_shared.m_consumeStatusEffect = healthPotion;
        Item("MeadStaminaMinor", "Minor stamina mead", ItemType.Consumable, 10, 0.5f).m_itemData.m_shared.m_consumeStatusEffect = staminaPotion;
        Weapon("KnifeButcher", "Butcher knife", ItemType.OneHandedWeapon, new HitData.DamageTypes { m_slash = 12f }, Attack.AttackType.Horizontal);
        Weapon("SwordSilver", "Silver sword", ItemType.OneHandedWeapon, new HitData.DamageTypes { m_slash = 75f, m_spirit = 20f }, Attack.AttackType.Horizontal);
        Weapon("SpearWolfFang", "Fang spear", ItemType.OneHandedWeapon, new HitData.DamageTypes { m_pierce = 35f }, Attack.AttackType.Horizontal);
        Weapon("ArrowWood", "Wood arrow", ItemType.Ammo, new HitData.DamageTypes { m_pierce = 22f }, null);
        Weapon("ArrowSilver", "Silver arrow", ItemType.Ammo, new HitData.DamageTypes { m_pierce = 52f, m_spirit = 20f }, null);
        Weapon("BoltBone", "Bone bolt", ItemType.Ammo, new HitData.DamageTypes { m_pierce = 32f }, null);

        // Stations, and the recipes made at them.
        CraftingStation workbench = Station("piece_workbench"), forge = Station("forge"), cauldron = Station("piece_cauldron");
        // Recipes find their items by name through Drop, so every item a recipe names must already
        // be built above. A name that is not there throws KeyNotFoundException.
        Recipe("MeadBaseHealthMinor", cauldron, 1, 1, "Honey:10,Blueberries:5,Resin:3");
        Recipe("MeadBaseStaminaMinor", cauldron, 1, 1, "Honey:10,Raspberry:10");
        Recipe("KnifeButcher", workbench, 1, 1, "Wood:2,Tin:4");
        Recipe("SwordSilver", forge, 3, 1, "Wood:2,Silver:40,Iron:5");
        Recipe("SpearWolfFang", workbench, 4, 1, "Wood:10,Silver:2");
        Recipe("ArrowWood", workbench, 1, 20, "Wood:8");
        Recipe("ArrowSilver", workbench, 1, 20, "Wood:8,Silver:1,Feathers:2");
        Recipe("BoltBone", workbench, 1, 20, "BoneFragments:8,Feathers:2");
        var smelter = Piece("smelter", "Smelter").AddComponent<Smelter>();
        foreach (string pair in new[] { "TinOre:Tin", "IronOre:Iron", "SilverOre:Silver" }) smelter.m_conversion.Add(Convert(pair));
        Piece("charcoal_kiln", "Charcoal kiln").AddComponent<Smelter>().m_conversion.Add(Convert("Wood:Coal"));
        var fermenter = Piece("fermenter", "Fermenter").AddComponent<Fermenter>();
        foreach (string pair in new[] { "MeadBaseHealthMinor:MeadHealthMinor", "MeadBaseStaminaMinor:MeadStaminaMinor" })
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop(pair.Split(':')[0]), m_to = Drop(pair.Split(':')[1]), m_producedItems = 6 });
        Piece("piece_chest_wood", "Chest");
        // Fires, each with its looping flame sound on a child.
        foreach (string fire in new[] { "fire_pit:Campfire", "hearth:Hearth", "bonfire:Bonfire" })
        {
            var flames = new GameObject("sfx_" + fire.Split(':')[0] + "_loop");
            flames.transform.SetParent(Piece(fire.Split(':')[0], fire.Split(':')[1]).transform, false);
            var src = flames.AddComponent<AudioSource>();
            src.clip = AudioClip.Create(flames.name, 44100, 1, 44100, false);
            src.loop = true;
        }

        // Creatures: young first, so the adults can name them.
        var piggy = Mob("Boar_piggy", "Piggy", Faction.AnimalsVeg, 5f, 2f, 5f, new HitData.DamageTypes { m_blunt = 2f }, "LeatherScraps:1:1:0.5");
        var boar = Mob("Boar", "Boar", Faction.AnimalsVeg, 10f, 2f, 6f, new HitData.DamageTypes { m_slash = 10f }, "RawMeat:1:2:1,LeatherScraps:1:2:1");
        Tame(piggy, "Raspberry,Blueberries,Carrot", null, boar);
        Tame(boar, "Raspberry,Blueberries,Carrot", piggy, null);
        var cub = Mob("Wolf_cub", "Wolf cub", Faction.MountainMonsters, 20f, 2f, 6f, new HitData.DamageTypes { m_slash = 5f }, "RawMeat:1:1:0.5");
        var wolf = Mob("Wolf", "Wolf", Faction.MountainMonsters, 80f, 3f, 9f, new HitData.DamageTypes { m_slash = 20f }, "RawMeat:1:2:1");
        Tame(cub, "RawMeat", null, wolf);
        Tame(wolf, "RawMeat", cub, null);
        var chick = Mob("Chicken", "Chick", Faction.AnimalsVeg, 3f, 1.5f, 4f, default, "Feathers:1:1:0.5");
        var hen = Mob("Hen", "Hen", Faction.AnimalsVeg, 10f, 1.5f, 4f, default, "Feathers:1:3:1,ChickenEgg:1:1:0.3");
        Tame(chick, "Blueberries", null, hen);
        Tame(hen, "Blueberries", chick, null);
        Mob("Deer", "Deer", Faction.AnimalsVeg, 10f, 3f, 10f, default, "RawMeat:1:2:1,DeerHide:1:2:1", animal: true);
        Mob("Greydwarf", "Greydwarf", Faction.ForestMonsters, 40f, 2f, 6f, new HitData.DamageTypes { m_slash = 10f }, "Wood:1:2:1,Resin:1:1:0.5").GetComponent<BaseAI>().m_avoidFire = true;
        Mob("Troll", "Troll", Faction.ForestMonsters, 600f, 3f, 7f, new HitData.DamageTypes { m_blunt = 50f }, "Coins:10:20:1", size: 2.5f, attack: Attack.AttackType.Area);
        Mob("Neck", "Neck", Faction.ForestMonsters, 5f, 2f, 5f, new HitData.DamageTypes { m_pierce = 6f }, "TrophyNeck:1:1:0.1");
        Mob("Skeleton", "Skeleton", Faction.Undead, 40f, 2f, 6f, new HitData.DamageTypes { m_slash = 15f }, "BoneFragments:1:2:1").m_damageModifiers =
            new HitData.DamageModifiers { m_blunt = HitData.DamageModifier.Weak, m_slash = HitData.DamageModifier.Resistant, m_pierce = HitData.DamageModifier.Resistant, m_poison = HitData.DamageModifier.Immune };
        var blob = Mob("Blob", "Blob", Faction.Undead, 50f, 1.5f, 3f, new HitData.DamageTypes { m_poison = 10f }, "Ooze:1:2:1", ragdoll: false, attack: Attack.AttackType.Area);
        blob.m_damageModifiers = new HitData.DamageModifiers { m_poison = HitData.DamageModifier.Immune };
        blob.m_deathEffects = Effects(Aoe("Blob_aoe", 10f), Fx("vfx_blob_death"), Fx("sfx_blob_death"));
        var oozer = Mob("BlobElite", "Oozer", Faction.Undead, 150f, 1.5f, 3f, new HitData.DamageTypes { m_poison = 20f }, "Ooze:2:3:1", ragdoll: false, size: 1.5f, attack: Attack.AttackType.Area);
        oozer.m_damageModifiers = blob.m_damageModifiers;
        oozer.m_deathEffects = Effects(Aoe("BlobElite_aoe", 20f), Fx("vfx_blob_death"), Fx("sfx_blob_death"), blob.gameObject, blob.gameObject);
        Mob("Surtling", "Surtling", Faction.Demon, 20f, 2f, 6f, new HitData.DamageTypes { m_fire = 10f }, "Coal:1:2:1", ragdoll: false).m_damageModifiers =
            new HitData.DamageModifiers { m_fire = HitData.DamageModifier.Immune, m_frost = HitData.DamageModifier.Weak };
        var boss = Mob("Eikthyr", "Eikthyr", Faction.Boss, 500f, 3f, 8f, new HitData.DamageTypes { m_blunt = 20f, m_lightning = 20f }, "Coins:50:50:1", size: 2f);
        boss.m_boss = true;

        // The local player's body.
        var playerGO = Net("Player");
        playerGO.layer = LayerMask.NameToLayer("character");
        playerGO.AddComponent<CapsuleCollider>();
        playerGO.AddComponent<ZSyncTransform>();
        var player = playerGO.AddComponent<Player>();
        player.m_name = Word("human", "Human");
        player.m_faction = Faction.Players;
        player.m_health = 100f; // a fed player's health: the stand-in player has no food to add it
        new GameObject("Visual").transform.SetParent(playerGO.transform, false);
        s_prefabs.Add(playerGO);

        // Where creatures spawn, by biome (the spawn system's lists).
        var lists = Make("_SpawnLists").AddComponent<SpawnSystemList>();
        foreach (var sp in new (string prefab, Heightmap.Biome biome)[] {
            ("Boar", Heightmap.Biome.Meadows), ("Deer", Heightmap.Biome.Meadows), ("Greydwarf", Heightmap.Biome.Meadows), ("Neck", Heightmap.Biome.Meadows),
            ("Greydwarf", Heightmap.Biome.BlackForest), ("Troll", Heightmap.Biome.BlackForest), ("Skeleton", Heightmap.Biome.BlackForest),
            ("Blob", Heightmap.Biome.Swamp), ("BlobElite", Heightmap.Biome.Swamp), ("Skeleton", Heightmap.Biome.Swamp), ("Surtling", Heightmap.Biome.Swamp),
            ("Wolf", Heightmap.Biome.Mountain), ("Surtling", Heightmap.Biome.AshLands) })
            lists.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = s_byName[sp.prefab], m_biome = sp.biome });
        s_spawnLists.Add(lists);
    }

    private static string Word(string key, string text) { s_words[key] = text; return "$" + key; }

    private static GameObject Make(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        s_byName[name] = go;
        return go;
    }

    // A networked prefab: ZNetView first.
    private static GameObject Net(string name)
    {
        var go = Make(name);
        go.AddComponent<ZNetView>();
        return go;
    }

    // An effect prefab (no ZNetView): a sound, or a blank particle system, gone after a while.
    private static GameObject Fx(string name)
    {
        if (s_byName.TryGetValue(name, out GameObject known)) return known;
        var go = Make(name);
        if (name.StartsWith("sfx_"))
        {
            go.AddComponent<AudioSource>();
            go.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name, 44100, 1, 44100, false) };
        }
        else go.AddComponent<ParticleSystem>();
        go.AddComponent<TimedDestruction>().m_timeout = 3f;
        s_prefabs.Add(go);
        return go;
    }

    private static EffectList Effects(params GameObject[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (int i = 0; i < prefabs.Length; i++) list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefabs[i] };
        return list;
    }

    private static T Status<T>(string name, string text, float ttl, params string[] fx) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = Word("se_" + name.ToLowerInvariant(), text);
        se.m_ttl = ttl;
        se.m_icon = s_icon;
        se.m_startEffects = Effects(System.Array.ConvertAll(fx, Fx));
        s_effects.Add(se);
        return se;
    }

    private static ItemDrop Item(string name, string text, ItemType type, int stack, float weight)
    {
        var go = Net(name);
        var drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
        sh.m_name = Word("item_" + name.ToLowerInvariant(), text);
        sh.m_description = Word("item_" + name.ToLowerInvariant() + "_description", text + ".");
        sh.m_itemType = type;
        sh.m_maxStackSize = stack;
        sh.m_weight = weight;
        sh.m_icons = new[] { s_icon };
        s_items.Add(go);
        s_prefabs.Add(go);
        return drop;
    }

    private static ItemDrop Drop(string name) { return s_byName[name].GetComponent<ItemDrop>(); }

    private static void Weapon(string name, string text, ItemType type, HitData.DamageTypes damage, Attack.AttackType? attack)
    {
        // Ammo stacks to 100 at weight 0.1, and any other weapon is a single item of weight 1.
        // Only slash and pierce gain 6 per quality level, and only when the base damage has them,
        // so SwordSilver gains slash per level but not spirit.
        ItemDrop.ItemData.SharedData sh = Item(name, text, type, type == ItemType.Ammo ? 100 : 1, type == ItemType.Ammo ? 0.1f : 1f).m_itemData.m_shared;
        sh.m_damages = damage;
        sh.m_damagesPerLevel = new HitData.DamageTypes { m_slash = damage.m_slash > 0f ? 6f : 0f, m_pierce = damage.m_pierce > 0f ? 6f : 0f };
        if (attack.HasValue) sh.m_attack = new Attack { m_attackType = attack.Value };
    }

    private static CraftingStation Station(string name) { return Piece(name, name).AddComponent<CraftingStation>(); }

    private static GameObject Piece(string name, string text)
    {
        var go = Net(name);
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>();
        // The word key drops every "piece_" and underscore from the name, so "piece_workbench"
        // gives the key "piece_workbench" and "charcoal_kiln" gives "piece_charcoalkiln".
        Word("piece_" + name.Replace("piece_", "").Replace("_", ""), text);
        s_prefabs.Add(go);
        return go;
    }

    private static void Recipe(string item, CraftingStation station, int level, int amount, string cost)
    {
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = Drop(item);
        r.m_amount = amount;
        r.m_craftingStation = station;
        r.m_minStationLevel = level;
        var res = new List<Piece.Requirement>();
        foreach (string part in cost.Split(','))
            res.Add(new Piece.Requirement { m_resItem = Drop(part.Split(':')[0]), m_amount = int.Parse(part.Split(':')[1]) });
        r.m_resources = res.ToArray();
        s_recipes.Add(r);
    }

    private static Smelter.ItemConversion Convert(string pair)
    {
        return new Smelter.ItemConversion { m_from = Drop(pair.Split(':')[0]), m_to = Drop(pair.Split(':')[1]) };
    }

    // A poison cloud left where a blob bursts.
    private static GameObject Aoe(string name, float poison)
    {
        var go = Net(name);
        go.AddComponent<Aoe>().m_damage.m_poison = poison;
        go.AddComponent<TimedDestruction>().m_timeout = 4f;
        s_prefabs.Add(go);
        return go;
    }

    // A creature: ZNetView, body, Character (Humanoid when it fights), its AI, drops "Item:min:max:chance,…",
    // hit and death effects (a ragdoll that carries the loot), and a weapon among its default items.
    private static Character Mob(string name, string text, Faction faction, float health, float walk, float run, HitData.DamageTypes hit,
        string drops, bool animal = false, bool ragdoll = true, float size = 1f, Attack.AttackType attack = Attack.AttackType.Horizontal)
    {
        string low = name.ToLowerInvariant();
        var go = Net(name);
        go.layer = LayerMask.NameToLayer("character");
        var body = go.AddComponent<CapsuleCollider>();
        body.radius = 0.5f * size;
        body.height = 1.6f * size;
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>(); // its playback speed is the pace of the creature's attacks
        go.AddComponent<ZSyncTransform>();
        Character c = animal ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
        c.m_name = Word("enemy_" + low.Replace("_", ""), text);
        c.m_faction = faction;
        c.m_health = health;
        c.m_walkSpeed = walk;
        c.m_runSpeed = run;
        c.m_hitEffects = Effects(Fx("vfx_HitSparks"), Fx("sfx_" + low + "_hit"));
        var death = new List<GameObject> { Fx("vfx_" + low + "_death"), Fx("sfx_" + low + "_death") };
        if (ragdoll)
        {
            var corpse = Net(name + "_ragdoll");
            corpse.AddComponent<Ragdoll>();
            s_prefabs.Add(corpse);
            death.Insert(0, corpse);
        }
        c.m_deathEffects = Effects(death.ToArray());
        BaseAI ai = animal ? go.AddComponent<AnimalAI>() : go.AddComponent<MonsterAI>();
        ai.m_alertedEffects = Effects(Fx("sfx_" + low + "_alerted"));
        ai.m_idleSound = Effects(Fx("sfx_" + low + "_idle"));
        if (ai is MonsterAI monster) monster.m_attackRange = 1.5f * size;
        var drop = go.AddComponent<CharacterDrop>();
        foreach (string d in drops.Split(','))
        {
            // For example, Boar's "RawMeat:1:2:1" drops 1 to 2 RawMeat with chance 1. The chance
            // is parsed with the invariant culture, so "0.5" reads the same under any locale.
            string[] p = d.Split(':');
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_byName[p[0]], m_amountMin = int.Parse(p[1]), m_amountMax = int.Parse(p[2]),
                m_chance = float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture) });
        }
        // Only a Humanoid with some damage gets an attack item. Deer (made as a plain Character)
        // and the chickens (default damage) get none.
        if (hit.GetTotalDamage() > 0f && c is Humanoid armed)
        {
            var weapon = Make(name + "_attack");
            var item = weapon.AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name + " attack";
            item.m_itemData.m_shared.m_itemType = ItemType.OneHandedWeapon;
            item.m_itemData.m_shared.m_damages = hit;
            item.m_itemData.m_shared.m_attack = new Attack { m_attackType = attack, m_attackRange = 1.5f * size, m_attackDuration = 1.5f };
            armed.m_defaultItems = new[] { weapon };
        }
        s_prefabs.Add(go);
        return c;
    }

    // Tameable with what it eats, and how it breeds (adults) or grows up (young).
    private static void Tame(Character c, string foods, Character offspring, Character grown)
    {
        c.gameObject.AddComponent<Tameable>();
        var ai = c.GetComponent<MonsterAI>();
        foreach (string f in foods.Split(',')) ai.m_consumeItems.Add(Drop(f));
        if (offspring != null) c.gameObject.AddComponent<Procreation>().m_offspring = offspring.gameObject;
        if (grown != null) c.gameObject.AddComponent<Growup>().m_grownPrefab = grown.gameObject;
    }
}
