/*
 * Publishes the tunable parts of a mutation config as BepInEx entries, and for each entry keeps a
 * closure that writes the entry's value back into a config. Bind walks a default config and binds
 * entries page by page. It takes each entry's default from that config, its help text from the
 * tables below, and a range from the tables or the key's suffix. It returns the closures in
 * binding order. Build later parses the default text afresh, runs the closures over that copy and
 * rebuilds it, so the config Bind read is never edited. The nested Binder owns the ConfigFile,
 * tidies stored boolean text before binding, and wraps every description for the settings window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace MutagenicWilds
{
    // Turns the mutation config into described BepInEx settings, one entry per value, and copies the
    // settings back onto a freshly parsed config (see Build).
    public static class ConfigBinder
    {
        /// <summary>
        /// Generic tooltip per effect key, shared by every mutation that lists the key in Tunable,
        /// so "scale" reads the same on the Giant, Tiny, Small, Large and Immortal pages. HelpText
        /// checks HelpFor before this table. AddTint reads "tint" and the *Colour keys from here
        /// through the indexer, so those four entries must exist or binding that page throws
        /// KeyNotFoundException. A key here that no Tunable list names is never shown.
        /// </summary>
        static readonly Dictionary<string, string> Help = new Dictionary<string, string>
        {
            // core
            { "scale","Size multiplier (2 = twice as big)." },
            { "health","Health multiplier. For Glass Cannon this is its absolute hit points instead." },
            { "damage","Damage multiplier." },
            { "moveSpeed","Walk/run/swim speed multiplier (0.6 = 40% slower)." },
            { "attackSpeed","Animation speed multiplier, so also attack speed (0.6 = 40% slower)." },
            // vampiric
            { "lifesteal","Fraction of damage dealt that a plain Vampiric heals back (0.75 = 75%). Healing never goes over max health." },
            { "elderLifesteal","The same for an Elder Vampiric (immune to the sun). Should be higher than the plain one." },
            { "ancientLifesteal","The same for an Ancient Vampire. The highest of the three." },
            { "seekShelter","A plain Vampiric mob that the sun burns looks for shade by day: it walks to the nearest roof, cave or overhang (what counts as shelter for the burn), fights what comes near it, and rests there until dusk. Elders and Ancient Vampires never do. Only creatures with a fighting AI (not a vampiric deer); a tame one is left alone." },
            { "shelterRadius","How far (metres, 4 to 34) a plain Vampiric mob looks for shade." },
            { "daylightBurnPctMaxHpPerSec","Fraction of max health lost per second in daylight when not sheltered (0.01 = 1%, so about 100 s to die in full sun). Elders and Ancient Vampires are immune." },
            // undying
            { "oozerSizeFit","How much of the dead mob's hitbox its Oozer may fill (0.9 = 90%, at most 1): the Oozer is scaled to fit inside the creature it came from, small for a hen and larger for a Troll. 0 = the Oozer is always the same size." },
            { "oozerHpPctOfBase","Oozer form's max health as a fraction of the mob's normal max health (its level counted), plus its extra health from mutations such as Giant, so a tougher creature has a tougher second life." },
            { "oozerStartHpPct","How much of that the Oozer starts with (0.4 = 40%). It must regrow the rest to bring the mob back." },
            { "oozerMinHp","The least max health an Oozer has, so a small creature's Oozer is not gone at the first touch." },
            { "oozerGraceSec","For this many seconds after it appears the Oozer takes no damage, so the blow, the burning or the crowd that killed the mob can't finish the Oozer in the same moment. 0 = none." },
            { "regenPctPerSec","Fraction of the Oozer's max health it regains per second once regeneration starts." },
            { "regenDelaySec","Seconds without being hit before the Oozer starts regenerating." },
            // drenching
            { "poisonDamage","A Poison Drenching aura drips poison instead of leaving you Wet: this much poison damage in total, renewed while you stand in it." },
            { "wetSeconds","How many seconds the Wet status lasts after the aura last touched you (the game's own lasts minutes). 0 = the game's duration." },
            { "debuffSeconds","How long an element's damage over time or debuff lasts, from its hits, auras and blasts: Burning (fire), Poison (poison), Shock (lightning), Frost, and spirit's Cold. Each pays out the damage the game itself would have dealt, spread over exactly this many seconds. Never more than 5." },
            { "tint","The colour of this mutation's look, as hex (#RRGGBB). Elemental mobs use their element's colour instead." },
            { "ambientLook","On: this mutation has a small ambient look on every player's screen (see \"Ambient looks\" in the Display settings, which switches all of them). Off: this one is not drawn. Looks only: nothing about how the mob behaves changes." },
            { "ambientColour","The colour of this mutation's ambient look, as hex (#RRGGBB). The default was chosen to differ from every element's colour and from the other mutations' looks, so a mutation can be told apart by its colour as well as its shape." },
            // elementals, shared
            { "chargeColour","The colour of a plain Volatile mob: its glow, embers, pulses and blast. Hot magenta by default: the one colour no element and no other mutation uses. An Elemental Volatile mob uses its element's colour instead, and the pulses of a blast that would kill you still turn red." },
            { "exodiaColour","The colour of the glow when a Mother that is an Exodia (five mutations) is about to give birth. Red by default; a plain Mother's glow is pink (Look colour)." },
            { "fireScares","1 = other creatures keep away from a fire Elemental the way they do from any fire (a Greydwarf from a campfire); a fire Elemental itself is never afraid of fire. 0 = it is not a fire to them." },
            { "fireWarms","1 = a player standing near a fire Elemental is warmed by it, as by a campfire (the bigger the creature, the further the warmth reaches; a bonfire-sized one warms like a bonfire): the game's Warm status, and the cold of the weather goes. It cancels with an Elemental's own Frost or Cold: the two take each other away. 0 = off." },
            { "fireSound","How loud the burning sound of a fire Elemental is (a campfire, a hearth or a bonfire by the creature's size), as a share of the game's own. 0 = silent." },
            { "healShare","An Elemental is not hurt by its own element: that part of a hit is taken out and it is healed for this share of it (0.5 = half), however it was dealt. It is weak to the opposing element (fire to frost, lightning to frost, poison to fire, spirit to lightning). Only mobs that are Elementals by mutation. 0 = it just takes no damage from its own element." },
            { "fireScale","Size of a fire Elemental's flames compared with the game's own Burning effect on a creature of its size (1 = as the game shows it)." },
            { "shockDamage","The flat lightning damage of a lightning Elemental's Shock from a weapon hit, whatever its attack: the hit shocks you for this much in all, paid out over the debuff seconds, and the rest of the hit lands as the normal hit it was (like fire's \"Burn damage\"). Its auras and blasts add a smaller flat amount taken from its own attack." },
            { "burnDamage","The flat fire damage of a fire Elemental's Burning, whatever its attack: a fire hit sets you alight for this much in all over the debuff seconds, and the rest of the hit lands as the normal hit it was. A Fire Drenching aura's smoke (the game's Smoked status) deals this much in all too, renewed each time it touches you. Radiating and Volatile don't use it: they burn with their own damage." },
            { "freezeSeconds","How many seconds the Frost debuff from a frost Elemental lasts (every frost debuff of this mod: hits, auras, Drenching). Every hit or aura tick renews it, so it wears off quickly once you are clear. 0 = no Frost at all, just the frost damage." },
            { "slowHoldSeconds","How many of those seconds the Frost slows at full strength. After that the slow eases off in a straight line to nothing at the end of the Frost. 2 of 5 by default." },
            { "sizeScaling","How much the aura or blast follows the creature's actual body size (the same rule for Drenching, Radiating and Volatile): 1 = in proportion, 0 = every creature has the same reach. At 0.6 a creature three times a Boar's size reaches about 2x as far (never less than half or more than 3x). The log lists each kind's size and reach the first time it is seen." },
            { "edgeDamage","How much of the damage is left at the very rim of the aura, as a fraction (0.3 = 30%). It falls off in a straight line from the full amount at the centre." },
            { "tickSeconds","Seconds between the aura's damage ticks." },
            { "attackScalingMultiplier","Multiplier on the aura's centre damage, which follows the creature's own attack damage (flattened, so a strong creature does more but not proportionally more: an attack of 5 gives about 2.6, 20 about 6, 60 about 11.7). 1 = as designed. Anything of another faction inside the aura takes it: half piercing, half blunt (the blunt half is the element for an Elemental one)." },
            { "vfxScale","Size of the explosion picture (not the damage area) for an average-sized creature. It grows and shrinks in proportion to the creature's own size, so a Giant's is bigger and a calf's smaller. 1 = the effect at full size." },
            { "chargeSound","How loud the crackle of a charging Volatile mob is at its loudest, as a share of full volume. One crackle with each pulse, louder each time (and louder the more of your health the blast would take). 0 = silent; the pulses still show." },
            { "blastSound","How loud a Volatile mob's blast is, as a share of full volume (a Giant's a little louder, a Tiny's a little quieter). 0 = silent." },
            { "chargeSparks","Show the countdown of a Volatile mob: from its first hit, once a second, a smaller copy of its blast plays at the middle of its body, bigger each time, and the last beat is the blast itself at full size and in the same colour. The pulses turn red once the blast would kill you. 0 = no pulses (the crackle and the blast still happen)." },
            { "vfxOpacity","How solid the explosion picture is, 0 (invisible) to 1 (full). The damage is unchanged." },
            // moronic
            { "searchRadius","How far (metres) it looks for another creature of its own faction to fight." },
            { "excludeTamed","Leave tamed creatures alone (a tamed creature is not attacked or eaten)." },
            // all consuming
            { "maxConsumed","How many creatures it can eat." },
            { "lootPerMeal","Extra loot for each creature it has eaten, added to its loot multiplier (0.3 = +30% a meal, so three meals add 90%): the more it ate, the stronger it is, and the more it drops." },
            { "eatOwnFaction","On: meadow and Black Forest creatures (the ForestMonsters faction: Boars, Greylings, Greydwarfs...) also hunt each other. Every other faction only hunts creatures of other factions." },
            { "gainHpRatio","How much of an eaten creature's health it keeps. 0.5 = half of it, 1 = all of it." },
            { "gainDamageRatio","How much of an eaten creature's damage it keeps. 0.5 = half of it, 1 = all of it. Both are held back by the meal cap below." },
            { "spareFullHealth","On: a Glass Cannon can't kill a player on full health in one hit; it leaves them on 1 hp, and then burning, poison, cold, auras and blasts ignore them until they heal. Only a real hit can finish them. Off: its hits are always lethal." },
            { "blowMeadows","How much of a player's max health one Glass Cannon blow takes in the Meadows, so a new player can learn to dodge it (0.5 = half: two blows kill). 1 = the usual lethal blow. Counted before armour, where the player is standing." },
            { "blowBlackForest","The same for the Black Forest (0.75 = three quarters). 1 = the usual lethal blow." },
            { "glowIntensity","How strong the faint crimson glow around a Glass Cannon is (1 = the default, a small dim light, a fraction of a Golden's). 0 = no glow. Looks only." },
            { "blowSwamp","The same for the Swamp (1 = the usual lethal blow, the default). Every later biome is always lethal." },
            { "digestSeconds","How long (seconds) it digests after a meal: it does not hunt and its blows are ordinary until that has passed, so a crowd cannot fill it in a moment. 0 = it can eat again at once." },
            { "mealCap","Stops one meal from making it too strong: a single meal can never add more than this share of the eater's own normal health or damage. 1 = at most double its own (3 meals = 4x at most). 0 = no cap." },
            { "preyRadius","How far (metres) it looks for something to eat when it has no target. Once it has picked a meal it keeps chasing it, up to the pursuit distance below." },
            { "maxPursuitDistance","How far (metres) its meal can get from it before it gives up the chase and goes back to what it was doing. 0 = it never gives up." },
            // impregnator
            { "gestationSec","Seconds per pregnancy cycle (one offspring is born each cycle)." },
            { "maxStacks","Most pregnancies that can stack on one victim." },
            { "friendlyOffspringChance","Chance (0 to 1) that a creature's offspring is born Friendly (hostile mobs only)." },
            { "loyalOffspringChance","Chance (0 to 1) that a player's offspring is born a Loyal companion of that player (hostile mobs only). Rabid takes no part." },
            { "companionAggroRange","Hostile creatures within this distance (metres) of a Loyal companion turn on it at once when it is closer to them than whatever they are targeting now (or they have no target). A creature that hits a Loyal also switches to it. 0 = leave it to the game." },
            { "sicknessAtStacks","Pregnancy stacks at which Nausea starts (it ends when stacks drop below this). Max stacks is a separate setting, so set this at or below it." },
            { "sicknessChance","Chance (0 to 1) on each roll of Nausea that the victim throws up one of the foods they are eating (picked at random)." },
            { "childfreeDurationSec","How long a Childfree Potion lasts, in seconds." },
            { "frenzyDurationSec","How long Freyja's Frenzy (the aphrodisiac mead) lasts, in seconds." },
            // mannequin
            { "comfort","Comfort a Mannequin adds to a player resting (sheltered) within its range, like a piece of furniture: counted once however many there are. 0 turns it off." },
            { "allowSleep","On: you can sleep in a bed even when enemies are nearby, as long as a Mannequin is within the comfort distance of you. Off: the usual \"can't sleep with enemies nearby\" rule applies." },
            // mother
            { "calves","How many calves a Mother spawns with, every time (each is a copy of the Mother's other mutations)." },
            { "twinChance","Chance (0 to 1) that a Mother spawns with one extra Young mob." },
            { "pregnancyChance","Chance (0 to 1), rolled once per check, that a Mother becomes pregnant (gains a stack)." },
            { "maxNearby","A pregnancy waits while this many of her calves are already close by. 0 = no limit. The calves she spawns with don't wait." },
            { "maxCalves","The most calves one Mother can ever have, counting the ones she spawned with. 0 = no limit." },
            // rabid
            { "windupSeconds","How long (seconds) a Rabid or called animal stops and faces you before a bite lands. If you have moved out of its reach (or rolled) by then, the bite misses. 0 = bites at once." },
            { "chargeSeconds","How long (seconds) it can run at you before it is winded and can only walk. 0 = it never tires." },
            { "restSeconds","How long (seconds) it is winded (walking pace) once its charge runs out." },
            { "parryStunSeconds","How long (seconds) a Rabid or called animal is stunned when you parry its bite (a shield or buckler raised just before the bite lands): it stops, cannot bite, and is pushed back a step. 0 = a parry does nothing to it." },
            { "loseSeconds","Seconds without a clear line to you (behind a wall, a rock, a building) before it gives up the hunt. A Relentless animal never gives up. 0 = it never does." },
            // alpha
            { "herdRadius","How far (metres) around a hurt Alpha its herd (animals of the same kind) can hear the call. Only the nearest few inside it answer (see Herd max)." },
            { "herdMax","Most herd mates that answer one call (the nearest ones). The rest of the herd carries on as normal." },
            { "callCooldown","Seconds before the same Alpha can call its herd again. 0 = it calls on every hit. A killing blow never calls the herd." },
            { "rallySeconds","Longest (seconds) a called animal hunts you. It stops sooner if its Alpha dies or you get out of reach (see Leash)." },
            { "leash","A called animal gives up the hunt when you are further than this (metres) from it. 0 = it never gives up while the call lasts." },
            { "rallyBiteBonus","Extra bite damage for the enraged herd (0.5 = 50% harder)." },
            // golden
            { "coins","Coins a Golden creature drops in a biome with no entry of its own (the ocean), on top of its normal loot." },
            { "gemMin","A Golden creature drops at least this many gems or treasures from the list of the biome it spawned in." },
            { "gemMax","...and at most this many." },
            { "coinsMeadows","Coins a Golden creature spawned in the Meadows drops." },
            { "gemsMeadows","Gems and treasures a Golden creature spawned in the Meadows can drop, separated by | (game item names). They are the kind found in that biome's dungeon and structure chests." },
            { "coinsBlackForest","Coins a Golden creature spawned in the BlackForest drops." },
            { "gemsBlackForest","Gems and treasures a Golden creature spawned in the BlackForest can drop, separated by | (game item names). They are the kind found in that biome's dungeon and structure chests." },
            { "coinsSwamp","Coins a Golden creature spawned in the Swamp drops." },
            { "gemsSwamp","Gems and treasures a Golden creature spawned in the Swamp can drop, separated by | (game item names). They are the kind found in that biome's dungeon and structure chests." },
            { "coinsMountain","Coins a Golden creature spawned in the Mountain drops." },
            { "gemsMountain","Gems and treasures a Golden creature spawned in the Mountain can drop, separated by | (game item names). They are the kind found in that biome's dungeon and structure chests." },
            { "coinsPlains","Coins a Golden creature spawned in the Plains drops." },
            { "gemsPlains","Gems and treasures a Golden creature spawned in the Plains can drop, separated by | (game item names). They are the kind found in that biome's dungeon and structure chests." },
            { "coinsMistlands","Coins a Golden creature spawned in the Mistlands drops." },
            { "gemsMistlands","Gems and treasures a Golden creature spawned in the Mistlands can drop, separated by | (game item names). They are the kind found in that biome's dungeon and structure chests." },
            { "coinsAshLands","Coins a Golden creature spawned in the AshLands drops." },
            { "gemsAshLands","Gems and treasures a Golden creature spawned in the AshLands can drop, separated by | (game item names). They are the kind found in that biome's dungeon and structure chests." },
            { "coinsDeepNorth","Coins a Golden creature spawned in the DeepNorth drops." },
            { "gemsDeepNorth","Gems and treasures a Golden creature spawned in the DeepNorth can drop, separated by | (game item names). They are the kind found in that biome's dungeon and structure chests." },
            { "vanishSeconds","Backstop: a Golden creature that has not got away vanishes (no drops) this many seconds after a player first comes near. 0 = never. Normally it vanishes first by distance (see Vanish distance)." },
            { "vanishDistance","A Golden creature vanishes (no drops) once it has run this many metres from the nearest player after being seen. 0 = only the timer. Over about 80 the creature may be unloaded by the game before it gets that far, and you would not see the message." },
            { "spotDistance","A Golden creature counts as seen when a player is within this many metres of it (and looking its way, see Spot cone degrees). Until then it behaves like any creature of its kind and never fights." },
            { "spotConeDegrees","How far to either side of where a player is looking a Golden creature counts as seen (45 = a 90 degree view in front of them)." },
            { "wallsBlock","A wall, rock or tree between the player and the Golden creature means it is not seen." },
            { "startleSeconds","When it is seen, a Golden creature gives a startled cry and holds still this many seconds before it runs. 0 = it runs at once." },
            { "driftAfterSeconds","If a player has been within Spot distance of a Golden creature for this many seconds without seeing it, it slowly walks towards them (not closer than Reveal distance) until they notice it. 0 = it never does, so a Golden can be missed." },
            { "revealDistance","The closest (metres) an unnoticed Golden creature walks to a player while it drifts towards them (see Drift after seconds)." },
            { "vanishMessage","Show \"<name> Vanished\" in the middle of the screen when a Golden creature near you vanishes." },
            { "bodyGlow","How much a Golden creature's body shines from inside, on top of its gold colour. 0 = none: the body shows its normal texture and shading in gold, like an Elemental. Higher is brighter in the dark but flattens the texture (at 1 the body is a plain gold shape). Looks only." },
            // shedding
            { "intervalSec","A Shedding animal drops an item about this often (seconds)." },
            { "amount","How many of the item it drops each time." },
            { "drops","What each animal sheds, as Animal=Item pairs separated by commas. \"default\" is used for any animal not listed. Use the game's item names, e.g. Hen=ChickenEgg,Deer=DeerHide,default=LeatherScraps." },
            // auras and blasts
            { "auraRadius","How close (metres) a player has to be to be soaked (Wet, or the element's debuff) or hurt, for a creature about the size of a Boar. Bigger creatures reach a little further and smaller ones a little less (see Size scaling)." },
            { "auraOpacity","How see-through the mist is (0 = invisible, 1 = solid). Lower it if several Drenching mobs make the screen too busy." },
            { "auraBrightness","How bright the Radiating ring and wave are (0 = black, 1 = the element's full colour). Lower it for a dimmer ring." },
            { "auraVisual","Show the effect's picture (the look only; the gameplay works either way)." },
            { "periodSec","A Volatile mob explodes this many seconds after it was first hit. If it is killed first, nothing happens." },
            { "damageRatio","Fraction of the damage stored since the first hit that the blast deals (0.5 = half)." },
            { "maxHealthShare","The most one blast can take from one creature, as a share of that creature's FULL health, armour counted (0.5 = half). So a blast is never a one-hit kill on someone at full health. 0 turns the limit off." },
            { "blastRadius","Reach (metres) of the blast at full effect size. The real reach is this times the explosion picture's scale (Vfx scale x the creature's size), so the damage area always matches what is drawn. It hurts anything of another faction, never the mob or its own faction." },
            // others
            { "noticeRadius","How far (metres) from a creature that takes damage a Warden notices it." },
            { "elderChance","Chance (0 to 1) that a Vampiric mob is an Elder, which is immune to sunlight." },
            { "oneShotBosses","Let Glass Cannon one-shot bosses too (off by default)." },
            { "chaseRadius","How far (metres) it notices a player to chase." },
            { "biteHealthShare","How hard a bite hits, as a share of the animal's own health. 0.25 = a quarter, so a 20 hp boar bites for 5 and a big animal bites harder." },
            { "biteMin","A bite never hits softer than this." },
            { "biteMax","A bite never hits harder than this. 0 = no limit." },
        };

        /// <summary>
        /// Which effect keys each mutation id exposes on its settings page, in page order. A key
        /// missing from that mutation's effects, or null there, gets no entry. "tint" and keys
        /// ending in "Colour" become one hex entry built from their R/G/B values. A mutation id
        /// with no list here still gets Enabled, Weight and Loot multiplier, but no effect entries.
        /// </summary>
        static readonly Dictionary<string, string[]> Tunable = new Dictionary<string, string[]>
        {
            { "giant",       new[]{ "scale","health","damage","moveSpeed","attackSpeed" } },
            { "tiny",        new[]{ "scale","health","damage","moveSpeed","attackSpeed" } },
            { "small",       new[]{ "scale","health","damage","moveSpeed","attackSpeed" } },
            { "large",       new[]{ "scale","health","damage","moveSpeed","attackSpeed" } },
            { "diplomat",    new[]{ "noticeRadius" } },
            { "mannequin",   new[]{ "comfort","allowSleep" } },
            { "immortal",    new[]{ "scale","health","damage","moveSpeed","ambientLook","ambientColour" } },
            { "vampiric",    new[]{ "lifesteal","elderLifesteal","ancientLifesteal","daylightBurnPctMaxHpPerSec","seekShelter","shelterRadius","elderChance","ambientLook","ambientColour" } },
            { "friendly",    new[]{ "ambientLook","ambientColour" } },
            { "relentless",  new[]{ "moveSpeed","ambientLook","ambientColour" } },
            { "undying",     new[]{ "oozerHpPctOfBase","oozerStartHpPct","oozerMinHp","oozerGraceSec","oozerSizeFit","regenPctPerSec","regenDelaySec","tint","ambientLook","ambientColour" } },
            { "moronic",     new[]{ "searchRadius","excludeTamed","ambientLook","ambientColour" } },
            { "all_consuming",new[]{ "maxConsumed","lootPerMeal","gainHpRatio","gainDamageRatio","mealCap","excludeTamed","eatOwnFaction","digestSeconds","preyRadius","maxPursuitDistance" } },
            { "impregnator", new[]{ "gestationSec","maxStacks","friendlyOffspringChance","loyalOffspringChance","sicknessAtStacks","sicknessChance","childfreeDurationSec","frenzyDurationSec" } },
            { "mother",      new[]{ "calves","twinChance","pregnancyChance","maxCalves","maxNearby","ambientLook","ambientColour","exodiaColour" } },
            { "golden",      new[]{ "coins","coinsMeadows","coinsBlackForest","coinsSwamp","coinsMountain","coinsPlains","coinsMistlands","coinsAshLands","coinsDeepNorth",
                                    "gemsMeadows","gemsBlackForest","gemsSwamp","gemsMountain","gemsPlains","gemsMistlands","gemsAshLands","gemsDeepNorth",
                                    "gemMin","gemMax","vanishSeconds","vanishDistance","spotDistance","spotConeDegrees","wallsBlock","startleSeconds","driftAfterSeconds","revealDistance",
                                    "vanishMessage","bodyGlow","fleeSpeed" } },
            { "shedding",    new[]{ "intervalSec","amount","drops" } },
            { "alpha",       new[]{ "herdRadius","herdMax","callCooldown","rallySeconds","leash","rallyBiteBonus","ambientLook","ambientColour" } },
            { "drenching",   new[]{ "auraRadius","sizeScaling","wetSeconds","poisonDamage","auraVisual","auraOpacity","tint","ambientLook" } },
            { "elemental",   new[]{ "fireScale","fireScares","fireWarms","fireSound","healShare","freezeSeconds","slowHoldSeconds","debuffSeconds","burnDamage","shockDamage" } },
            { "radiating",   new[]{ "auraRadius","sizeScaling","attackScalingMultiplier","edgeDamage","tickSeconds","auraVisual","auraBrightness","tint" } },
            { "volatile",    new[]{ "periodSec","chargeSparks","chargeSound","blastSound","damageRatio","maxHealthShare","blastRadius","sizeScaling","vfxScale","vfxOpacity","tint","ambientLook", "chargeColour" } },
            { "glass_cannon",new[]{ "health","oneShotBosses","spareFullHealth","blowMeadows","blowBlackForest","blowSwamp","glowIntensity","tint" } },
            { "rabid",       new[]{ "chaseRadius","windupSeconds","parryStunSeconds","chargeSeconds","restSeconds","loseSeconds","biteHealthShare","biteMin","biteMax","companionAggroRange" } },
        };

        // Ranges for float entries; keys not listed fall back on their suffix (see FloatDesc).
        static readonly Dictionary<string, float[]> FloatRanges = new Dictionary<string, float[]>
        {
            { "vfxScale",new[]{0.05f,5f} },
            { "sizeScaling",new[]{0f,1f} },
            { "vfxOpacity",new[]{0f,1f} },
            { "elderChance",new[]{0f,1f} },
            { "shelterRadius",new[]{4f,34f} },
            { "oozerStartHpPct",new[]{0.01f,0.95f} },
            { "oozerMinHp",new[]{1f,1000f} },
            { "oozerGraceSec",new[]{0f,5f} },
            { "lootPerMeal",new[]{0f,2f} },
            { "wetSeconds",new[]{0f,3600f} },
            { "fireScale",new[]{0.1f,3f} },
            { "healShare",new[]{0f,1f} },
            { "fireScares",new[]{0f,1f} },
            { "fireWarms",new[]{0f,1f} },
            { "fireSound",new[]{0f,1f} },
            { "chargeSound",new[]{0f,1f} },
            { "blastSound",new[]{0f,1f} },
            { "auraOpacity",new[]{0f,1f} },
            { "auraBrightness",new[]{0f,1f} },
            { "freezeSeconds",new[]{0f,5f} },
            { "slowHoldSeconds",new[]{0f,5f} },
            { "debuffSeconds",new[]{0.5f,5f} },
            { "parryStunSeconds",new[]{0f,5f} },
            { "windupSeconds",new[]{0f,3600f} },
            { "chargeSeconds",new[]{0f,3600f} },
            { "loseSeconds",new[]{0f,3600f} },
            { "digestSeconds",new[]{0f,3600f} },
            { "maxPursuitDistance",new[]{0f,500f} },
            { "companionAggroRange",new[]{0f,500f} },
            { "vanishSeconds",new[]{0f,3600f} },
            { "vanishDistance",new[]{0f,150f} },
            { "daylightBurnPctMaxHpPerSec",new[]{0f,1f} },
            { "mealCap",new[]{0f,10f} },
            { "biteHealthShare",new[]{0f,5f} },
            { "biteMin",new[]{0f,100f} },
            { "biteMax",new[]{0f,1000f} },
            { "sicknessChance",new[]{0f,1f} },
            { "friendlyOffspringChance",new[]{0f,1f} },
            { "loyalOffspringChance",new[]{0f,1f} },
            { "blowMeadows",new[]{0.05f,1f} },
            { "blowBlackForest",new[]{0.05f,1f} },
            { "blowSwamp",new[]{0.05f,1f} },
            { "glowIntensity",new[]{0f,3f} },
            { "twinChance",new[]{0f,1f} },
            { "damageRatio",new[]{0f,20f} },
            { "maxHealthShare",new[]{0f,1f} },
            { "spotDistance",new[]{1f,100f} },
            { "oozerSizeFit",new[]{0f,1f} },
            { "bodyGlow",new[]{0f,1f} },
            { "spotConeDegrees",new[]{5f,180f} },
            { "startleSeconds",new[]{0f,3f} },
            { "driftAfterSeconds",new[]{0f,600f} },
            { "pregnancyChance",new[]{0f,1f} },
            { "regenPctPerSec",new[]{0f,1f} },
            { "scale",new[]{0.1f,10f} },
            { "moveSpeed",new[]{0.1f,10f} },
            { "attackSpeed",new[]{0.1f,10f} },
            { "health",new[]{0.05f,100f} },
            { "damage",new[]{0.05f,100f} },
        };

        /// <summary>
        /// Per-mutation help keyed "mutationId.effectKey", used where a shared key means something
        /// different on one page. For example, radiating.auraRadius describes a damaging wave,
        /// while drenching.auraRadius describes the soaking mist. The key is built by plain
        /// concatenation, so the mutation id must match the id used in Tunable exactly, underscores
        /// included (all_consuming).
        /// </summary>
        static readonly Dictionary<string, string> HelpFor = new Dictionary<string, string>
        {
            { "drenching.auraRadius", "How close (metres) a player has to be to be soaked by the mist (Wet, or the element's debuff, or poison for a Poison Drenching), for a creature about the size of a Boar. Bigger creatures reach a little further and smaller ones a little less (see Size scaling)." },
            { "radiating.auraRadius", "How far out (metres) the damaging wave reaches from the creature, for a creature about the size of a Boar. Bigger creatures reach a little further and smaller ones a little less (see Size scaling). Anything of another faction inside it is hurt." },
            { "drenching.auraVisual", "On: show the blue mist around a Drenching mob. Off: no mist is drawn (the look only; the soaking works either way)." },
            { "radiating.auraVisual", "On: draw the ring and wave of a Radiating mob. Off: nothing is drawn (the look only; the damage works either way, so players cannot see its reach)." },
            { "moronic.excludeTamed", "On: a Moronic creature never attacks tamed creatures (it keeps to wild ones and players)." },
            { "all_consuming.excludeTamed", "On: an All-consuming creature never eats tamed creatures." },
            { "glass_cannon.health", "Its absolute hit points (not a multiplier): 1 by default, so almost anything kills it." },
            { "friendly.ambientLook", "On: a few soft hearts rise from a Friendly mob when you are within about 14 m (see \"Ambient looks\" in the Display settings). Looks only." },
            { "vampiric.ambientLook", "On: when a Vampiric mob heals from a bite, a short stream of dark-red motes runs from the victim to it. Nothing is drawn while it is idle. Looks only." },
            { "relentless.ambientLook", "On: a Relentless mob kicks up a little dust behind it while it runs. Looks only." },
            { "immortal.ambientLook", "On: a low, thin violet mist round an Ancient Vampire's feet. Looks only." },
            { "volatile.ambientLook", "On: a Volatile mob has a few embers and a faint glow before it is hit, brightening as the charge runs down (the wind-up itself is \"Charging sparks\"). Looks only." },
            { "drenching.ambientLook", "On: water drips from a Drenching mob (the mist round it is \"Aura visual\"). Looks only." },
            { "undying.ambientLook", "On: a faint pale wisp drifts off an Undying mob. Looks only." },
            { "moronic.ambientLook", "On: a few small stars circle over a Moronic mob's head. Looks only." },
            { "alpha.ambientLook", "On: a ring spreads over the ground out to the herd's reach when an Alpha calls its herd. Nothing is drawn otherwise. Looks only." },
            { "mother.ambientLook", "On: a Mother glows for the last 5 seconds before a calf is born (a warning you can act on), and hearts rise when one is. Looks only." },
            { "immortal.health", "Health multiplier for an Ancient Vampire (the Immortal mutation)." },
        };

        // A mutation's own text for the key first, then the generic text for the key.
        static string HelpText(string mid, string key)
        {
            string specific;
            // Example: ("glass_cannon", "health") finds "glass_cannon.health" and returns its
            // absolute-hit-points text. ("giant", "health") misses this table and falls through to
            // Help["health"].
            if (HelpFor.TryGetValue(mid + "." + key, out specific))
                return specific;
            string generic;
            // A key in neither table still gets an entry, with this placeholder as its only help.
            return Help.TryGetValue(key, out generic) ? generic : "Tuning value.";
        }

        /// <summary>
        /// A plain description with no accepted range and no tags. Binder.Add still wraps its text
        /// before binding.
        /// </summary>
        static ConfigDescription D(string text)
        {
            return new ConfigDescription(text);
        }
        /// <summary>
        /// Picks the accepted range for an entry whose JSON value became a float. Int, bool and
        /// string entries never come here, so an integer value such as maxStacks is bound with no
        /// range at all. The order is: the key's own listed range, then a range by name suffix,
        /// then no range.
        /// </summary>
        static ConfigDescription FloatDesc(string key, string help)
        {
            float[] range;
            // A listed range wins over the suffix rule. For example, "oozerGraceSec" gets 0..5,
            // not the 0.1..3600 its "sec" ending would give.
            if (FloatRanges.TryGetValue(key, out range))
                return new ConfigDescription(help, new AcceptableValueRange<float>(range[0], range[1]));
            // Lower-casing lets camel-case endings match. "regenDelaySec" becomes "regendelaysec",
            // ends with "sec", and gets 0.1..3600, so 0 is rejected for it.
            string k = key.ToLowerInvariant();
            // "restSeconds" and "rallySeconds" match here. Both suffixes are needed, because
            // "seconds" does not end in "sec".
            if (k.EndsWith("sec") || k.EndsWith("seconds"))
                return new ConfigDescription(help, new AcceptableValueRange<float>(0.1f, 3600f));
            // For example, "herdRadius" gets 0.5..500. A listed key such as "vanishDistance"
            // keeps its own 0..150.
            if (k.EndsWith("radius") || k.EndsWith("range") || k.EndsWith("distance"))
                return new ConfigDescription(help, new AcceptableValueRange<float>(0.5f, 500f));
            // Anything else is unbounded. For example, "callCooldown", "leash" and
            // "rallyBiteBonus" match neither a listed key nor a suffix.
            return D(help);
        }

        // Settings screen names for the biome keys.
        static string BiomeLabel(string biome)
        {
            // Only the page titles use these labels. The setters still index the config by the
            // game's spelling ("BlackForest"), and any other name, including a biome the config
            // adds, is shown as written.
            switch (biome)
            {
                case "BlackForest": return "Black Forest";
                case "AshLands": return "Ash Lands";
                case "DeepNorth": return "Deep North";
                default: return biome;
            }
        }

        // Break over-long help at spaces. Long single-line tooltips run off the edge of BepInEx's window
        // (it has no horizontal scrollbar).
        public static string Wrap(string text, int width = 100)
        {
            // Null, empty, and text no longer than the width come back untouched, so short help
            // keeps its exact characters.
            if (string.IsNullOrEmpty(text) || text.Length <= width)
                return text;
            StringBuilder sb = new StringBuilder();
            // A newline already in the text is kept as a paragraph break. Each paragraph is
            // wrapped on its own, with the column count reset to 0.
            foreach (string paragraph in text.Split('\n'))
            {
                int line = 0;
                // A separator goes before every paragraph except the first. An empty first
                // paragraph leaves sb empty, so a leading newline in the text adds nothing.
                if (sb.Length > 0)
                    sb.Append('\n');
                foreach (string word in paragraph.Split(' '))
                {
                    // Greedy fill. A word starts a new line when the column plus a space plus the
                    // word would pass the width. A word longer than the width is never split and
                    // sits alone past the limit. At width 10, "aaaa bbbb cccc" gives "aaaa"
                    // (column 4), then 4+1+4=9 fits, so " bbbb" (column 9), then 9+1+4=14 does
                    // not, so cccc starts a new line.
                    if (line > 0 && line + 1 + word.Length > width)
                    {
                        // The newline takes the place of the space, so no line ends with a
                        // trailing blank.
                        sb.Append('\n');
                        line = 0;
                    }
                    else if (line > 0)
                    {
                        // The space counts toward the column, which is why the test above adds 1.
                        sb.Append(' ');
                        line++;
                    }
                    sb.Append(word);
                    // The first word of a line is appended even if it alone passes the width.
                    line += word.Length;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the description with wrapped text and the same accepted values and tags, so a
        /// range or the advanced flag survives the wrapping. A null description stays null.
        /// </summary>
        public static ConfigDescription Wrapped(ConfigDescription d)
        {
            return d == null ? null : new ConfigDescription(Wrap(d.Description), d.AcceptableValues, d.Tags);
        }

        /// <summary>
        /// Tags the entry with ConfigurationManagerAttributes.IsAdvanced set, so a settings manager
        /// that reads that tag lists it as advanced. Only the combo-name entries use it.
        /// </summary>
        static ConfigDescription Adv(string text)
        {
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdvanced = true });
        }
        /// <summary>
        /// A 0..1 range for chances and fractions. It is attached to float entries only.
        /// </summary>
        static ConfigDescription Range01(string text)
        {
            return new ConfigDescription(text, new AcceptableValueRange<float>(0f, 1f));
        }

        // Returns the bound list; each entry copies the current setting into the freshly parsed default.
        public static List<Action<MutationConfig>> Bind(ConfigFile f, MutationConfig d)
        {
            // One Binder per Bind call. Each Add appends one closure to its Apply list, and Build
            // replays that list in exactly this call order.
            Binder bind = new Binder(f);

            // spawnChance
            bind.Add(SecSpawnChance, "Chance multiplier", d.spawnChance.chanceMultiplier, new ConfigDescription("A big dial for how many mobs mutate. 1 = normal, 0.5 = half as many, 2 = twice as many. It only changes the first mutation, not extra mutations or Ancient Vampires.", new AcceptableValueRange<float>(0f, 5f)),
                (m, v) => m.spawnChance.chanceMultiplier = v);
            bind.Add(SecSpawnChance, "Immortal chance", d.spawnChance.immortalChance, Range01("How likely any mob is to be an Ancient Vampire. 0.001 = 1 in 1000, 0 = never. It can still pick up other mutations after."),
                (m, v) => m.spawnChance.immortalChance = v);
            bind.Add(SecSpawnChance, "Golden chance", d.spawnChance.goldenChance, Range01("How likely any normal mob is to be Golden (a rare gold creature that runs away and drops coins). 0.002 = 1 in 500, 0 = never. It never counts toward the mutation limit and is not rolled for raid or summoned mobs."),
                (m, v) => m.spawnChance.goldenChance = v);
            bind.Add(SecSpawnChance, "Size chance", d.spawnChance.sizeChance, Range01("When a mob's first mutation is not a size, how likely it is to also get a size (Giant, Large, Small or Tiny) on top. 0.5 = half the time. A size can also be the first mutation itself. A size counts as a mutation toward the limit."),
                (m, v) => m.spawnChance.sizeChance = v);
            // A free string with no validation. Per its own help, an empty value means no waiting
            // for a world event.
            bind.Add(SecSpawnChance, "Ancient Vampire - appears after", d.spawnChance.immortalAfterKey, D("Ancient Vampires wait until this world event has happened. defeated_bonemass = after Bonemass is beaten (when you can make Allblack). Leave empty to let them appear from the start."),
                (m, v) => m.spawnChance.immortalAfterKey = v);
            // ex and cap supply default values only. Every setter reaches through m.spawnChance,
            // so the values land in the config Build parses, never in d.
            var ex = d.spawnChance.extraMutation;
            // An int entry, so BepInEx limits it to 1..10 rather than a float range.
            bind.Add(SecSpawnChance, "Extra mutations - max total", ex.maxTotal, new ConfigDescription("The most mutations one mob can ever have, sizes (Giant, Large, Small, Tiny) included: a size takes one of these slots. Each biome's own \"Most mutations\" does not count sizes, so a size comes on top of that limit but never past this total. Bigger = more chances of wild stacks.", new AcceptableValueRange<int>(1, 10)),
                (m, v) => m.spawnChance.extraMutation.maxTotal = v);
            var cap = d.spawnChance.mutationCap;
            bind.Add(SecSpawnChance, "Mutation limit - by biome", cap.byBiome, D("On: a natural roll can give at most the number set under each biome's \"Most mutations\" (1 in the Meadows, one more per biome up, 5 from the Plains). A size (Giant, Large, Small, Tiny) does not count toward this limit, so a Meadows mob can still be a Giant Vampiric. Off: only \"Extra mutations - max total\" limits. Creatures that already have more (bred, spawned with mw_spawn) keep them."),
                (m, v) => m.spawnChance.mutationCap.byBiome = v);
            bind.Add(SecSpawnChance, "Mutation limit - follow boss progress", cap.followProgress, D("On: a biome's limit only applies once the world has got that far: 1 mutation with no boss down, one more for each boss in the list below that has been defeated (by anyone in the world). So a Mountain mob stays at 3 until Bonemass is down. Off: the biome limit alone."),
                (m, v) => m.spawnChance.mutationCap.followProgress = v);
            // A list shown as one comma-separated string. Csv joins with ", ", and Split breaks on
            // commas, trims each piece and drops blanks. So "defeated_eikthyr, ,defeated_gdking"
            // comes back as two keys, and a null list shows as an empty entry.
            bind.Add(SecSpawnChance, "Mutation limit - boss keys", Csv(cap.bossKeys), D("The world events that raise the progress limit by one each, in order. Comma separated. Default: Eikthyr, the Elder, Bonemass and Moder (defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon)."),
                (m, v) => m.spawnChance.mutationCap.bossKeys = Split(v));
            bind.Add(SecSpawnChance, "Raid and summoned mobs - chance multiplier", d.spawnChance.eventChanceMultiplier, new ConfigDescription("Like the big dial above, but only for raid mobs and mobs that other creatures summon. 1 = same as everyone, 0 = never, 2 = twice as likely. Does nothing if they are switched off in 02 - Who can mutate.", new AcceptableValueRange<float>(0f, 5f)),
                (m, v) => m.spawnChance.eventChanceMultiplier = v);

            // spawnChance.biomeChance / extraMutation.biomeChance: one entry per biome, in the game's
            // own flow order, then any the config has that this list doesn't.
            string[] order = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };
            // Known biomes keep the game's order and are kept if either chance table names them.
            // Example: a config with Swamp and Meadows gives [Meadows, Swamp], whatever order the
            // tables hold them in.
            List<string> biomes = order.Where(x => d.spawnChance.biomeChance.ContainsKey(x) || ex.biomeChance.ContainsKey(x)).ToList();
            // Biome names outside the fixed order follow, once each (Distinct), in the order the
            // two key collections yield them.
            biomes.AddRange(d.spawnChance.biomeChance.Keys.Concat(ex.biomeChance.Keys).Distinct().Where(x => !order.Contains(x)));
            for (int i = 0; i < biomes.Count; i++)
            {
                // A per-iteration copy, so each closure below writes to its own biome rather than
                // to the loop index's last value.
                string name = biomes[i];
                // The page letter comes from the list position: i=0 gives "01b - Biome: Meadows",
                // and i=1 with Black Forest present gives "01c - Biome: Black Forest". BepInEx
                // keys entries by section and name, so a biome added to or dropped from the config
                // re-letters every later page.
                string sec = SecBiomes + (char)('b' + i) + " - Biome: " + BiomeLabel(name);
                // A row appears only where the default config has a value for that biome. A biome
                // present only in the extra-mutation table gets only that row.
                if (d.spawnChance.biomeChance.ContainsKey(name))
                    bind.Add(sec, "Chance of a mutation", d.spawnChance.biomeChance[name], Range01("How likely a mob is to spawn mutated here. 0.3 = 3 in 10, 1 = always, 0 = never."),
                        (m, v) => m.spawnChance.biomeChance[name] = v);
                // The setter goes through extraMutation on m, the same table ex points at in d.
                if (ex.biomeChance.ContainsKey(name))
                    bind.Add(sec, "Chance of extra mutations", ex.biomeChance[name], Range01("After a mob mutates, how likely it is to get another one (and another...). 0.1 = 1 in 10."),
                        (m, v) => m.spawnChance.extraMutation.biomeChance[name] = v);
                // Per biome limit, kept next to the chance.
                if (cap.maxByBiome.ContainsKey(name))
                    bind.Add(sec, "Most mutations", cap.maxByBiome[name], new ConfigDescription("The most mutations a natural roll can give here, sizes not counted (see \"Mutation limit\" in 01 - Spawn chance; a boss that is still alive can hold it lower).", new AcceptableValueRange<int>(1, 10)),
                        (m, v) => m.spawnChance.mutationCap.maxByBiome[name] = v);
                bool allowed;
                // With no per-biome entry, the default shown is the "any other biome" value. The
                // setter then always writes a value under this biome's name, so after Build each
                // listed biome has its own setting.
                if (!d.spawnChance.mobKillersAllowed.TryGetValue(name, out allowed))
                    allowed = d.spawnChance.mobKillersAllowedElsewhere;
                bind.Add(sec, "Creature-killing mutations allowed", allowed, D("Off: the mutations that make mobs kill other creatures (All-consuming, Moronic; see \"Creature-killing mutations\" in 01 - Spawn chance) are never rolled here, so the animals you hunt are not thinned out. On: they roll like any other mutation. Off by default in the Meadows."),
                    (m, v) => m.spawnChance.mobKillersAllowed[name] = v);
            }

            // the page for every biome not listed above
            string anySec = SecBiomes + (char)('b' + biomes.Count) + " - Biome: Any other";
            // These four rows mirror the per-biome rows, but target the config's fallback fields
            // for biomes not listed.
            bind.Add(anySec, "Chance of a mutation", d.spawnChance.defaultChance, Range01("How likely a mob is to spawn mutated in any biome not listed above. 0.3 = 3 in 10."),
                (m, v) => m.spawnChance.defaultChance = v);
            bind.Add(anySec, "Chance of extra mutations", ex.chance, Range01("How likely a mutated mob is to get another mutation in any biome not listed above."),
                (m, v) => m.spawnChance.extraMutation.chance = v);
            bind.Add(anySec, "Most mutations", cap.maxElsewhere, new ConfigDescription("The most mutations a natural roll can give in any biome not listed above.", new AcceptableValueRange<int>(1, 10)),
                (m, v) => m.spawnChance.mutationCap.maxElsewhere = v);
            bind.Add(anySec, "Creature-killing mutations allowed", d.spawnChance.mobKillersAllowedElsewhere, D("Whether the mutations that make mobs kill other creatures (All-consuming, Moronic) can be rolled in any biome not listed above."),
                (m, v) => m.spawnChance.mobKillersAllowedElsewhere = v);

            // 02 who can mutate
            bind.Add(SecWho, "Exclude bosses", d.eligibility.excludeBosses, D("Bosses never mutate."), (m, v) => m.eligibility.excludeBosses = v);
            bind.Add(SecWho, "Exclude tamed", d.eligibility.excludeTamed, D("Tamed creatures never mutate."), (m, v) => m.eligibility.excludeTamed = v);
            bind.Add(SecWho, "Exclude raid and summoned mobs", d.eligibility.excludeSummonedAndEventMobs, D("On: mobs from raids/events and mobs summoned by other creatures never mutate. Off: they roll like any other mob, or at their own rate (see \"Raid and summoned mobs\" in 01 - Spawn chance)."),
                (m, v) => m.eligibility.excludeSummonedAndEventMobs = v);
            bind.Add(SecWho, "Exclude passive creatures", d.eligibility.excludePassive, D("On: passive animals (deer, hens, boars... see \"Passive creatures\" below) never mutate. Off: they roll like any other mob. Rabid only rolls on passive animals, so with this on it can only come from breeding."),
                (m, v) => m.eligibility.excludePassive = v);
            bind.Add(SecWho, "Exclude minibosses", d.eligibility.excludeMinibosses, D("On (default): the creatures listed under \"Minibosses\" below never mutate. Off: they roll like any other mob."),
                (m, v) => m.eligibility.excludeMinibosses = v);
            bind.Add(SecWho, "Exclude Epic Loot bounty creatures", d.eligibility.excludeEpicLootBounties, D("On (default): the targets and escorts of Epic Loot bounties never mutate, so a bounty is the fight Epic Loot designed. Off: they roll like any other mob. Does nothing without Epic Loot."),
                (m, v) => m.eligibility.excludeEpicLootBounties = v);
            // Prefab-name lists use the same Csv/Split round trip as the boss keys, so spacing
            // after commas is not kept.
            bind.Add(SecWho, "Minibosses", Csv(d.mobOverrides.miniboss), D("Prefab names counted as minibosses (Hildir's and Bogwitch's challenge creatures...). They never mutate while \"Exclude minibosses\" is on. Comma separated."),
                (m, v) => m.mobOverrides.miniboss = Split(v));
            // Split cuts only on commas, so each "Parent:Piece" pair stays one string. Whatever
            // reads mobOverrides parses the colon.
            bind.Add(SecWho, "Creatures that split on death", Csv(d.mobOverrides.splitsInto), D("Parent:Piece prefab pairs (BlobElite:Blob). The pieces a creature splits into keep its mutations, except Mimic, Mother, Friendly, Rabid, Undying, Impregnator and the Ancient Vampire. Comma separated."),
                (m, v) => m.mobOverrides.splitsInto = Split(v));
            bind.Add(SecWho, "Passive creatures", Csv(d.mobOverrides.passive), D("Prefab names treated as passive (can roll Rabid). Comma separated."),
                (m, v) => m.mobOverrides.passive = Split(v));
            bind.Add(SecWho, "Hostile creatures", Csv(d.mobOverrides.hostile), D("Prefab names forced to count as hostile. Comma separated."),
                (m, v) => m.mobOverrides.hostile = Split(v));
            // Which element belongs to a creature that already has one (a Surtling is fire, a Hatchling
            // frost...); the Elemental mutation then gives it one of the other four.
            bind.Add(SecWho, "Creatures with a base element", Csv(d.mobOverrides.elemental), D("Prefab:element pairs for creatures that already have an element (Surtling:fire, Hatchling:frost, Ghost:spirit...). With the Elemental mutation they take one of the other four elements; any other creature takes any of the five. Elements: fire, frost, lightning, poison, spirit. Comma separated."),
                (m, v) => m.mobOverrides.elemental = Split(v));
            bind.Add(SecWho, "Ranged creatures", Csv(d.mobOverrides.ranged), D("Prefab names forced to count as ranged (can't roll Glass Cannon). Comma separated."),
                (m, v) => m.mobOverrides.ranged = Split(v));
            bind.Add(SecWho, "Never mutate", Csv(d.mobOverrides.neverMutate), D("Prefab names that never mutate. Comma separated."),
                (m, v) => m.mobOverrides.neverMutate = Split(v));

            // 03 loot
            bind.Add(SecLoot, "Passive variant multiplier", d.loot.passiveVariantMultiplier, new ConfigDescription("A Friendly or Mannequin mob (the passive variants) drops this fraction of its loot (0.5 = half; applies once). Each mutation's own loot multiplier is in its \"Mutation - ...\" section.", new AcceptableValueRange<float>(0f, 20f)),
                (m, v) => m.loot.passiveVariantMultiplier = v);
            bind.Add(SecLoot, "Young loot multiplier", d.loot.youngMultiplier, new ConfigDescription("How much loot young creatures drop (calves from Mothers, Impregnator babies, Young group members). 0.5 = half, 1 = full, 0 = none.", new AcceptableValueRange<float>(0f, 20f)),
                (m, v) => m.loot.youngMultiplier = v);
            // Off (the default): only the drops the game itself multiplies for a starred creature (meat,
            // hide, ore...) are scaled, trophies are not. On: every drop is scaled.
            bind.Add(SecLoot, "Scale trophies and fixed drops", d.loot.scaleFixedDrops, D("Off (default): like the game's own stars, the loot multipliers only scale the drops the game itself multiplies for a starred creature; trophies and other fixed drops stay as the game rolled them (a Giant drops more meat, not more trophies). On: every drop is scaled, trophies included."),
                (m, v) => m.loot.scaleFixedDrops = v);
            // Epic Loot's drops follow the creature's loot multiplier through its own chance (more than 1
            // = an extra roll, a share of one = chance; less for a Young or Friendly mob) instead of
            // multiplying the item. This toggle turns that off.
            bind.Add(SecLoot, "Apply loot multipliers to Epic Loot", d.loot.scaleEpicLoot, D("On (default): with Epic Loot installed, its drops follow the same multiplier as the vanilla drops: a mob that drops 2x loot gets an extra Epic Loot roll, 1.25x gives a 25% chance of one, and a Young or Friendly mob (below 1x) skips that share of its Epic Loot rolls. Off: Epic Loot's drops are not touched (an Undying mob's Oozer body still never rolls them)."),
                (m, v) => m.loot.scaleEpicLoot = v);

            // 04 offspring
            bind.Add(SecOffspring, "Pass on Ancient Vampire", d.offspring.passOnAncientVampire, D("Off (default): the Ancient Vampire is a rare title won at spawn and young are never born with it (they keep the other mutations), so a Mother or Impregnator can't breed a cluster of mobs that only Allblack can kill. On: it can be inherited."),
                (m, v) => m.offspring.passOnAncientVampire = v);
            bind.Add(SecOffspring, "Pass on Elder", d.offspring.passOnElder, D("Off (default): young of an Elder Vampiric are Vampiric but roll Elder like any other mob, so breeding Elders (a Mother, an Impregnator, a tame pair) can't farm Allblack Blood. On: Elder parents give Elder young."),
                (m, v) => m.offspring.passOnElder = v);
            bind.Add(SecOffspring, "Use vanilla calves", d.offspring.useVanillaCalves, D("Where the game has a young form of the mob (Boar piglet, Wolf cub, Lox calf), a PASSIVE birth (Friendly or Mannequin, not Loyal) is born as that and grows up with the game's own timer. Every other birth (wild, or a Loyal companion's) is the adult shown small, because the game's young form can't fight or follow: it acts like its parent. Off: every birth uses the newborn fraction above."),
                (m, v) => m.offspring.useVanillaCalves = v);
            // Bound with a plain description, so no range limits the grow-up time.
            bind.Add(SecOffspring, "Grow-up time (seconds)", d.offspring.growUpSec, D("How long a Young mob takes to climb from Tiny to its grown-up size and stats, passing through every size step (Small, normal, Large...) on the way."),
                (m, v) => m.offspring.growUpSec = v);
            bind.Add(SecOffspring, "Bonus mutation roll", d.offspring.bonusMutationRoll, D("Offspring can roll extra mutations on top of the ones they inherit."), (m, v) => m.offspring.bonusMutationRoll = v);

            // 11 young and aged groups
            bind.Add(SecGroups, "Groups can have a calf or an Aged one", d.ageGroups.enabled, D("When this many creatures of one kind spawn close together (a camp, a herd), one of them can be Young (small and weak, grows up) or an Aged one (smaller and weaker)."),
                (m, v) => m.ageGroups.enabled = v);
            // An int entry limited to 2..20, so a group always needs at least two creatures of a
            // kind.
            bind.Add(SecGroups, "Group size", d.ageGroups.groupSize, new ConfigDescription("How many of one kind close together make a group.", new AcceptableValueRange<int>(2, 20)),
                (m, v) => m.ageGroups.groupSize = v);
            bind.Add(SecGroups, "Calf chance", d.ageGroups.calfChance, Range01("Chance (0 to 1), per group, that one of them is Young. It grows up over the grow-up time (see 04 - Offspring)."),
                (m, v) => m.ageGroups.calfChance = v);
            bind.Add(SecGroups, "Aged chance", d.ageGroups.ancientChance, Range01("Chance (0 to 1), per group, that one of them is Aged. A Vampiric is never Aged (it stays regular). Not the same as the Ancient Vampire mutation: see \"Immortal chance\" in 01 - Spawn chance."),
                (m, v) => m.ageGroups.ancientChance = v);
            bind.Add(SecGroups, "Aged size, health and damage", d.ageGroups.ancientMultiplier, new ConfigDescription("An Aged mob's size, health and damage as a fraction of normal (0.8 = 80%).", new AcceptableValueRange<float>(0.1f, 5f)),
                (m, v) => m.ageGroups.ancientMultiplier = v);

            // 10 loyal breeding
            bind.Add(SecLoyal, "Loyal companions can breed", d.loyalBreeding.enabled, D("Feed a Loyal companion its breeding food (see the README) and two of the same kind that are both in the mood make a baby that is Loyal too."), (m, v) => m.loyalBreeding.enabled = v);
            // Breeding timers carry float ranges. Pregnancy time and cooldown allow 0, but the
            // mood time starts at 5 seconds.
            bind.Add(SecLoyal, "In the mood for (seconds)", d.loyalBreeding.loveSeconds, new ConfigDescription("How long a fed companion waits for a partner.", new AcceptableValueRange<float>(5f, 3600f)), (m, v) => m.loyalBreeding.loveSeconds = v);
            bind.Add(SecLoyal, "Pregnancy time (seconds)", d.loyalBreeding.gestationSeconds, new ConfigDescription("From the two meeting to the baby being born.", new AcceptableValueRange<float>(0f, 86400f)), (m, v) => m.loyalBreeding.gestationSeconds = v);
            bind.Add(SecLoyal, "Cooldown (seconds)", d.loyalBreeding.cooldownSeconds, new ConfigDescription("After the birth, before either parent can breed again.", new AcceptableValueRange<float>(0f, 86400f)), (m, v) => m.loyalBreeding.cooldownSeconds = v);
            // An int range of 0..100, where 0 means no limit, as the help says.
            bind.Add(SecLoyal, "Most companions of a kind nearby", d.loyalBreeding.maxNearby, new ConfigDescription("Breeding stops while this many of your companions of the same kind (young ones and ones expecting a baby included) are within the radius below, and starts again when there is room. Nothing is removed. 0 = no limit.", new AcceptableValueRange<int>(0, 100)),
                (m, v) => m.loyalBreeding.maxNearby = v);
            bind.Add(SecLoyal, "Population radius (metres)", d.loyalBreeding.populationRadius, new ConfigDescription("How far around a breeding companion the companions above are counted.", new AcceptableValueRange<float>(5f, 500f)),
                (m, v) => m.loyalBreeding.populationRadius = v);

            // 13 first finds
            // Server-side: the first player to meet a combination or a unique creature names it, and each
            // player's Compendium shows it. One small file in BepInEx/config/MutagenicWilds per world.
            bind.Add(SecFirstFinds, "First finds", d.firstFinds.enabled, D("On: the server remembers who first met each mutation, combination and unique creature on this world, and every player's Compendium shows \"First found by ...\" beside it. Kept in a small file next to the server's settings (BepInEx/config/MutagenicWilds/firstfinds), one per world. Off: nothing is recorded or shown."),
                (m, v) => m.firstFinds.enabled = v);
            // Each first-finds switch is a plain bool entry. Their order on the page is the order
            // of these calls.
            bind.Add(SecFirstFinds, "Announce first finds", d.firstFinds.announce, D("On: when someone meets a combination or a unique creature nobody on this world has met before, everyone online gets a short message (at most one every few seconds; several at once become \"... and 2 more\"). Each player can hide these messages for themselves in 12 - Compendium."),
                (m, v) => m.firstFinds.announce = v);
            bind.Add(SecFirstFinds, "Announce single mutations too", d.firstFinds.announceMutations, D("On: a single mutation met for the first time on the world is announced as well. Off (default): only combinations and unique creatures, since a new world turns up many single mutations in its first hours."),
                (m, v) => m.firstFinds.announceMutations = v);

            // 09 allblack
            bind.Add(SecAllblack, "Elder Vampiric drop chance", d.allblack.dropChance, Range01("Chance (0 to 1) that an Elder Vampiric drops Allblack Blood when it dies."), (m, v) => m.allblack.dropChance = v);
            bind.Add(SecAllblack, "Allblack Blood dropped", d.allblack.dropAmount, new ConfigDescription("How many Allblack Blood an Elder Vampiric drops.", new AcceptableValueRange<int>(0, 20)), (m, v) => m.allblack.dropAmount = v);
            bind.Add(SecAllblack, "Harmless Elders drop Blood", d.allblack.harmlessElderDrops, D("Off: a Friendly, Mannequin or Moronic Elder Vampiric drops no Allblack Blood, so the Blood has to be won from a dangerous Elder. On: any Elder drops it."), (m, v) => m.allblack.harmlessElderDrops = v);
            bind.Add(SecAllblack, "Kin Slayer: owner only", d.allblack.kinSlayerOwnerOnly, D("On: only a Loyal companion's owner can kill it with the Kin Slayer. Off: anyone holding one can (in multiplayer, that includes other players' companions)."), (m, v) => m.allblack.kinSlayerOwnerOnly = v);

            // mutations: one section per mutation, carrying every knob the JSON gives it
            foreach (string mid in d.OrderedIds)
            {
                // Definitions come from d in the OrderedIds order, which is also the order of the
                // mutation pages' bindings.
                MutationDef def = d.mutations[mid];
                // The page is named by the mutation's label, but every setter finds the mutation
                // by its id. Renaming a label therefore moves its settings to a new page name
                // without touching the config keys.
                string sec = SecPrefix + def.label;
                // "immortal" is the Ancient Vampire's own chance (01 - Spawn chance), not a pick from the
                // list like the others, so there is no weight to set.
                bind.Add(sec, "Enabled", def.enabled, D("Off: this mutation does not exist. It is never rolled, bred, or given by mw_spawn, and creatures that already have it lose its effects within a second or so (some looks, such as an aura already drawn, may last until the creature is seen again). Turn it back on and they get them back."),
                    (m, v) => m.mutations[mid].enabled = v);
                // Every other mutation gets a 0..1000 int weight.
                if (mid != "immortal")
                    bind.Add(sec, "Weight", def.weight, new ConfigDescription("How often it is picked compared with the others. 0 turns it off.", new AcceptableValueRange<int>(0, 1000)),
                        (m, v) => m.mutations[mid].weight = v);
                // Only these two ids offer the reduced-loot switch. For every other mutation,
                // passiveVariant keeps whatever the parsed text gives it.
                if (mid == "friendly" || mid == "mannequin")
                    bind.Add(sec, "Passive variant (reduced loot)", def.passiveVariant, D("On: a mob with this mutation drops reduced loot (see 03 - Loot)."),
                        (m, v) => m.mutations[mid].passiveVariant = v);
                // A float limited to 0..20. As the help's own example shows, 0 here removes this
                // mutation's share rather than zeroing the whole mob.
                bind.Add(sec, "Loot multiplier", def.lootMultiplier, new ConfigDescription("Loot from a mob with this mutation: 1 = vanilla, 1.5 = half as much again. A mob's mutations add up: each adds its multiplier minus 1 to a base of 1 (two at 1.5 give 2.0), so 0 means this mutation adds no loot of its own (a mob with only this one drops nothing).", new AcceptableValueRange<float>(0f, 20f)),
                    (m, v) => m.mutations[mid].lootMultiplier = v);
                // The entry exists only when the default definition has the flag on, and its
                // default is then true. Turning it off writes false into the parsed config. A
                // mutation whose JSON has it off shows no switch at all.
                if (def.wildLootOnly)
                    bind.Add(sec, "Loot bonus only when wild", true, D("On: the loot multiplier above only applies to wild creatures. A tamed or Loyal one drops without it, so a bonus that pays for a fight can't be farmed from animals a player keeps."),
                        (m, v) => m.mutations[mid].wildLootOnly = v);

                // A mutation without a Tunable list skips this block and keeps its JSON effect
                // values unchanged.
                string[] allowed;
                if (Tunable.TryGetValue(mid, out allowed))
                    foreach (string key in allowed)
                    {
                        // Each closure below keeps its own copy of the effect key.
                        string k = key;
                        // "tint" and anything ending in "Colour" (ambientColour, chargeColour, exodiaColour) -
                        // an RGB group bound as one hex entry
                        if (k == "tint" || k.EndsWith("Colour", StringComparison.Ordinal))
                        {
                            // AddTint binds the colour group only if all three channel values
                            // exist in the effects.
                            AddTint(bind, sec, mid, def, k);
                            // The colour key itself is never also bound as a plain value. Its
                            // R/G/B parts are not listed in Tunable, so they have no entries of
                            // their own.
                            continue;
                        }
                        object val;
                        if (!def.effects.TryGetValue(k, out val) || val == null)
                            continue;   // the mutation's own JSON turns this one off
                        // The help is looked up per mutation, so a shared key can carry
                        // page-specific text (see HelpFor).
                        string help = HelpText(mid, k);
                        // The entry type follows the runtime type of the JSON value: bool stays
                        // bool, string stays string, a whole number (long or int) becomes an int
                        // entry written back as long, and anything else becomes a float entry
                        // written back as double. Example: 3L shows as 3 and returns 3L, and 0.75
                        // shows as 0.75f and returns (double)0.75f. A long outside int's range
                        // makes Convert.ToInt32 throw.
                        if (val is bool)
                            bind.Add(sec, Nice(k), (bool)val, D(help),
                                (m, v) => m.mutations[mid].effects[k] = v);
                        else if (val is string)
                            bind.Add(sec, Nice(k), (string)val, D(help),
                                (m, v) => m.mutations[mid].effects[k] = v);
                        else if (val is long || val is int)
                            bind.Add(sec, Nice(k), Convert.ToInt32(val), D(help),
                                (m, v) => m.mutations[mid].effects[k] = (long)v);
                        else
                            bind.Add(sec, Nice(k), Convert.ToSingle(val, CultureInfo.InvariantCulture), FloatDesc(k, help),
                                (m, v) => m.mutations[mid].effects[k] = (double)v);
                    }
            }

            // combo names
            foreach (KeyValuePair<string, object[]> p in d.pairs.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Copied so each closure writes back to its own pair.
                string key = p.Key;
                // Only element 0, the display name, is bound, and it must be a string. Any further
                // elements of the array are left as parsed.
                bind.Add(SecComboNames, key, (string)p.Value[0],
                    Adv("Name when a mob has exactly these two mutations (also used as part of the name for bigger combinations)."),
                    (m, v) => m.pairs[key][0] = v);
            }
            // Elemental pairs are optional. When the config has none, this page is simply not
            // created.
            if (d.elementalPairs != null)
                foreach (KeyValuePair<string, Dictionary<string, object[]>> byElement in d.elementalPairs.OrderBy(x => x.Key, StringComparer.Ordinal))
                    foreach (KeyValuePair<string, object[]> p in byElement.Value.OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        // The entry name is "element+other". The setter indexes by the same two
                        // keys, so both must exist in the parsed config too.
                        string element = byElement.Key, other = p.Key;
                        bind.Add(SecElementalCombos, element + "+" + other, (string)p.Value[0],
                            Adv("Name of an Elemental creature of this element with this one other mutation (also part of bigger combinations)."),
                            (m, v) => m.elementalPairs[element][other][0] = v);
                    }

            // This list is the argument Build expects.
            return bind.Apply;
        }

        // One hex entry for an RGB group: "tint" (a mutation's look) or any group whose effects use the
        // standard <prefix>R/G/B spelling, e.g. "ambientColour" binds the ambientR/ambientG/ambientB values.
        static void AddTint(Binder bind, string sec, string mid, MutationDef def, string key = "tint")
        {
            // The R/G/B prefix comes from the key: "tint" stays "tint", "ambientColour" gives
            // "ambient", "chargeColour" gives "charge", and "exodiaColour" gives "exodia". The
            // effects are then read as e.g. ambientR, ambientG and ambientB.
            string prefix = key == "tint" ? "tint" : key.Substring(0, key.Length - "Colour".Length);
            // Fixed labels for the four known colour keys. Any other *Colour key is just called
            // "Colour".
            string name = key == "tint" ? "Tint colour" : key == "ambientColour" ? "Look colour" : key == "chargeColour" ? "Charge colour" : key == "exodiaColour" ? "Exodia glow colour" : "Colour";
            object r, g, b;
            // All three channels must be present. If any is missing, no entry is bound and the
            // colour stays as the JSON sets it.
            if (!def.effects.TryGetValue(prefix + "R", out r) || !def.effects.TryGetValue(prefix + "G", out g) || !def.effects.TryGetValue(prefix + "B", out b))
                return;
            // The default hex is built from the parsed floats. The setter compares against it to
            // tell an edit from an untouched value.
            string defHex = ToHex(Convert.ToSingle(r, CultureInfo.InvariantCulture), Convert.ToSingle(g, CultureInfo.InvariantCulture), Convert.ToSingle(b, CultureInfo.InvariantCulture));
            // Help is read with the indexer, so a colour key with no Help entry would throw here
            // instead of falling back to placeholder text.
            bind.Add(sec, name, defHex, D(Help[key]), (m, v) =>
            {
                // only an edit is stored: leaving the hex alone must not clip the RGB to 8-bit
                if (string.Equals((v ?? "").Trim().TrimStart('#'), defHex.TrimStart('#'), StringComparison.OrdinalIgnoreCase))
                    return;
                // Unparsable text leaves the parsed colour as it was. Example: with a default of
                // 1, 0.2, 0 shown as "#FF3300", entering "ff3300" matches and keeps the exact
                // floats, while "#0080FF" stores 0, 128/255 and 1.
                float rv, gv, bv;
                if (!FromHex(v, out rv, out gv, out bv))
                    return;
                // Channels are written as doubles, the same type the numeric effect setters write.
                Dictionary<string, object> e = m.mutations[mid].effects;
                e[prefix + "R"] = (double)rv; e[prefix + "G"] = (double)gv; e[prefix + "B"] = (double)bv;
            });
        }
        /// <summary>
        /// Turns 0..1 channels into #RRGGBB. Each channel is scaled by 255, rounded, and clamped to
        /// 0..255. Example: 1, 0.2, 0 gives FF, 33, 00. A channel of 1.2 gives 306, which clamps to
        /// FF, and a negative channel gives 00.
        /// </summary>
        static string ToHex(float r, float g, float b)
        {
            // Math.Round uses its default midpoint rule. A channel landing exactly on .5 after
            // scaling goes to the even neighbour.
            Func<float, int> c = x => Math.Max(0, Math.Min(255, (int)Math.Round(x * 255f)));
            return "#" + c(r).ToString("X2") + c(g).ToString("X2") + c(b).ToString("X2");
        }
        /// <summary>
        /// Parses #RRGGBB back into 0..1 channels. On any failure it returns false and leaves all
        /// three at 0, which the tint setter treats as "change nothing".
        /// </summary>
        static bool FromHex(string v, out float r, out float g, out float b)
        {
            r = g = b = 0f;
            // Null counts as empty. Surrounding blanks and any number of leading '#' are removed.
            v = (v ?? "").Trim().TrimStart('#');
            // Only the six-digit form is accepted, so a three-digit "#F30" is rejected.
            if (v.Length != 6)
                return false;
            int n;
            // HexNumber accepts hex digits only, so "GG0000" fails here even though it has six
            // characters.
            if (!int.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n))
                return false;
            // Each channel is a byte of the 24-bit number. 0xFF3300 gives 0xFF = 255 for r (1.0),
            // 0x33 = 51 for g (0.2), and 0 for b.
            r = ((n >> 16) & 0xFF) / 255f;
            g = ((n >> 8) & 0xFF) / 255f;
            b = (n & 0xFF) / 255f;
            return true;
        }

        // Parse the default text, layer the BepInEx settings on top, and rebuild.
        public static MutationConfig Build(string defaultText, List<Action<MutationConfig>> apply)
        {
            // A fresh parse each time, so the closures never stack on a config they have already
            // edited.
            MutationConfig m = MutationConfig.FromText(defaultText);
            // Closures run in binding order. Each reads its entry's value at the moment it runs,
            // so a setting changed after Bind is carried into this result.
            foreach (Action<MutationConfig> set in apply)
                set(m);
            // The rebuilt config is returned. The copy the setters wrote into is not handed back.
            return m.Rebuild();
        }

        // "giantMultiplier" -> "Giant multiplier", "damageRatio" -> "Damage ratio"
        static string Nice(string key)
        {
            // Each capital letter becomes a space plus its lower-case form. For example,
            // "daylightBurnPctMaxHpPerSec" becomes "Daylight burn pct max hp per sec". The result
            // is the entry's key in the cfg, so renaming an effect key gives BepInEx a new entry,
            // and a value saved under the old name is not read.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // Only the first character is capitalised. Digits and lower-case letters pass
                // through unchanged.
                if (i == 0)
                    sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c))
                    sb.Append(' ').Append(char.ToLowerInvariant(c));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        static string Csv(List<string> l)
        {
            // A null list shows as an empty entry rather than failing.
            return l == null ? "" : string.Join(", ", l.ToArray());
        }
        static List<string> Split(string s)
        {
            // Null input gives an empty list. Pieces are trimmed and blanks dropped, so ", a,, b "
            // becomes ["a", "b"].
            return (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        // The settings pages' names, each starting with its order number which is its sort key.
        const string SecSpawnChance = "01 - Spawn chance";
        /// <summary>
        /// The biome pages append a letter to this prefix ("01b", "01c", ...). In an ordinal
        /// comparison, "01 - Spawn chance" comes before them, because a space sorts before 'b'.
        /// </summary>
        const string SecBiomes = "01";               // per-biome pages "01b".. in the biome order
        const string SecWho = "02 - Who can mutate";
        const string SecLoot = "03 - Loot";
        const string SecOffspring = "04 - Offspring";
        const string SecGroups = "11 - Young and Aged";  // 11: young and aged groups
        const string SecLoyal = "10 - Loyal breeding";
        const string SecFirstFinds = "13 - First finds";
        const string SecAllblack = "09 - Allblack";
        /// <summary>
        /// Mutation pages have no number prefix. They are named from this prefix plus the
        /// mutation's label.
        /// </summary>
        const string SecPrefix = "Mutation - ";      // one page per mutation, named by its label
        const string SecComboNames = "05 - Combo names";
        const string SecElementalCombos = "06 - Elemental combo names";

        // Binds one entry and remembers how to copy its value into a config. A boolean's stored text
        // goes through ConfigRules.TolerantBool first when its key exists in the cfg.
        sealed class Binder
        {
            /// <summary>
            /// The file every entry is bound into. A Binder is built per Bind call and does not
            /// outlive it.
            /// </summary>
            readonly ConfigFile _f;
            /// <summary>
            /// The file's values that have no bound entry yet, read through reflection. It stays
            /// null if that lookup fails, which only switches off the boolean tidy-up in Add.
            /// </summary>
            readonly System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigDefinition, string> _orphans;
            /// <summary>
            /// One closure per bound entry, in call order, returned by Bind for Build to replay.
            /// </summary>
            public readonly List<Action<MutationConfig>> Apply = new List<Action<MutationConfig>>();

            /// <summary>
            /// OrphanedEntries is read by name with public and non-public flags. Any exception
            /// during the lookup leaves _orphans null, so binding still proceeds.
            /// </summary>
            public Binder(ConfigFile f)
            {
                _f = f;
                try
                {
                    var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    _orphans = prop != null ? prop.GetValue(f, null) as System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigDefinition, string> : null;
                }
                catch (Exception) { _orphans = null; }
            }

            /// <summary>
            /// Binds one entry and records a closure that copies the entry's value into a config
            /// through set. T decides the entry's type, so each caller's default value fixes
            /// whether it is a bool, int, float or string setting.
            /// </summary>
            public void Add<T>(string section, string key, T def, ConfigDescription desc, Action<MutationConfig, T> set)
            {
                // Only booleans are tidied. Text stored for other types reaches BepInEx as it is.
                if (typeof(T) == typeof(bool) && _orphans != null)
                {
                    // The definition pairs section and key exactly as the entry is about to be
                    // bound, so it finds the same stored text BepInEx would use.
                    var defn = new BepInEx.Configuration.ConfigDefinition(section, key);
                    string orphan;
                    if (_orphans.TryGetValue(defn, out orphan))
                    {
                        // The stored text is replaced only when ConfigRules.TolerantBool returns
                        // something different. Unchanged text is left alone.
                        string fixedUp = ConfigRules.TolerantBool(orphan);
                        if (fixedUp != orphan)
                            _orphans[defn] = fixedUp;
                    }
                }
                // Bind takes any orphaned text for this definition as the entry's starting value,
                // which is why the rewrite above must come first. The description is wrapped here,
                // so every entry's help is broken at 100 columns.
                var e = _f.Bind(section, key, def, ConfigBinder.Wrapped(desc));
                // The closure reads e.Value only when Build runs it, not at bind time.
                Apply.Add(m => set(m, e.Value));
            }
        }
    }
}
