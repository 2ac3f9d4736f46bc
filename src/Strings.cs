/*
 * Fills the game's text table with fixed English strings in one pass. Register first calls
 * NameBook's word and name registrations, then adds each display text under a lowercase key
 * through Loc.Add. Keys are mostly grouped by prefix: item_ for items, se_ for status effects,
 * msg_ and hover_ for messages and hover text, desc_ and adv_ for trait descriptions at two levels
 * of detail, cmp_ and ff_ for the compendium and first-find notices, and note_pair_ for notes on
 * two traits together. Many texts hold numbered slots ($1, $2, ...) that the code showing them
 * fills, so a key's text and the values its callers pass must change together.
 */
using System.Linq;

namespace MutagenicWilds
{
    /// <summary>
    /// Holds no state; Register is its only member.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Takes no input and adds a fixed set of texts. Code that shows any of these keys depends
        /// on this method having run first, since this is where the keys are added.
        /// </summary>
        public static void Register()
        {
            // The two NameBook calls come before any Loc.Add call; their word and name
            // registrations are kept apart from the fixed texts that follow.
            NameBook.RegisterWords();
            NameBook.RegisterNames();
            // The item name and its slot label are separate keys, so the short slot text can
            // differ from the full item name.
            Loc.Add("item_compendium", "Mutation Compendium");
            Loc.Add("slot_compendium", "Compendium");
            // The text names K as the default key as plain words, so if the default binding
            // changes this sentence has to be edited by hand.
            Loc.Add("item_compendium_desc",
                "Everything you have learned about the mutated creatures of this world: every " +
                "mutation, and every combination of them. Anything you haven't met yet shows as ???.\n\n" +
                "Use it, or press K (the default; you can change it in the settings), to open it.");
            // The description promises a one-blow kill on Loyal companions and mutated tamed
            // creatures, so it must be kept in step with what that weapon does if its rules
            // change.
            Loc.Add("item_kinslayer", "Kin Slayer");
            Loc.Add("item_kinslayer_desc", "A butcher's blade for the worst kind of work. " +
                "Cuts down a Loyal companion, or a mutated tamed creature, in a single blow.");
            // The Allblack keys form one family: the blood smelts into the metal, as its
            // description says, and the arrow, bolt, sword and spear follow. The weapons share one
            // description key, apart from the spear, whose own key adds that it can be thrown.
            Loc.Add("item_allblack_blood", "Allblack Blood");
            Loc.Add("item_allblack", "Allblack");
            Loc.Add("item_allblack_arrow", "Allblack Arrow");
            Loc.Add("item_allblack_bolt", "Allblack Bolt");
            Loc.Add("item_allblack_sword", "Allblack Sword");
            Loc.Add("item_allblack_spear", "Allblack Spear");
            Loc.Add("item_allblack_blood_desc",
                "Blood of something that was never meant to die. Smelts into Allblack.");
            Loc.Add("item_allblack_desc", "Black as silver is bright. The only metal the Immortal cannot shrug off.");
            Loc.Add("item_allblack_weapon_desc", "Can end an Immortal that nothing else can kill.");
            Loc.Add("item_allblack_spear_desc", "Can end an Immortal that nothing else can kill. Can be thrown.");
            // Ends with a colon and has no slot, so the number belonging to it has to be placed
            // after it by the code that shows it.
            Loc.Add("allblack_damage", "Allblack damage:");

            // Each brew comes as three keys: a name, a longer _desc and a short _sub line. Each
            // mead base's texts name the potion it ferments into, so renaming a potion means
            // updating its base's _desc and _sub as well.
            Loc.Add("item_meadbase_childfree", "Mead Base: Morning After");
            Loc.Add("item_meadbase_childfree_desc", "A bitter brew. Left to ferment, it becomes a Childfree Potion.");
            Loc.Add("item_meadbase_childfree_sub", "Ferments into a Childfree Potion");
            Loc.Add("item_childfree", "Childfree Potion");
            Loc.Add("item_childfree_desc", "Cures Nausea and stops any new pregnancy for a while.");
            Loc.Add("item_childfree_sub", "Potion against pregnancy");
            Loc.Add("item_meadbase_frenzy", "Mead Base: Pillow Talk");
            Loc.Add("item_meadbase_frenzy_desc",
                "Sickly sweet and suspiciously warm. Left to ferment, it becomes Freyja's Frenzy.");
            Loc.Add("item_meadbase_frenzy_sub", "Ferments into Freyja's Frenzy");
            Loc.Add("item_frenzy", "Freyja's Frenzy");
            // This text and item_childfree_desc describe the two potions against each other
            // (Frenzy cancels Childfree, Childfree cures Nausea), so a rule change to either
            // potion touches both texts.
            Loc.Add("item_frenzy_desc",
                "A toast to the goddess of love. Pregnancies come much faster and stack higher, and Nausea " +
                "can't touch you. Cancels a Childfree Potion. Not a good idea.");
            Loc.Add("item_frenzy_sub", "Aphrodisiac mead");

            // The plain and counted forms let a caller show a stack count: with $1 set to 3,
            // se_pregnant_n reads "Pregnant 3x".
            Loc.Add("se_pregnant", "Pregnant");
            Loc.Add("se_pregnant_n", "Pregnant $1x");
            Loc.Add("se_pregnant_tip", "Something is growing inside.");
            // The s follows the slot directly, so $1 should be a bare number of seconds; with 45
            // it reads "Next birth in 45s".
            Loc.Add("se_next_birth", "Next birth in $1s");
            Loc.Add("se_nausea", "Nausea");
            // $1 is a period in seconds and $2 is followed by a percent sign in the text, so both
            // take bare numbers; with 30 and 10 the first sentence reads "Every 30 seconds there
            // is a 10% chance ...".
            Loc.Add("se_nausea_tip",
                "Nausea comes in waves. Every $1 seconds there is a $2% chance you throw up one of the foods you are eating.\n" +
                "A Childfree Potion cures it, and Freyja's Frenzy keeps it away.");
            // $1 is the food's name, dropped straight into the sentence after "your".
            Loc.Add("msg_throw_up", "You throw up your $1.");
            Loc.Add("se_childfree", "Childfree");
            Loc.Add("se_childfree_tip", "You cannot become pregnant, and Nausea is cured.");
            Loc.Add("se_frenzy", "Freyja's Frenzy");
            // $1 is the due period and $2 the stack limit; adv_impregnator's $4 and $5 describe
            // the same two Frenzy figures, so both texts should be given the same numbers.
            Loc.Add("se_frenzy_tip",
                "Pregnancies come due every $1 seconds, up to $2 can stack, and you are immune to Nausea.");

            // The slots run in the order thing, then owner: with "Wolf" in $1 the text starts
            // "Wolf belongs to".
            Loc.Add("msg_belongs", "$1 belongs to $2");
            Loc.Add("msg_volatile_lethal", "This blast will be lethal!");
            Loc.Add("msg_golden_vanished", "$1 Vanished");
            Loc.Add("msg_someone_else", "someone else");
            Loc.Add("msg_too_young", "$1 is too young");
            Loc.Add("msg_already_mood", "$1 is already in the mood");
            // Two slots, a name and a bare number of seconds, since the s is part of the text;
            // with "Boar" and 120 it reads "Boar is not ready to breed again for 120s".
            Loc.Add("msg_not_ready", "$1 is not ready to breed again for $2s");
            // msg_crowded names the creature, while breed_crowded has no slot and fits where no
            // name is shown.
            Loc.Add("msg_crowded", "Too many of $1 here to breed");
            Loc.Add("breed_crowded", "Too crowded to breed");
            Loc.Add("msg_in_mood", "$1 is in the mood");
            Loc.Add("msg_will_stay", "$1 will stay here");
            Loc.Add("msg_will_follow", "$1 will follow you");
            // hover_companion_of takes an owner in $1. hover_staying and hover_following are
            // states, while hover_follow and hover_stay are the actions, each under its own key.
            Loc.Add("hover_companion_of", "Companion of $1");
            Loc.Add("hover_another_player", "another player");
            Loc.Add("hover_staying", "staying");
            Loc.Add("hover_following", "following");
            Loc.Add("hover_follow", "Follow");
            Loc.Add("hover_stay", "Stay");
            // Starts with a line break so it can go under existing hover text. Rich-text colour
            // and bold tags wrap the key name; $KEY_Use and $hud_rename are tokens inside the
            // text, not numbered slots, and must stay spelled exactly as they are. $1 is the
            // action and $2 the grey bracketed note.
            Loc.Add("hover_use_line", "\n[<color=yellow><b>$KEY_Use</b></color>] $1 <color=#aaaaaa>($2)</color>");
            Loc.Add("hover_rename_line", "\n[<color=yellow><b>$1 + $KEY_Use</b></color>] $hud_rename");
            // The breed_ texts are one status line per state. Expecting, mood and resting take a
            // time in $1 with no unit in the text, so the value must carry its own unit, for
            // example text built from adv_min or adv_sec.
            Loc.Add("breed_expecting", "Expecting, due in $1");
            Loc.Add("breed_mood", "In the mood ($1 left)");
            Loc.Add("breed_rests", "Resting, ready again in $1");
            Loc.Add("breed_young", "Too young to breed");
            Loc.Add("breed_ready", "Ready to breed");
            Loc.Add("msg_an_exodia", "an Exodia");
            // There is a plain form and an overflow form: with a name in $1 and 4 in $2,
            // msg_compendium_more reads "Compendium: <name> and 4 more".
            Loc.Add("msg_compendium", "Compendium: $1");
            Loc.Add("msg_compendium_more", "Compendium: $1 and $2 more");
            // $1 is the server's version and $2 this game's, in that order; passing them the other
            // way round would swap the two in the message.
            Loc.Add("msg_version_mismatch",
                "The server runs Mutagenic Wilds $1 and this game runs $2. Install the same version on the " +
                "server and every player.");
            Loc.Add("msg_no_server_mod",
                "This server does not run Mutagenic Wilds. Ask its owner to install it, or take it out of " +
                "this game: creatures would not match what the server and the other players see.");
            // $1 is placed inside parentheses, so it should be a short reason.
            Loc.Add("msg_config_unreadable", "The server's mutation settings could not be read ($1).");

            // Ends with a space, so a message can be joined straight after it.
            Loc.Add("msg_prefix", "Mutagenic Wilds: ");

            // hover_ate has a colon and hover_ate_count does not, so the first suits a list of
            // foods and the second a count such as "(ate 3)".
            Loc.Add("hover_ate", "(ate: $1)");
            Loc.Add("hover_ate_count", "(ate $1)");
            Loc.Add("hover_reviving", "(Reviving)");
            Loc.Add("age_young", "Young");
            Loc.Add("age_aged", "Aged");

            // Trait descriptions.
            Loc.Add("desc_giant", "Much bigger and tougher, and it hits harder, but it is slow.");
            Loc.Add("desc_tiny", "Tiny and fragile, but quick.");
            Loc.Add("desc_small", "A bit smaller and weaker, but a bit quicker.");
            Loc.Add("desc_large", "A bit bigger and tougher. It hits harder, but it is a bit slower.");
            Loc.Add("desc_relentless", "It never lets go of its target, however far the target runs. It also runs a little faster.");
            Loc.Add("desc_vampiric", "It heals itself by hurting others. It slowly burns in sunlight, so it looks for shade, unless it is an Elder. " +
                                     "Elders drop Allblack Blood, the start of the only metal that can kill an Ancient Vampire.");
            Loc.Add("desc_undying", "It doesn't die the first time. It falls apart into an Oozer, which slowly grows back into the creature.");
            Loc.Add("desc_moronic", "It only ever fights its own kind. Its hits barely scratch, and the one it hits ignores it. " +
                                    "A passive animal turns Rabid against its own kind.");
            Loc.Add("desc_all_consuming", "It hunts other creatures and eats them. Every meal makes it stronger.");
            Loc.Add("desc_impregnator", "Its hits can make a creature pregnant, usually a player. Passive animals only get it together with Rabid.");
            Loc.Add("desc_glass_cannon", "It dies to almost anything, but every hit it lands kills. You can't block or parry its attacks, so dodge them. " +
                                         "In the Meadows and Black Forest, its hits hurt a lot but don't kill you outright.");
            Loc.Add("desc_mannequin", "It stands perfectly still, so it makes a good decoration. It lets you sleep even when enemies are near.");
            Loc.Add("desc_friendly", "It never starts a fight, and it never fights back.");
            Loc.Add("desc_rabid", "A normally peaceful animal that hunts you.");
            Loc.Add("desc_mimic", "It looks like a Wood Chest until you open it or hit it. It is a title, worn on top of a combination " +
                                  "(\"Giant Mimic\"), not part of the combination itself.");
            // Golden is described as sitting outside the mutation limit, while Mimic, Ancient and
            // Loyal are described as titles. These texts are the player's explanation of those
            // rules, so they must follow any change to them.
            Loc.Add("desc_golden", "Very rare. It comes on top of any other mutations and doesn't count toward the limit. " +
                                   "It acts normal until a player sees it. Then it gets scared, runs away fast, and vanishes once it is far enough away. " +
                                   "Kill it first to win coins and gems. The further the biome, the bigger the prize.");
            Loc.Add("desc_shedding", "It drops a small item every few minutes: an egg from a hen, a hide from a deer.");
            Loc.Add("desc_alpha", "The leader of a herd. If you hurt it, some of its herd run in to help. It drops extra loot while it is wild.");
            Loc.Add("desc_drenching", "It soaks anyone who gets too close. If it also has an element, the soaking gives that element's effect instead.");
            Loc.Add("desc_volatile", "It soaks up the damage it takes, then explodes.");
            Loc.Add("desc_radiating", "It leaks wild magic that burns anything close to it.");
            // The counter rules in this sentence are repeated in the cmp_counter_ keys and in
            // adv_elemental, and all three must agree.
            Loc.Add("desc_elemental", "It takes one of five elements: fire, frost, lightning, poison or spirit. Its own element heals it instead of hurting it. " +
                                      "Its opposite hurts it extra: hit fire with frost, frost with fire, lightning with frost, poison with fire, and spirit with lightning.");
            Loc.Add("desc_mother", "It always starts with a baby that shares its mutations. It can become pregnant and keep having more babies.");
            Loc.Add("desc_diplomat", "Calm and peaceful. If something near it gets hurt, it goes after whoever did it.");
            Loc.Add("desc_ancient", "A huge, tough creature that lives off other creatures' life. Only Allblack weapons can kill it. " +
                                    "Elder Vampirics drop Allblack Blood, which you smelt and forge into those weapons. " +
                                    "It is a title, worn on top of a combination (\"Giant Ancient Vampire\"), not part of the combination itself.");
            Loc.Add("desc_loyal", "Raised by a player. It follows and fights for its owner, and can have babies with its own kind. " +
                                  "It is a title, worn on top of a combination (\"Giant Loyal\"), not part of the combination itself.");

            // Compendium.
            Loc.Add("cmp_sort_common", "Most common");
            Loc.Add("cmp_sort_rare", "Rarest first");
            Loc.Add("cmp_sort_az", "A to Z");
            Loc.Add("cmp_sort_za", "Z to A");
            Loc.Add("cmp_sort_glyph", "By group");
            // The cmp_grp_ keys are group headings. cmp_size_note explains why a size is left out
            // of a name unless it is the only mutation, so it has to stay true to the naming rule.
            Loc.Add("cmp_grp_aggression", "Aggression");
            Loc.Add("cmp_grp_life", "Life");
            Loc.Add("cmp_grp_area", "Area");
            Loc.Add("cmp_grp_mind", "Mind");
            Loc.Add("cmp_grp_herd", "Herd and family");
            Loc.Add("cmp_grp_element", "Elements");
            Loc.Add("cmp_grp_size", "Sizes");
            Loc.Add("cmp_size_note", "Sizes change how big, strong and fast a creature is. A size is left out of the name " +
                                     "unless it's the only mutation (\"Giant Boar\"). It still counts toward an Exodia.");
            Loc.Add("cmp_grp_other", "Other");
            Loc.Add("cmp_grp_unmet", "Not met yet");
            Loc.Add("cmp_sort", "Sort:  $1");
            Loc.Add("cmp_day_unknown", "Day ?");
            Loc.Add("cmp_never_rolled", "never rolled");
            Loc.Add("cmp_of_first_rolls", "of first rolls");
            Loc.Add("cmp_of_mutated", "of mutated mobs");
            // The two pad hints differ only in what A does; the wide spacing between entries is
            // part of the text.
            Loc.Add("cmp_pad_hint", "A  Select     B  Close     LB / RB  Page     Right stick  Scroll");
            Loc.Add("cmp_pad_hint_search", "A  Type (on-screen keyboard)     B  Close     LB / RB  Page     Right stick  Scroll");
            Loc.Add("cmp_advanced", "Advanced descriptions");
            // Eight slots: found and total pairs for mutations ($1, $2), pairs ($3, $4) and
            // elemental ($5, $6), then single counts $7 and $8. For example, 3, 20, 1 and 190 give
            // "Found 3 of 20 mutations  ·  1 of 190 pairs".
            Loc.Add("cmp_summary",
                "Found $1 of $2 mutations  ·  $3 of $4 pairs  ·  $5 of $6 elemental  ·  $7 larger combinations  ·  $8 Exodia");
            // Begins with the same "  ·  " separator used inside cmp_summary, so it reads as a
            // continuation when placed right after that text.
            Loc.Add("cmp_summary_unique", "  ·  $1 unique");
            // The tab labels follow the same found-then-total order as cmp_summary, apart from
            // cmp_tab_combos, which shows two single counts.
            Loc.Add("cmp_tab_mutations", "Mutations  $1/$2");
            Loc.Add("cmp_tab_pairs", "Pairs  $1/$2");
            Loc.Add("cmp_tab_elemental", "Elemental  $1/$2");
            Loc.Add("cmp_tab_combos", "Combos  $1  /  Exodia  $2");
            Loc.Add("cmp_search", "Search");
            Loc.Add("cmp_nothing_found", "Nothing found matches that.");
            Loc.Add("cmp_numbered", "Numbered in the order chosen here");
            Loc.Add("cmp_variants_found", "$1 of $2 variants found");
            Loc.Add("cmp_pairs_found", "$1 of $2 pairs found");
            Loc.Add("cmp_not_met", "Not yet encountered.");
            Loc.Add("cmp_unique_head", "Unique: these stand apart from the mutations and combinations above");
            Loc.Add("cmp_unique_tag", "UNIQUE");
            Loc.Add("cmp_all_off", "Every mutation is switched off in the settings.");
            // Ends in a single ellipsis character rather than three dots, as cmp_more_combos does
            // as well.
            Loc.Add("cmp_with", "$1  with…");

            // Each note_pair_ key joins two trait ids with a double underscore. In every key here
            // the two ids are in alphabetical order (undying before volatile, elemental before
            // glass_cannon), so a key built in the other order has no text here.
            Loc.Add("note_pair_undying__volatile", "If it falls while charging, its Oozer carries the blast, and it still goes off on time.");
            Loc.Add("note_pair_radiating__undying", "Its Oozer keeps the aura, just as strong and just as wide.");
            Loc.Add("note_pair_drenching__undying", "Its Oozer keeps the mist.");
            Loc.Add("note_pair_glass_cannon__undying", "Its Oozer doesn't keep the single hit point. It gets a quarter of the creature's normal health.");
            Loc.Add("note_pair_undying__vampiric", "Its Oozer is not a vampire. It doesn't burn in the sun, and it doesn't heal by biting.");
            // The friendly and mannequin notes for volatile share one text, as do their two notes
            // for radiating. They are separate keys, so editing one leaves the other unchanged.
            Loc.Add("note_pair_friendly__volatile", "Its blast is only a picture. It hurts no one.");
            Loc.Add("note_pair_friendly__radiating", "Its aura glows, but it hurts no one.");
            Loc.Add("note_pair_mannequin__volatile", "Its blast is only a picture. It hurts no one.");
            Loc.Add("note_pair_mannequin__radiating", "Its aura glows, but it hurts no one.");
            Loc.Add("note_pair_drenching__friendly", "It is Friendly, but its mist still leaves you Wet.");
            Loc.Add("note_pair_radiating__vampiric", "Each tick heals it only once, for the hardest hit of that wave, however many creatures it hits.");
            Loc.Add("note_pair_vampiric__volatile", "Its blast heals it only for the hardest hit it lands.");
            Loc.Add("note_pair_impregnator__moronic", "Its slaps do 1 damage, but they can still make its own kind pregnant.");
            Loc.Add("note_pair_moronic__volatile", "Its blast hurts its own kind too, which are the very ones it hunts.");
            Loc.Add("note_pair_moronic__radiating", "Its aura hurts its own kind at full strength, and they don't react.");
            Loc.Add("note_pair_glass_cannon__radiating", "One hit kills it, but its aura can never kill.");
            Loc.Add("note_pair_moronic__vampiric", "Each 1-damage slap heals it a little.");
            Loc.Add("note_pair_drenching__elemental", "Its mist gives its element's effect instead of plain Wet (fire makes smoke and heat).");
            Loc.Add("note_pair_elemental__radiating", "Half of its aura's damage is its element, and the aura leaves that element's effect.");
            Loc.Add("note_pair_elemental__volatile", "Its blast does its element's damage and leaves that element's effect.");
            Loc.Add("note_pair_elemental__glass_cannon", "Its hits kill in every element, poison too.");

            // ff_by and ff_by_short take the same two slots in the same order, as a long form and
            // a short form.
            Loc.Add("ff_by", "First found on this world by $1, $2");
            Loc.Add("ff_by_short", "First: $1, $2");
            Loc.Add("ff_someone", "someone");
            Loc.Add("ff_msg", "First on this world: $1, found by $2");
            Loc.Add("ff_msg_you", "You are the first on this world to find $1");
            // $1 is a first message and $2 a count, giving for example "<message> (and 2 more)".
            Loc.Add("ff_msg_more", "$1 (and $2 more)");
            // The three hidden forms end in c, u and m for a combination, a rare creature and a
            // mutation, as their texts show. Each takes only the finder in $1.
            Loc.Add("ff_msg_hidden_c", "$1 met a combination nobody on this world had seen before");
            Loc.Add("ff_msg_hidden_u", "$1 met a rare creature nobody on this world had seen before");
            Loc.Add("ff_msg_hidden_m", "$1 met a mutation nobody on this world had seen before");
            Loc.Add("cmp_never_share", "can never be on the same creature");
            Loc.Add("cmp_a_title", "a title");
            Loc.Add("cmp_a_modifier", "a modifier");
            // Describes the elemental grid as rows of the Elemental plus one other mutation and
            // columns of elements, so it has to match how that tab is laid out.
            Loc.Add("cmp_elem_text",
                "An Elemental takes one of five elements when it is born, and its name changes to match. " +
                "Each row is the Elemental plus one other mutation. Each column is the name it gets for that " +
                "element. A size with only the Elemental has a name of its own. A row fills in once you have " +
                "met that pair, in any element.");
            Loc.Add("cmp_elem_with", "Elemental with…");
            // The counter for each element: fire and lightning are hit with frost, frost and
            // poison with fire, and spirit with lightning, matching desc_elemental.
            Loc.Add("cmp_counter_fire", "hit it with frost");
            Loc.Add("cmp_counter_frost", "hit it with fire");
            Loc.Add("cmp_counter_lightning", "hit it with frost");
            Loc.Add("cmp_counter_poison", "hit it with fire");
            Loc.Add("cmp_counter_spirit", "hit it with lightning");
            // The plural and singular forms differ in verb and pronoun, so the caller picks one by
            // count. cmp_and has spaces on both sides so it can join names in $1 directly.
            Loc.Add("cmp_titles_many", "$1 are titles, worn on top of a combination (\"Giant $2\"). They never count toward its size.");
            Loc.Add("cmp_titles_one", "$1 is a title, worn on top of a combination (\"Giant $2\"). It never counts toward its size.");
            Loc.Add("cmp_and", " and ");
            // The five in this definition is written into the text rather than passed in a slot,
            // so it does not follow any setting.
            Loc.Add("cmp_exodia_text",
                "An Exodia is a creature with five mutations. It is extremely rare, and nothing else in the " +
                "world is as hard to kill. Every one you meet is written here, whether it survived or not: " +
                "what it carried, when you found it, and when it was slain.");
            Loc.Add("cmp_exodia_head", "Be prepared...");
            // Three counts in the order met, slain, not yet defeated.
            Loc.Add("cmp_exodia_counts", "Exodia met: $1  ·  slain: $2  ·  not yet defeated: $3");
            Loc.Add("cmp_none_met", "None met yet.");
            Loc.Add("cmp_slain", "Slain");
            Loc.Add("cmp_at_large", "Not confirmed slain");
            // $1 is a running number; with 2 it reads "Exodia #2", and the # is part of the text.
            Loc.Add("cmp_exodia_n", "Exodia #$1");
            Loc.Add("cmp_size_exodia", "Exodia  $1");
            // $1 is a mutation count and $2/$3 the found and total for that size, for example "3
            // mutations  4/40".
            Loc.Add("cmp_size_n", "$1 mutations  $2/$3");
            Loc.Add("cmp_nothing_yet",
                "Nothing found yet. You find a combination by meeting a creature with exactly $1 mutations.");
            // $1 is how many are left and $2 the size they belong to, for example "…and 12 more
            // combinations of 4 are out there.".
            Loc.Add("cmp_more_combos", "…and $1 more combinations of $2 are out there.");

            // Advanced descriptions. $1, $2... are the configured values.
            Loc.Add("adv_size", "Size $1  ·  Health $2  ·  Damage $3  ·  Move speed $4  ·  Attack speed $5");
            Loc.Add("adv_relentless", "Keeps its first target until one dies, at any distance  ·  Speed $1");
            // $5 is a share with no unit in the text, so it must arrive already formatted.
            Loc.Add("adv_vampiric",
                "Lifesteal $1 (Elder $2, Ancient $3)  ·  Sun burn $4 max health/s, seeks shade  ·  $5 are Elders " +
                "(no sun damage, drop Allblack Blood)");
            Loc.Add("adv_undying",
                "Oozer health $1  ·  Regrows $2/s after $3 s  ·  Once per life  ·  Keeps its aura or blast  ·  Takes spirit damage hard, like the undead");
            Loc.Add("adv_moronic", "Search range $1 m  ·  Blows barely scratch  ·  Victim ignores it");
            // Seven slots that appear in reading order, from the meal limit through the digest
            // time.
            Loc.Add("adv_all_consuming",
                "Eats up to $1  ·  Each meal: +$2 health, +$3 damage (max $4 of its own)  ·  Hunts within $5 m, " +
                "gives up at $6 m  ·  Digests for $7 s after a meal (no hunting or eating)");
            Loc.Add("adv_impregnator",
                "Stacks up to $1  ·  Birth after $2 s  ·  $3 of babies are Friendly  ·  Frenzy: every $4 s, up to $5 stacks");
            // $2 sits directly after "lethal" with no space, so whatever fills it must bring its
            // own leading space or be empty. adv_glass_cannon_spare is a bracketed note with no
            // slots of its own.
            Loc.Add("adv_glass_cannon", "Health $1  ·  Every hit is lethal$2  ·  Attacks can't be blocked or parried (dodge them)  ·  Blows take $3 (Meadows) / $4 (Black Forest) of a player's health instead of killing  ·  An Exodia keeps its normal health");
            Loc.Add("adv_glass_cannon_spare",
                "(a full-health player is left on 1 hp)");
            Loc.Add("adv_mannequin", "Comfort +$1 within $2 m  ·  Harmless: its auras and blasts do no damage");
            Loc.Add("adv_friendly", "Rolls only on hostile creatures  ·  Its auras and blasts do no damage");
            // The slots are not in reading order: $5 and $6 come before $2 to $4, and $7 comes
            // last. Each number marks which value goes there, so moving a phrase inside the
            // sentence needs no change to the values passed.
            Loc.Add("adv_rabid",
                "Chases within $1 m  ·  Winds up $5 s before each bite  ·  Winded after $6 s of running  ·  Bites for $2 to $3 every $4 s  ·  Loses you after " +
                "$7 s out of sight  ·  Passive animals only");
            Loc.Add("adv_mimic", "Reveals on E or damage  ·  Hostile creatures only  ·  Uses a mutation slot but is not part of the name");
            // The order is mixed here too: $7 and $8 open the text and $9 sits in the middle, with
            // $1 to $6 after them, for nine values in all.
            Loc.Add("adv_golden",
                "Seen from $7 m, within $8° of where a player looks  ·  Flees at $1 speed  ·  Vanishes at $9 m " +
                "from every player (or $2 s after being seen)  ·  Coins $3 (Meadows) to $4 (Mistlands)  ·  $5 to $6 biome gems or treasures");
            Loc.Add("adv_shedding", "One item about every $1 s  ·  Passive animals only");
            Loc.Add("adv_alpha",
                "Calls the nearest $1 herd mates within $2 m  ·  They hunt up to $3 s and bite $4 harder  ·  Calls " +
                "at most every $5 s, never on a killing blow  ·  Passive animals only, never with Rabid$6");
            Loc.Add("adv_alpha_wild", "Its extra loot is for wild ones only (a tamed or Loyal one drops the usual)");
            // Uses $1 to $3, while the "5 s each" at the end is written into the text rather than
            // passed in a slot.
            Loc.Add("adv_drenching",
                "Makes you Wet within $1 m (Boar-sized; scales with the creature)  ·  With an element: frost = Frost and Wet, poison = $2 poison damage and Wet, fire = smoke and heat ($3 damage as Smoked, plus the Fire buff, no Wet), lightning = Shock and Wet, spirit = Cold and Wet (5 s each)");
            // adv_volatile and adv_volatile_nocap are the same line with and without the health
            // cap. Only the capped form has $4, placed between $2 and $3, so the caller picks one
            // and passes values to match.
            Loc.Add("adv_volatile",
                "Explodes $1 s after the first hit  ·  Blast deals $2 of the damage it took, capped at $4 of anyone's " +
                "full health (armour counted)  ·  Reach about $3 m (more for a bigger mob)  ·  Never hurts its own faction  ·  Sparks while charging, faster as the blast nears");
            Loc.Add("adv_volatile_nocap",
                "Explodes $1 s after the first hit  ·  Blast deals $2 of the damage it took  ·  Reach about $3 m (more for a bigger mob)  ·  Never hurts its own faction  ·  Sparks while charging, faster as the blast nears");
            // $3 has a percent sign after it in the text, so it takes a bare number, unlike most
            // share slots in this group.
            Loc.Add("adv_radiating", "Aura $1 m (Boar-sized; scales with the creature)  ·  Damage every $2 s, scaled to its attack, $3% at the rim  ·  Never hurts its own faction");
            Loc.Add("adv_elemental",
                "One of five elements; attacks and colour match  ·  Auras and blasts leave its element's debuff " +
                "(fire: Burning, frost: Frost, lightning: Shock, poison: Poison, spirit: Cold) for up to $1 s  ·  " +
                "A creature with its own element picks one of the other four  ·  Its own element heals it for $2 of the damage  ·  Weak to a counter element (fire and frost to each other)");
            // Six slots in reading order, from the calf count and twin share to the per-life
            // limit.
            Loc.Add("adv_mother",
                "Calves $1 ($2 twins)  ·  Pregnancy check every $3 s at $4  ·  A calf every $5 s, max $6 per life  ·  Young drop half the loot");
            Loc.Add("adv_diplomat", "Notices trouble within $1 m  ·  Gives up beyond $2 m");
            // $7 follows "% of spawns" with no space, and adv_ancient_after has no leading space,
            // so the space has to come from the code that fills the slot.
            Loc.Add("adv_ancient",
                "Size $1  ·  Health $2  ·  Damage $3  ·  Move speed $4  ·  Lifesteal $5  ·  Appears on $6% of spawns$7  ·  Always first in the chain  ·  Never with Vampiric, Glass Cannon or Undying");
            Loc.Add("adv_ancient_after", "once Bonemass has fallen");
            // $4 and $5 are durations with no unit in the text, so they must carry their own.
            Loc.Add("adv_loyal",
                "$1 of a player's babies are born Loyal  ·  E: Follow or Stay  ·  Shift+E: rename  ·  Gives up a target at $2 m  ·  Stay defends $3 m  ·  Breeds with its own kind: $4 pregnancy, $5 cooldown");
            // Unit formats for a single number: 5 gives "5 min" and 30 gives "30 s", the kind of
            // value the unit-less slots above take.
            Loc.Add("adv_min", "$1 min");
            Loc.Add("adv_sec", "$1 s");
            Loc.Add("cmp_loot", "Loot $1%.");
            // cmp_day holds a day number and a second value, while cmp_day_unknown is the same
            // label with a literal question mark in place of the number.
            Loc.Add("cmp_day", "Day $1, $2");
            // Each of these takes one value. cmp_not_slain ends with a full stop and has no slot,
            // unlike cmp_at_large, which gives the same words without the stop.
            Loc.Add("cmp_carried", "Carried: $1");
            Loc.Add("cmp_discovered", "Discovered: $1");
            Loc.Add("cmp_slain_on", "Slain: $1");
            Loc.Add("cmp_not_slain", "Not confirmed slain.");
        }
    }
}
