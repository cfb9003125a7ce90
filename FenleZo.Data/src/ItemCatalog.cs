/*
 * Defines the fixed equipment data: weapon rows, armor rows, crafting recipe rows and a six-entry
 * float table, all created once during static initialization of the class. After the arrays exist,
 * three private builders put each row into a dictionary keyed by that row's Id, so callers can
 * look an item up directly instead of scanning an array. The dictionaries depend on C# running
 * static field initializers in textual order, so the arrays must stay declared above the map
 * fields. Recipes reach weapons and armor only through matching id strings, and they name their
 * materials with plain keys: stick, rope, cloth, hide and ingot_T1.
 */
using System;
using System.Collections.Generic;

namespace FenleZo.Data
{
    // Item and recipe catalog.
    public static class ItemCatalog
    {
        /// <summary>
        /// Six floats indexed 0 to 5; any other index throws IndexOutOfRangeException. Index 0
        /// holds 1, so multiplying by it leaves a value unchanged. The values climb to 2.7 at index
        /// 5, and the gaps between them widen: 0.22, 0.28, 0.35, 0.40, 0.45. Example: a base of 20
        /// times entry 3 gives 37. Values such as 1.22f and 1.85f are not exact in binary floating
        /// point, so a product can differ slightly from the decimal result. Casting such a product
        /// to int truncates: 11 × 1.22f ≈ 13.42 becomes 13. The readonly modifier stops the field
        /// from being reassigned, but not its elements from being written.
        /// </summary>
        public static readonly float[] RARITY_STAT_MULT =
            new[] { 1f, 1.22f, 1.5f, 1.85f, 2.25f, 2.7f };

        /// <summary>
        /// Each weapon row takes, in order, an id string, a display name, an image path, a
        /// WeaponLine value, an integer, a float and a second integer. In these rows every path is
        /// the id with underscores turned into slashes under /px/ plus .png, so
        /// equipment_bow_basic_battlebow maps to /px/equipment/bow/basic/battlebow.png. Ids are
        /// distinct but display names are not: Samurai Sword2 and Samurai Sword3 each name two ids.
        /// The float follows the family: 5.0 for bows, 4.0 for wands and staffs, 1.3 for daggers,
        /// 1.5 for other one-hand rows, 1.7 for meleeweapon2h rows, and 1.8 for the swamp spear.
        /// </summary>
        public static readonly CatalogWeapon[] CATALOG_WEAPONS = new[]
        {
            new CatalogWeapon("equipment_bow_basic_battlebow", "Battle Bow", "/px/equipment/bow/basic/battlebow.png", FenleZo.Core.WeaponLine.Bow, 18, 5.0f, 1),
            new CatalogWeapon("equipment_bow_basic_familybow", "Family Bow", "/px/equipment/bow/basic/familybow.png", FenleZo.Core.WeaponLine.Bow, 13, 5.0f, 0),
            new CatalogWeapon("equipment_bow_basic_golddragon", "Gold Dragon", "/px/equipment/bow/basic/golddragon.png", FenleZo.Core.WeaponLine.Bow, 12, 5.0f, 0),
            new CatalogWeapon("equipment_bow_basic_hornbow", "Horn Bow", "/px/equipment/bow/basic/hornbow.png", FenleZo.Core.WeaponLine.Bow, 17, 5.0f, 1),
            new CatalogWeapon("equipment_bow_basic_hunterbow", "Hunter Bow", "/px/equipment/bow/basic/hunterbow.png", FenleZo.Core.WeaponLine.Bow, 18, 5.0f, 1),
            new CatalogWeapon("equipment_bow_basic_marauderbow", "Marauder Bow", "/px/equipment/bow/basic/marauderbow.png", FenleZo.Core.WeaponLine.Bow, 12, 5.0f, 0),
            new CatalogWeapon("equipment_bow_basic_huntershortbow", "Hunter Short Bow", "/px/equipment/bow/basic/huntershortbow.png", FenleZo.Core.WeaponLine.Bow, 11, 5.0f, 0),
            new CatalogWeapon("equipment_bow_basic_oldbow", "Old Bow", "/px/equipment/bow/basic/oldbow.png", FenleZo.Core.WeaponLine.Bow, 24, 5.0f, 2),
            new CatalogWeapon("equipment_bow_basic_orcbow", "Orc Bow", "/px/equipment/bow/basic/orcbow.png", FenleZo.Core.WeaponLine.Bow, 11, 5.0f, 0),
            new CatalogWeapon("equipment_bow_basic_pathfinderbow", "Path Finder Bow", "/px/equipment/bow/basic/pathfinderbow.png", FenleZo.Core.WeaponLine.Bow, 12, 5.0f, 0),
            new CatalogWeapon("equipment_bow_basic_rangerbow", "Ranger Bow", "/px/equipment/bow/basic/rangerbow.png", FenleZo.Core.WeaponLine.Bow, 24, 5.0f, 2),
            new CatalogWeapon("equipment_bow_basic_royalarcherbow", "Royal Archer Bow", "/px/equipment/bow/basic/royalarcherbow.png", FenleZo.Core.WeaponLine.Bow, 11, 5.0f, 0),
            new CatalogWeapon("equipment_bow_basic_scoutbow", "Scout Bow", "/px/equipment/bow/basic/scoutbow.png", FenleZo.Core.WeaponLine.Bow, 18, 5.0f, 1),
            new CatalogWeapon("equipment_bow_basic_sniperbow", "Sniper Bow", "/px/equipment/bow/basic/sniperbow.png", FenleZo.Core.WeaponLine.Bow, 24, 5.0f, 2),
            new CatalogWeapon("equipment_bow_basic_scoutshortbow", "Scout Short Bow", "/px/equipment/bow/basic/scoutshortbow.png", FenleZo.Core.WeaponLine.Bow, 13, 5.0f, 0),
            new CatalogWeapon("equipment_bow_basic_witchhunterbow", "Witch Hunter Bow", "/px/equipment/bow/basic/witchhunterbow.png", FenleZo.Core.WeaponLine.Bow, 24, 5.0f, 2),
            new CatalogWeapon("equipment_bow_samurai_samuraibow1", "Samurai Bow1", "/px/equipment/bow/samurai/samuraibow1.png", FenleZo.Core.WeaponLine.Bow, 24, 5.0f, 2),
            new CatalogWeapon("equipment_bow_samurai_samuraibow2", "Samurai Bow2", "/px/equipment/bow/samurai/samuraibow2.png", FenleZo.Core.WeaponLine.Bow, 18, 5.0f, 1),
            new CatalogWeapon("equipment_bow_samurai_samuraibow3", "Samurai Bow3", "/px/equipment/bow/samurai/samuraibow3.png", FenleZo.Core.WeaponLine.Bow, 17, 5.0f, 1),
            new CatalogWeapon("equipment_bow_sandlords_sandshooterbow1", "Sand Shooter Bow1", "/px/equipment/bow/sandlords/sandshooterbow1.png", FenleZo.Core.WeaponLine.Bow, 17, 5.0f, 1),
            new CatalogWeapon("equipment_bow_sandlords_sandshooterbow2", "Sand Shooter Bow2", "/px/equipment/bow/sandlords/sandshooterbow2.png", FenleZo.Core.WeaponLine.Bow, 13, 5.0f, 0),
            new CatalogWeapon("equipment_bow_swamplords_swampshooter1bow", "Swamp Shooter1Bow", "/px/equipment/bow/swamplords/swampshooter1bow.png", FenleZo.Core.WeaponLine.Bow, 17, 5.0f, 1),
            new CatalogWeapon("equipment_bow_swamplords_swampshooter2bow", "Swamp Shooter2Bow", "/px/equipment/bow/swamplords/swampshooter2bow.png", FenleZo.Core.WeaponLine.Bow, 13, 5.0f, 0),
            new CatalogWeapon("equipment_bow_vikings_vikingironbow1", "Viking Iron Bow1", "/px/equipment/bow/vikings/vikingironbow1.png", FenleZo.Core.WeaponLine.Bow, 18, 5.0f, 1),
            new CatalogWeapon("equipment_bow_vikings_vikingironbow2", "Viking Iron Bow2", "/px/equipment/bow/vikings/vikingironbow2.png", FenleZo.Core.WeaponLine.Bow, 24, 5.0f, 2),
            new CatalogWeapon("equipment_bow_vikings_vikingironbow3", "Viking Iron Bow3", "/px/equipment/bow/vikings/vikingironbow3.png", FenleZo.Core.WeaponLine.Bow, 11, 5.0f, 0),
            new CatalogWeapon("equipment_bow_vikings_vikinglongbow", "Viking Long Bow", "/px/equipment/bow/vikings/vikinglongbow.png", FenleZo.Core.WeaponLine.Bow, 17, 5.0f, 1),
            new CatalogWeapon("equipment_bow_vikings_vikingshortbow", "Viking Short Bow", "/px/equipment/bow/vikings/vikingshortbow.png", FenleZo.Core.WeaponLine.Bow, 12, 5.0f, 0),
            new CatalogWeapon("equipment_bow_vikings_vikingwoodenbow", "Viking Wooden Bow", "/px/equipment/bow/vikings/vikingwoodenbow.png", FenleZo.Core.WeaponLine.Bow, 17, 5.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_axe_dreadcleaver", "Dread Cleaver", "/px/equipment/meleeweapon1h/basic/axe/dreadcleaver.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_axe_runicaxe", "Runic Axe", "/px/equipment/meleeweapon1h/basic/axe/runicaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_axe_smallaxe", "Small Axe", "/px/equipment/meleeweapon1h/basic/axe/smallaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_axe_stoneaxe", "Stone Axe", "/px/equipment/meleeweapon1h/basic/axe/stoneaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_axe_woodcutteraxe", "Woodcutter Axe", "/px/equipment/meleeweapon1h/basic/axe/woodcutteraxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_dagger_aspenstake", "Aspen Stake", "/px/equipment/meleeweapon1h/basic/dagger/aspenstake.png", FenleZo.Core.WeaponLine.MeleeOffXAxis, 23, 1.3f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_dagger_bronzedagger", "Bronze Dagger", "/px/equipment/meleeweapon1h/basic/dagger/bronzedagger.png", FenleZo.Core.WeaponLine.MeleeOffXAxis, 10, 1.3f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_dagger_hunterknife-paint", "Hunter Knife", "/px/equipment/meleeweapon1h/basic/dagger/hunterknife-paint.png", FenleZo.Core.WeaponLine.MeleeOffXAxis, 12, 1.3f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_dagger_shortdagger-paint", "Short Dagger", "/px/equipment/meleeweapon1h/basic/dagger/shortdagger-paint.png", FenleZo.Core.WeaponLine.MeleeOffXAxis, 11, 1.3f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_blacksmithhammer", "Blacksmith Hammer", "/px/equipment/meleeweapon1h/basic/hammer/blacksmithhammer.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_boneclub", "Bone Club", "/px/equipment/meleeweapon1h/basic/hammer/boneclub.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_darkstonehammer", "Dark Stone Hammer", "/px/equipment/meleeweapon1h/basic/hammer/darkstonehammer.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_ironhammer", "Iron Hammer", "/px/equipment/meleeweapon1h/basic/hammer/ironhammer.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_rustedhammer", "Rusted Hammer", "/px/equipment/meleeweapon1h/basic/hammer/rustedhammer.png", FenleZo.Core.WeaponLine.MeleeOneHand, 18, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_morgenstern", "Morgenstern", "/px/equipment/meleeweapon1h/basic/hammer/morgenstern.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_warhammer", "War Hammer", "/px/equipment/meleeweapon1h/basic/hammer/warhammer.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_woodenclub", "Wooden Club", "/px/equipment/meleeweapon1h/basic/hammer/woodenclub.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_woodenmace", "Wooden Mace", "/px/equipment/meleeweapon1h/basic/hammer/woodenmace.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_hammer_woodenspikedclub", "Wooden Spiked Club", "/px/equipment/meleeweapon1h/basic/hammer/woodenspikedclub.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_assassindagger-paint", "Assassin Dagger", "/px/equipment/meleeweapon1h/basic/sword/assassindagger-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_deserterdagger-paint", "Deserter Dagger", "/px/equipment/meleeweapon1h/basic/sword/deserterdagger-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_bilbo", "Bilbo", "/px/equipment/meleeweapon1h/basic/sword/bilbo.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_familysword", "Family Sword", "/px/equipment/meleeweapon1h/basic/sword/familysword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_firewarriorsword1", "Fire Warrior Sword1", "/px/equipment/meleeweapon1h/basic/sword/firewarriorsword1.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_guardsword1-paint", "Guard Sword1", "/px/equipment/meleeweapon1h/basic/sword/guardsword1-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_firewarriorsword2", "Fire Warrior Sword2", "/px/equipment/meleeweapon1h/basic/sword/firewarriorsword2.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_guardsword2-paint", "Guard Sword2", "/px/equipment/meleeweapon1h/basic/sword/guardsword2-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_inquisitorsword1-paint", "Inquisitor Sword1", "/px/equipment/meleeweapon1h/basic/sword/inquisitorsword1-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_inquisitorsword2-paint", "Inquisitor Sword2", "/px/equipment/meleeweapon1h/basic/sword/inquisitorsword2-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_inquisitorsword3-paint", "Inquisitor Sword3", "/px/equipment/meleeweapon1h/basic/sword/inquisitorsword3-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_knightsword-paint", "Knight Sword", "/px/equipment/meleeweapon1h/basic/sword/knightsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_inquisitorsword4-paint", "Inquisitor Sword4", "/px/equipment/meleeweapon1h/basic/sword/inquisitorsword4-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_machete-paint", "Machete", "/px/equipment/meleeweapon1h/basic/sword/machete-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_manticoresword", "Manticore Sword", "/px/equipment/meleeweapon1h/basic/sword/manticoresword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_magicsword-paint", "Magic Sword", "/px/equipment/meleeweapon1h/basic/sword/magicsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_militiamanshortsword-paint", "Militiaman Short Sword", "/px/equipment/meleeweapon1h/basic/sword/militiamanshortsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_morgana", "Morgana", "/px/equipment/meleeweapon1h/basic/sword/morgana.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_shortsword-paint", "Short Sword", "/px/equipment/meleeweapon1h/basic/sword/shortsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_rustysword", "Rusty Sword", "/px/equipment/meleeweapon1h/basic/sword/rustysword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_shortironkatana-paint", "Short Iron Katana", "/px/equipment/meleeweapon1h/basic/sword/shortironkatana-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_slavesword-paint", "Slave Sword", "/px/equipment/meleeweapon1h/basic/sword/slavesword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_smallsword", "Smallsword", "/px/equipment/meleeweapon1h/basic/sword/smallsword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_stoccata", "Stoccata", "/px/equipment/meleeweapon1h/basic/sword/stoccata.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_sword_trainingsword-paint", "Training Sword", "/px/equipment/meleeweapon1h/basic/sword/trainingsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 18, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_bishopwand", "Bishop Wand", "/px/equipment/meleeweapon1h/basic/wand/bishopwand.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_cardinalwand", "Cardinal Wand", "/px/equipment/meleeweapon1h/basic/wand/cardinalwand.png", FenleZo.Core.WeaponLine.MeleeWand, 13, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_clericwand1", "Cleric Wand1", "/px/equipment/meleeweapon1h/basic/wand/clericwand1.png", FenleZo.Core.WeaponLine.MeleeWand, 24, 4.0f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_clericwand2", "Cleric Wand2", "/px/equipment/meleeweapon1h/basic/wand/clericwand2.png", FenleZo.Core.WeaponLine.MeleeWand, 13, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_cursedbone", "Cursed Bone", "/px/equipment/meleeweapon1h/basic/wand/cursedbone.png", FenleZo.Core.WeaponLine.MeleeWand, 18, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_drownedgoblinhand", "Drowned Goblin Hand", "/px/equipment/meleeweapon1h/basic/wand/drownedgoblinhand.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_druidwand", "Druid Wand", "/px/equipment/meleeweapon1h/basic/wand/druidwand.png", FenleZo.Core.WeaponLine.MeleeWand, 11, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_dwellerwand", "Dweller Wand", "/px/equipment/meleeweapon1h/basic/wand/dwellerwand.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_fireadeptwand1", "Fire Adept Wand1", "/px/equipment/meleeweapon1h/basic/wand/fireadeptwand1.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_firewizardwand", "Fire Wizard Wand", "/px/equipment/meleeweapon1h/basic/wand/firewizardwand.png", FenleZo.Core.WeaponLine.MeleeWand, 24, 4.0f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_fireadeptwand2", "Fire Adept Wand2", "/px/equipment/meleeweapon1h/basic/wand/fireadeptwand2.png", FenleZo.Core.WeaponLine.MeleeWand, 11, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_fishingrod", "Fishing Rod", "/px/equipment/meleeweapon1h/basic/wand/fishingrod.png", FenleZo.Core.WeaponLine.MeleeWand, 24, 4.0f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_hardwoodwand", "Hardwood Wand", "/px/equipment/meleeweapon1h/basic/wand/hardwoodwand.png", FenleZo.Core.WeaponLine.MeleeWand, 11, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_hermitwand", "Hermit Wand", "/px/equipment/meleeweapon1h/basic/wand/hermitwand.png", FenleZo.Core.WeaponLine.MeleeWand, 24, 4.0f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_icewizardwand", "Ice Wizard Wand", "/px/equipment/meleeweapon1h/basic/wand/icewizardwand.png", FenleZo.Core.WeaponLine.MeleeWand, 13, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_magicwandtypea", "Magic Wand Type A", "/px/equipment/meleeweapon1h/basic/wand/magicwandtypea.png", FenleZo.Core.WeaponLine.MeleeWand, 18, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_magicwandtypeb", "Magic Wand Type B", "/px/equipment/meleeweapon1h/basic/wand/magicwandtypeb.png", FenleZo.Core.WeaponLine.MeleeWand, 12, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_magicwandtypec", "Magic Wand Type C", "/px/equipment/meleeweapon1h/basic/wand/magicwandtypec.png", FenleZo.Core.WeaponLine.MeleeWand, 13, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_malformedstaff", "Malformed Staff", "/px/equipment/meleeweapon1h/basic/wand/malformedstaff.png", FenleZo.Core.WeaponLine.MeleeWand, 24, 4.0f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_pyromancerwand", "Pyromancer Wand", "/px/equipment/meleeweapon1h/basic/wand/pyromancerwand.png", FenleZo.Core.WeaponLine.MeleeWand, 18, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_shamanwand", "Shaman Wand", "/px/equipment/meleeweapon1h/basic/wand/shamanwand.png", FenleZo.Core.WeaponLine.MeleeWand, 13, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_stormbringerwand", "Storm Bringer Wand", "/px/equipment/meleeweapon1h/basic/wand/stormbringerwand.png", FenleZo.Core.WeaponLine.MeleeWand, 18, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_warlockwand", "Warlock Wand", "/px/equipment/meleeweapon1h/basic/wand/warlockwand.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_wateradeptwand2", "Water Adept Wand2", "/px/equipment/meleeweapon1h/basic/wand/wateradeptwand2.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_wateradeptwand1", "Water Adept Wand1", "/px/equipment/meleeweapon1h/basic/wand/wateradeptwand1.png", FenleZo.Core.WeaponLine.MeleeWand, 13, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_witchwand", "Witch Wand", "/px/equipment/meleeweapon1h/basic/wand/witchwand.png", FenleZo.Core.WeaponLine.MeleeWand, 24, 4.0f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_basic_wand_waterwizardwand", "Water Wizard Wand", "/px/equipment/meleeweapon1h/basic/wand/waterwizardwand.png", FenleZo.Core.WeaponLine.MeleeWand, 18, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_christmas_wand_santahelperwand", "Santa Helper Wand", "/px/equipment/meleeweapon1h/christmas/wand/santahelperwand.png", FenleZo.Core.WeaponLine.MeleeWand, 12, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_christmas_wand_santawand", "Santa Wand", "/px/equipment/meleeweapon1h/christmas/wand/santawand.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_knights_sword_balancedsword-paint", "Balanced Sword", "/px/equipment/meleeweapon1h/knights/sword/balancedsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 18, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_knights_sword_eliteguardsword-paint", "Elite Guard Sword", "/px/equipment/meleeweapon1h/knights/sword/eliteguardsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 18, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_knights_sword_eliteknightsword-paint", "Elite Knight Sword", "/px/equipment/meleeweapon1h/knights/sword/eliteknightsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_knights_sword_shortknightsword-paint", "Short Knight Sword", "/px/equipment/meleeweapon1h/knights/sword/shortknightsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_samurai_sword_katana1-paint", "Katana1", "/px/equipment/meleeweapon1h/samurai/sword/katana1-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_samurai_sword_katana2-paint", "Katana2", "/px/equipment/meleeweapon1h/samurai/sword/katana2-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_samurai_sword_katana3-paint", "Katana3", "/px/equipment/meleeweapon1h/samurai/sword/katana3-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 18, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_samurai_sword_kunai", "Kunai", "/px/equipment/meleeweapon1h/samurai/sword/kunai.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_samurai_sword_ninjato-paint", "Ninjato", "/px/equipment/meleeweapon1h/samurai/sword/ninjato-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_samurai_sword_sai-paint", "Sai", "/px/equipment/meleeweapon1h/samurai/sword/sai-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 18, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_sandlords_staff_sandelderstaff", "Sand Elder Staff", "/px/equipment/meleeweapon1h/sandlords/staff/sandelderstaff.png", FenleZo.Core.WeaponLine.MeleeWand, 13, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_sandlords_staff_sandhealerstaff1", "Sand Healer Staff1", "/px/equipment/meleeweapon1h/sandlords/staff/sandhealerstaff1.png", FenleZo.Core.WeaponLine.MeleeWand, 11, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_sandlords_staff_sandmagestaff1", "Sand Mage Staff1", "/px/equipment/meleeweapon1h/sandlords/staff/sandmagestaff1.png", FenleZo.Core.WeaponLine.MeleeWand, 12, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_sandlords_staff_sandhealerstaff2", "Sand Healer Staff2", "/px/equipment/meleeweapon1h/sandlords/staff/sandhealerstaff2.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_sandlords_staff_sandmagestaff2", "Sand Mage Staff2", "/px/equipment/meleeweapon1h/sandlords/staff/sandmagestaff2.png", FenleZo.Core.WeaponLine.MeleeWand, 11, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_sandlords_sword_sandwarriorsword1", "Sand Warrior Sword1", "/px/equipment/meleeweapon1h/sandlords/sword/sandwarriorsword1.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_sandlords_sword_sandwarriorsword2", "Sand Warrior Sword2", "/px/equipment/meleeweapon1h/sandlords/sword/sandwarriorsword2.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_swamplords_spear_swampwarriorspear", "Swamp Warrior Spear", "/px/equipment/meleeweapon1h/swamplords/spear/swampwarriorspear.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.8f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_swamplords_staff_elderstaff", "Elder Staff", "/px/equipment/meleeweapon1h/swamplords/staff/elderstaff.png", FenleZo.Core.WeaponLine.MeleeWand, 11, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_swamplords_staff_swamphealer1staff", "Swamp Healer1Staff", "/px/equipment/meleeweapon1h/swamplords/staff/swamphealer1staff.png", FenleZo.Core.WeaponLine.MeleeWand, 11, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_swamplords_staff_swamphealer2staff", "Swamp Healer2Staff", "/px/equipment/meleeweapon1h/swamplords/staff/swamphealer2staff.png", FenleZo.Core.WeaponLine.MeleeWand, 12, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_swamplords_staff_swampmage1staff", "Swamp Mage1Staff", "/px/equipment/meleeweapon1h/swamplords/staff/swampmage1staff.png", FenleZo.Core.WeaponLine.MeleeWand, 17, 4.0f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_swamplords_staff_swampmage2staff", "Swamp Mage2Staff", "/px/equipment/meleeweapon1h/swamplords/staff/swampmage2staff.png", FenleZo.Core.WeaponLine.MeleeWand, 13, 4.0f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_thrones_sword_horselordsickle", "Horse Lord Sickle", "/px/equipment/meleeweapon1h/thrones/sword/horselordsickle.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_thrones_axe_freefolkaxe", "Free Folk Axe", "/px/equipment/meleeweapon1h/thrones/axe/freefolkaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 26, 1.5f, 2),
            new CatalogWeapon("equipment_meleeweapon1h_thrones_sword_ironislandssword-paint", "Iron Islands Sword", "/px/equipment/meleeweapon1h/thrones/sword/ironislandssword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_thrones_sword_northwardensword-paint", "North Warden Sword", "/px/equipment/meleeweapon1h/thrones/sword/northwardensword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.5f, 1),
            new CatalogWeapon("equipment_meleeweapon1h_thrones_sword_lionsword-paint", "Lion Sword", "/px/equipment/meleeweapon1h/thrones/sword/lionsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_thrones_sword_littlelionsword-paint", "Little Lion Sword", "/px/equipment/meleeweapon1h/thrones/sword/littlelionsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_thrones_sword_wolfsword-paint", "Wolf Sword", "/px/equipment/meleeweapon1h/thrones/sword/wolfsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_vikings_axe_vikingaxe1", "Viking Axe1", "/px/equipment/meleeweapon1h/vikings/axe/vikingaxe1.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_vikings_axe_vikingaxe3", "Viking Axe3", "/px/equipment/meleeweapon1h/vikings/axe/vikingaxe3.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_vikings_sword_vikingsword1", "Viking Sword1", "/px/equipment/meleeweapon1h/vikings/sword/vikingsword1.png", FenleZo.Core.WeaponLine.MeleeOneHand, 14, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_vikings_axe_vikingaxe2", "Viking Axe2", "/px/equipment/meleeweapon1h/vikings/axe/vikingaxe2.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_workshop_sword_sword", "Sword", "/px/equipment/meleeweapon1h/workshop/sword/sword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_vikings_sword_vikingsword2-paint", "Viking Sword2", "/px/equipment/meleeweapon1h/vikings/sword/vikingsword2-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 12, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon1h_vikings_sword_vikingsword3-paint", "Viking Sword3", "/px/equipment/meleeweapon1h/vikings/sword/vikingsword3-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 13, 1.5f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_berserkaxe", "Berserk Axe", "/px/equipment/meleeweapon2h/basic/axe/berserkaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_brasspickaxe", "Brass Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/brasspickaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_copperpickaxe", "Copper Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/copperpickaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 27, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_ironpickaxe", "Iron Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/ironpickaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 28, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_rustedpickaxe", "Rusted Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/rustedpickaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_bronzepickaxe", "Bronze Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/bronzepickaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 19, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_destroyeraxe", "Destroyer Axe", "/px/equipment/meleeweapon2h/basic/axe/destroyeraxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_scythe", "Scythe", "/px/equipment/meleeweapon2h/basic/axe/scythe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 27, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_oldpoleaxe", "Old Poleaxe", "/px/equipment/meleeweapon2h/basic/axe/oldpoleaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 28, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_steelaxe", "Steel Axe", "/px/equipment/meleeweapon2h/basic/axe/steelaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 28, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_steelpickaxe", "Steel Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/steelpickaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_hammer_baseballbat", "Baseball Bat", "/px/equipment/meleeweapon2h/basic/hammer/baseballbat.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_axe_woodcutterpoleaxe", "Woodcutter Poleaxe", "/px/equipment/meleeweapon2h/basic/axe/woodcutterpoleaxe.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_hammer_blackhammer", "Black Hammer", "/px/equipment/meleeweapon2h/basic/hammer/blackhammer.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_hammer_gatecrusher", "Gate Crusher", "/px/equipment/meleeweapon2h/basic/hammer/gatecrusher.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_hammer_longhammer", "Long Hammer", "/px/equipment/meleeweapon2h/basic/hammer/longhammer.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_hammer_titanhammer", "Titan Hammer", "/px/equipment/meleeweapon2h/basic/hammer/titanhammer.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_hammer_twohandedwoodenmace", "Two Handed Wooden Mace", "/px/equipment/meleeweapon2h/basic/hammer/twohandedwoodenmace.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_hammer_warclub", "War Club", "/px/equipment/meleeweapon2h/basic/hammer/warclub.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_spear_halberd", "Halberd", "/px/equipment/meleeweapon2h/basic/spear/halberd.png", FenleZo.Core.WeaponLine.MeleeOneHand, 28, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_basic_spear_cataphractspear", "Cataphract Spear", "/px/equipment/meleeweapon2h/basic/spear/cataphractspear.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_spear_harpoon", "Harpoon", "/px/equipment/meleeweapon2h/basic/spear/harpoon.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_spear_siegespear", "Siege Spear", "/px/equipment/meleeweapon2h/basic/spear/siegespear.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_spear_woodenstake", "Wooden Stake", "/px/equipment/meleeweapon2h/basic/spear/woodenstake.png", FenleZo.Core.WeaponLine.MeleeOneHand, 19, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_spear_spear", "Spear", "/px/equipment/meleeweapon2h/basic/spear/spear.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_sword_broadsword", "Broad Sword", "/px/equipment/meleeweapon2h/basic/sword/broadsword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_sword_fireknightsword-paint", "Fire Knight Sword", "/px/equipment/meleeweapon2h/basic/sword/fireknightsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_sword_mercenarysword1-paint", "Mercenary Sword1", "/px/equipment/meleeweapon2h/basic/sword/mercenarysword1-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 27, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_basic_sword_heavysword-paint", "Heavy Sword", "/px/equipment/meleeweapon2h/basic/sword/heavysword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_basic_sword_mercenarysword2-paint", "Mercenary Sword2", "/px/equipment/meleeweapon2h/basic/sword/mercenarysword2-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_sword_paladinsword-paint", "Paladin Sword", "/px/equipment/meleeweapon2h/basic/sword/paladinsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_basic_sword_zweihander-paint", "Zweihander", "/px/equipment/meleeweapon2h/basic/sword/zweihander-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 19, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_knights_sword_twohandedsword-paint", "Two Handed Sword", "/px/equipment/meleeweapon2h/knights/sword/twohandedsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_darksword", "Dark Sword", "/px/equipment/meleeweapon2h/samurai/sword/darksword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 27, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_samuraieldersword", "Samurai Elder Sword", "/px/equipment/meleeweapon2h/samurai/sword/samuraieldersword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_samuraisword1", "Samurai Sword1", "/px/equipment/meleeweapon2h/samurai/sword/samuraisword1.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_samuraisword2-paint", "Samurai Sword2", "/px/equipment/meleeweapon2h/samurai/sword/samuraisword2-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_samuraisword2", "Samurai Sword2", "/px/equipment/meleeweapon2h/samurai/sword/samuraisword2.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_samuraisword3-paint", "Samurai Sword3", "/px/equipment/meleeweapon2h/samurai/sword/samuraisword3-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_shadowsword", "Shadow Sword", "/px/equipment/meleeweapon2h/samurai/sword/shadowsword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_samuraisword3", "Samurai Sword3", "/px/equipment/meleeweapon2h/samurai/sword/samuraisword3.png", FenleZo.Core.WeaponLine.MeleeOneHand, 19, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_samurai_sword_sunrisesword", "Sunrise Sword", "/px/equipment/meleeweapon2h/samurai/sword/sunrisesword.png", FenleZo.Core.WeaponLine.MeleeOneHand, 19, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_thrones_sword_mountainsword-paint", "Mountain Sword", "/px/equipment/meleeweapon2h/thrones/sword/mountainsword-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_thrones_axe_sandwarriorhalberd", "Sand Warrior Halberd", "/px/equipment/meleeweapon2h/thrones/axe/sandwarriorhalberd.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_vikings_axe_twohandedvikingaxe1", "Two Handed Viking Axe1", "/px/equipment/meleeweapon2h/vikings/axe/twohandedvikingaxe1.png", FenleZo.Core.WeaponLine.MeleeOneHand, 36, 1.7f, 2),
            new CatalogWeapon("equipment_meleeweapon2h_vikings_axe_twohandedvikingaxe2", "Two Handed Viking Axe2", "/px/equipment/meleeweapon2h/vikings/axe/twohandedvikingaxe2.png", FenleZo.Core.WeaponLine.MeleeOneHand, 21, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_vikings_axe_twohandedvikingaxe3", "Two Handed Viking Axe3", "/px/equipment/meleeweapon2h/vikings/axe/twohandedvikingaxe3.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_vikings_sword_twohandedvikingsword1", "Two Handed Viking Sword1", "/px/equipment/meleeweapon2h/vikings/sword/twohandedvikingsword1.png", FenleZo.Core.WeaponLine.MeleeOneHand, 27, 1.7f, 1),
            new CatalogWeapon("equipment_meleeweapon2h_vikings_sword_twohandedvikingsword2-paint", "Two Handed Viking Sword2", "/px/equipment/meleeweapon2h/vikings/sword/twohandedvikingsword2-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 20, 1.7f, 0),
            new CatalogWeapon("equipment_meleeweapon2h_vikings_sword_twohandedvikingsword3-paint", "Two Handed Viking Sword3", "/px/equipment/meleeweapon2h/vikings/sword/twohandedvikingsword3-paint.png", FenleZo.Core.WeaponLine.MeleeOneHand, 28, 1.7f, 1),
        };

        /// <summary>
        /// Armor rows take an id, a display name, an image path, a slot string, an integer and a
        /// final integer. The slot string repeats the id's second segment (helmet, armor, vest,
        /// belt, boots, gloves, pauldrons, shield, cape, back, mask, glasses or earrings). Within
        /// each slot the rows run with final integers 0, 1, 2, 3 in order, and the first integer
        /// rises with it: for armor the values are 10, 18, 30 and 46. Glasses stop at 1 and
        /// earrings at 2. A base name such as Ariel Dress is reused across several slots with only
        /// a parenthesized suffix changing, so names cannot serve as keys; ids differ because they
        /// include the slot.
        /// </summary>
        public static readonly CatalogArmor[] CATALOG_ARMORS = new[]
        {
            new CatalogArmor("equipment_helmet_basic_advanceddipperhat", "Advanced Dipper Hat (투구)", "/px/equipment/helmet/basic/advanceddipperhat.png", "helmet", 6, 0),
            new CatalogArmor("equipment_helmet_basic_hunterhat1", "Hunter Hat1 (투구)", "/px/equipment/helmet/basic/hunterhat1.png", "helmet", 11, 1),
            new CatalogArmor("equipment_helmet_basic_thiefhelm-paint", "Thief Helm (투구)", "/px/equipment/helmet/basic/thiefhelm-paint.png", "helmet", 18, 2),
            new CatalogArmor("equipment_helmet_vikings_vikingleatherhelm", "Viking Leather Helm (투구)", "/px/equipment/helmet/vikings/vikingleatherhelm.png", "helmet", 28, 3),
            new CatalogArmor("equipment_armor_basic_arieldress-paint", "Ariel Dress (갑옷)", "/px/equipment/armor/basic/arieldress-paint.png", "armor", 10, 0),
            new CatalogArmor("equipment_armor_basic_mercenaryarmor-paint", "Mercenary Armor (갑옷)", "/px/equipment/armor/basic/mercenaryarmor-paint.png", "armor", 18, 1),
            new CatalogArmor("equipment_armor_samurai_ninja3", "Ninja3 (갑옷)", "/px/equipment/armor/samurai/ninja3.png", "armor", 30, 2),
            new CatalogArmor("equipment_armor_vikings_vikingrougharmor3-paint", "Viking Rough Armor3 (갑옷)", "/px/equipment/armor/vikings/vikingrougharmor3-paint.png", "armor", 46, 3),
            new CatalogArmor("equipment_vest_basic_arieldress-paint", "Ariel Dress (조끼)", "/px/equipment/vest/basic/arieldress-paint.png", "vest", 8, 0),
            new CatalogArmor("equipment_vest_basic_medievalcook", "Medieval Cook (조끼)", "/px/equipment/vest/basic/medievalcook.png", "vest", 15, 1),
            new CatalogArmor("equipment_vest_samurai_ninja3", "Ninja3 (조끼)", "/px/equipment/vest/samurai/ninja3.png", "vest", 24, 2),
            new CatalogArmor("equipment_vest_vikings_vikingrougharmor3-paint", "Viking Rough Armor3 (조끼)", "/px/equipment/vest/vikings/vikingrougharmor3-paint.png", "vest", 37, 3),
            new CatalogArmor("equipment_belt_basic_arieldress-paint", "Ariel Dress (벨트)", "/px/equipment/belt/basic/arieldress-paint.png", "belt", 4, 0),
            new CatalogArmor("equipment_belt_basic_mercenaryarmor-paint", "Mercenary Armor (벨트)", "/px/equipment/belt/basic/mercenaryarmor-paint.png", "belt", 7, 1),
            new CatalogArmor("equipment_belt_samurai_ninja3", "Ninja3 (벨트)", "/px/equipment/belt/samurai/ninja3.png", "belt", 12, 2),
            new CatalogArmor("equipment_belt_vikings_vikingrougharmor3-paint", "Viking Rough Armor3 (벨트)", "/px/equipment/belt/vikings/vikingrougharmor3-paint.png", "belt", 19, 3),
            new CatalogArmor("equipment_boots_basic_arieldress-paint", "Ariel Dress (장화)", "/px/equipment/boots/basic/arieldress-paint.png", "boots", 5, 0),
            new CatalogArmor("equipment_boots_basic_mercenaryarmor-paint", "Mercenary Armor (장화)", "/px/equipment/boots/basic/mercenaryarmor-paint.png", "boots", 10, 1),
            new CatalogArmor("equipment_boots_samurai_ninja3", "Ninja3 (장화)", "/px/equipment/boots/samurai/ninja3.png", "boots", 15, 2),
            new CatalogArmor("equipment_boots_vikings_vikingrougharmor3-paint", "Viking Rough Armor3 (장화)", "/px/equipment/boots/vikings/vikingrougharmor3-paint.png", "boots", 24, 3),
            new CatalogArmor("equipment_gloves_basic_arieldress-paint", "Ariel Dress (장갑)", "/px/equipment/gloves/basic/arieldress-paint.png", "gloves", 4, 0),
            new CatalogArmor("equipment_gloves_basic_mercenaryarmor-paint", "Mercenary Armor (장갑)", "/px/equipment/gloves/basic/mercenaryarmor-paint.png", "gloves", 7, 1),
            new CatalogArmor("equipment_gloves_samurai_samuraielder", "Samurai Elder (장갑)", "/px/equipment/gloves/samurai/samuraielder.png", "gloves", 12, 2),
            new CatalogArmor("equipment_gloves_vikings_vikingrougharmor3-paint", "Viking Rough Armor3 (장갑)", "/px/equipment/gloves/vikings/vikingrougharmor3-paint.png", "gloves", 19, 3),
            new CatalogArmor("equipment_pauldrons_basic_arieldress-paint", "Ariel Dress (견갑)", "/px/equipment/pauldrons/basic/arieldress-paint.png", "pauldrons", 5, 0),
            new CatalogArmor("equipment_pauldrons_basic_mercenaryarmor-paint", "Mercenary Armor (견갑)", "/px/equipment/pauldrons/basic/mercenaryarmor-paint.png", "pauldrons", 10, 1),
            new CatalogArmor("equipment_pauldrons_samurai_ninja3", "Ninja3 (견갑)", "/px/equipment/pauldrons/samurai/ninja3.png", "pauldrons", 15, 2),
            new CatalogArmor("equipment_pauldrons_vikings_vikingrougharmor3-paint", "Viking Rough Armor3 (견갑)", "/px/equipment/pauldrons/vikings/vikingrougharmor3-paint.png", "pauldrons", 24, 3),
            new CatalogArmor("equipment_shield_basic_advancedgladiatorshield", "Advanced Gladiator Shield (방패)", "/px/equipment/shield/basic/advancedgladiatorshield.png", "shield", 8, 0),
            new CatalogArmor("equipment_shield_basic_guardshield2", "Guard Shield2 (방패)", "/px/equipment/shield/basic/guardshield2.png", "shield", 15, 1),
            new CatalogArmor("equipment_shield_knights_steelshield", "Steel Shield (방패)", "/px/equipment/shield/knights/steelshield.png", "shield", 24, 2),
            new CatalogArmor("equipment_shield_vikings_woodenshield3", "Wooden Shield3 (방패)", "/px/equipment/shield/vikings/woodenshield3.png", "shield", 37, 3),
            new CatalogArmor("equipment_cape_basic_cotttoncape-paint", "Cottton Cape (망토)", "/px/equipment/cape/basic/cotttoncape-paint.png", "cape", 3, 0),
            new CatalogArmor("equipment_cape_basic_heroiccape-paint", "Heroic Cape (망토)", "/px/equipment/cape/basic/heroiccape-paint.png", "cape", 6, 1),
            new CatalogArmor("equipment_cape_basic_oldcape2-paint", "Old Cape2 (망토)", "/px/equipment/cape/basic/oldcape2-paint.png", "cape", 9, 2),
            new CatalogArmor("equipment_cape_basic_vampirecape-paint", "Vampire Cape (망토)", "/px/equipment/cape/basic/vampirecape-paint.png", "cape", 15, 3),
            new CatalogArmor("equipment_back_basic_arrowquiver", "Arrow Quiver (등)", "/px/equipment/back/basic/arrowquiver.png", "back", 3, 0),
            new CatalogArmor("equipment_back_basic_arrowquiver3", "Arrow Quiver3 (등)", "/px/equipment/back/basic/arrowquiver3.png", "back", 6, 1),
            new CatalogArmor("equipment_back_basic_smallbackpack", "Small Backpack (등)", "/px/equipment/back/basic/smallbackpack.png", "back", 9, 2),
            new CatalogArmor("equipment_back_basic_travallerbackpack", "Travaller Backpack (등)", "/px/equipment/back/basic/travallerbackpack.png", "back", 15, 3),
            new CatalogArmor("equipment_mask_basic_banditmask-paint", "Bandit Mask (가면)", "/px/equipment/mask/basic/banditmask-paint.png", "mask", 3, 0),
            new CatalogArmor("equipment_mask_basic_clothmask", "Cloth Mask (가면)", "/px/equipment/mask/basic/clothmask.png", "mask", 6, 1),
            new CatalogArmor("equipment_mask_basic_mask2-paint", "Mask2 (가면)", "/px/equipment/mask/basic/mask2-paint.png", "mask", 9, 2),
            new CatalogArmor("equipment_mask_basic_shamanmask-paint", "Shaman Mask (가면)", "/px/equipment/mask/basic/shamanmask-paint.png", "mask", 15, 3),
            new CatalogArmor("equipment_glasses_basic_librarianglasses", "Librarian Glasses (안경)", "/px/equipment/glasses/basic/librarianglasses.png", "glasses", 2, 0),
            new CatalogArmor("equipment_glasses_basic_steampunkglasses", "Steampunk Glasses (안경)", "/px/equipment/glasses/basic/steampunkglasses.png", "glasses", 4, 1),
            new CatalogArmor("equipment_earrings_basic_banan", "Banan (귀걸이)", "/px/equipment/earrings/basic/banan.png", "earrings", 2, 0),
            new CatalogArmor("equipment_earrings_basic_goldenearring", "Golden Earring (귀걸이)", "/px/equipment/earrings/basic/goldenearring.png", "earrings", 4, 1),
            new CatalogArmor("equipment_earrings_basic_worm", "Worm (귀걸이)", "/px/equipment/earrings/basic/worm.png", "earrings", 6, 2)
        };

        /// <summary>
        /// Recipe rows take an id, a display name, an image path, a result made of an item id and
        /// an amount, and an array of inputs, each an item key with an amount. In every row here,
        /// the result id equals the recipe's first string, the amount is 1, and the name and path
        /// repeat those of the matching weapon or armor row. Every recipe id contains _basic_, so
        /// equipment_bow_samurai_samuraibow1 or equipment_shield_knights_steelshield have no
        /// recipe. Each input key appears at most once per recipe. For example, Old Bow needs stick
        /// 2, rope 3 and ingot_T1 2, seven units in all.
        /// </summary>
        public static readonly CatalogRecipe[] CATALOG_RECIPES = new[]
        {
            new CatalogRecipe("equipment_bow_basic_battlebow", "Battle Bow", "/px/equipment/bow/basic/battlebow.png", new CatalogRecipeResult("equipment_bow_basic_battlebow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 2),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_familybow", "Family Bow", "/px/equipment/bow/basic/familybow.png", new CatalogRecipeResult("equipment_bow_basic_familybow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_golddragon", "Gold Dragon", "/px/equipment/bow/basic/golddragon.png", new CatalogRecipeResult("equipment_bow_basic_golddragon", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_hornbow", "Horn Bow", "/px/equipment/bow/basic/hornbow.png", new CatalogRecipeResult("equipment_bow_basic_hornbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 2),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_hunterbow", "Hunter Bow", "/px/equipment/bow/basic/hunterbow.png", new CatalogRecipeResult("equipment_bow_basic_hunterbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 2),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_marauderbow", "Marauder Bow", "/px/equipment/bow/basic/marauderbow.png", new CatalogRecipeResult("equipment_bow_basic_marauderbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_huntershortbow", "Hunter Short Bow", "/px/equipment/bow/basic/huntershortbow.png", new CatalogRecipeResult("equipment_bow_basic_huntershortbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_oldbow", "Old Bow", "/px/equipment/bow/basic/oldbow.png", new CatalogRecipeResult("equipment_bow_basic_oldbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 3),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_orcbow", "Orc Bow", "/px/equipment/bow/basic/orcbow.png", new CatalogRecipeResult("equipment_bow_basic_orcbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_pathfinderbow", "Path Finder Bow", "/px/equipment/bow/basic/pathfinderbow.png", new CatalogRecipeResult("equipment_bow_basic_pathfinderbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_rangerbow", "Ranger Bow", "/px/equipment/bow/basic/rangerbow.png", new CatalogRecipeResult("equipment_bow_basic_rangerbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 3),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_royalarcherbow", "Royal Archer Bow", "/px/equipment/bow/basic/royalarcherbow.png", new CatalogRecipeResult("equipment_bow_basic_royalarcherbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_scoutbow", "Scout Bow", "/px/equipment/bow/basic/scoutbow.png", new CatalogRecipeResult("equipment_bow_basic_scoutbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 2),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_sniperbow", "Sniper Bow", "/px/equipment/bow/basic/sniperbow.png", new CatalogRecipeResult("equipment_bow_basic_sniperbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 3),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_scoutshortbow", "Scout Short Bow", "/px/equipment/bow/basic/scoutshortbow.png", new CatalogRecipeResult("equipment_bow_basic_scoutshortbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_bow_basic_witchhunterbow", "Witch Hunter Bow", "/px/equipment/bow/basic/witchhunterbow.png", new CatalogRecipeResult("equipment_bow_basic_witchhunterbow", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("rope", 3),
                new CatalogRecipeInput("ingot_T1", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_axe_dreadcleaver", "Dread Cleaver", "/px/equipment/meleeweapon1h/basic/axe/dreadcleaver.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_axe_dreadcleaver", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_axe_runicaxe", "Runic Axe", "/px/equipment/meleeweapon1h/basic/axe/runicaxe.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_axe_runicaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_axe_smallaxe", "Small Axe", "/px/equipment/meleeweapon1h/basic/axe/smallaxe.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_axe_smallaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_axe_stoneaxe", "Stone Axe", "/px/equipment/meleeweapon1h/basic/axe/stoneaxe.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_axe_stoneaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_axe_woodcutteraxe", "Woodcutter Axe", "/px/equipment/meleeweapon1h/basic/axe/woodcutteraxe.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_axe_woodcutteraxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_dagger_aspenstake", "Aspen Stake", "/px/equipment/meleeweapon1h/basic/dagger/aspenstake.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_dagger_aspenstake", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_dagger_bronzedagger", "Bronze Dagger", "/px/equipment/meleeweapon1h/basic/dagger/bronzedagger.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_dagger_bronzedagger", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_dagger_hunterknife-paint", "Hunter Knife", "/px/equipment/meleeweapon1h/basic/dagger/hunterknife-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_dagger_hunterknife-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_dagger_shortdagger-paint", "Short Dagger", "/px/equipment/meleeweapon1h/basic/dagger/shortdagger-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_dagger_shortdagger-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_blacksmithhammer", "Blacksmith Hammer", "/px/equipment/meleeweapon1h/basic/hammer/blacksmithhammer.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_blacksmithhammer", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_boneclub", "Bone Club", "/px/equipment/meleeweapon1h/basic/hammer/boneclub.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_boneclub", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_darkstonehammer", "Dark Stone Hammer", "/px/equipment/meleeweapon1h/basic/hammer/darkstonehammer.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_darkstonehammer", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_ironhammer", "Iron Hammer", "/px/equipment/meleeweapon1h/basic/hammer/ironhammer.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_ironhammer", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_rustedhammer", "Rusted Hammer", "/px/equipment/meleeweapon1h/basic/hammer/rustedhammer.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_rustedhammer", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_morgenstern", "Morgenstern", "/px/equipment/meleeweapon1h/basic/hammer/morgenstern.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_morgenstern", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_warhammer", "War Hammer", "/px/equipment/meleeweapon1h/basic/hammer/warhammer.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_warhammer", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_woodenclub", "Wooden Club", "/px/equipment/meleeweapon1h/basic/hammer/woodenclub.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_woodenclub", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_woodenmace", "Wooden Mace", "/px/equipment/meleeweapon1h/basic/hammer/woodenmace.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_woodenmace", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_hammer_woodenspikedclub", "Wooden Spiked Club", "/px/equipment/meleeweapon1h/basic/hammer/woodenspikedclub.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_hammer_woodenspikedclub", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_assassindagger-paint", "Assassin Dagger", "/px/equipment/meleeweapon1h/basic/sword/assassindagger-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_assassindagger-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_deserterdagger-paint", "Deserter Dagger", "/px/equipment/meleeweapon1h/basic/sword/deserterdagger-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_deserterdagger-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_bilbo", "Bilbo", "/px/equipment/meleeweapon1h/basic/sword/bilbo.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_bilbo", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_familysword", "Family Sword", "/px/equipment/meleeweapon1h/basic/sword/familysword.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_familysword", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_firewarriorsword1", "Fire Warrior Sword1", "/px/equipment/meleeweapon1h/basic/sword/firewarriorsword1.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_firewarriorsword1", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_guardsword1-paint", "Guard Sword1", "/px/equipment/meleeweapon1h/basic/sword/guardsword1-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_guardsword1-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_firewarriorsword2", "Fire Warrior Sword2", "/px/equipment/meleeweapon1h/basic/sword/firewarriorsword2.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_firewarriorsword2", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_guardsword2-paint", "Guard Sword2", "/px/equipment/meleeweapon1h/basic/sword/guardsword2-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_guardsword2-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_inquisitorsword1-paint", "Inquisitor Sword1", "/px/equipment/meleeweapon1h/basic/sword/inquisitorsword1-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_inquisitorsword1-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_inquisitorsword2-paint", "Inquisitor Sword2", "/px/equipment/meleeweapon1h/basic/sword/inquisitorsword2-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_inquisitorsword2-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_inquisitorsword3-paint", "Inquisitor Sword3", "/px/equipment/meleeweapon1h/basic/sword/inquisitorsword3-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_inquisitorsword3-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_knightsword-paint", "Knight Sword", "/px/equipment/meleeweapon1h/basic/sword/knightsword-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_knightsword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_inquisitorsword4-paint", "Inquisitor Sword4", "/px/equipment/meleeweapon1h/basic/sword/inquisitorsword4-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_inquisitorsword4-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_machete-paint", "Machete", "/px/equipment/meleeweapon1h/basic/sword/machete-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_machete-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_manticoresword", "Manticore Sword", "/px/equipment/meleeweapon1h/basic/sword/manticoresword.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_manticoresword", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_magicsword-paint", "Magic Sword", "/px/equipment/meleeweapon1h/basic/sword/magicsword-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_magicsword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_militiamanshortsword-paint", "Militiaman Short Sword", "/px/equipment/meleeweapon1h/basic/sword/militiamanshortsword-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_militiamanshortsword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_morgana", "Morgana", "/px/equipment/meleeweapon1h/basic/sword/morgana.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_morgana", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_shortsword-paint", "Short Sword", "/px/equipment/meleeweapon1h/basic/sword/shortsword-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_shortsword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_rustysword", "Rusty Sword", "/px/equipment/meleeweapon1h/basic/sword/rustysword.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_rustysword", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_shortironkatana-paint", "Short Iron Katana", "/px/equipment/meleeweapon1h/basic/sword/shortironkatana-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_shortironkatana-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_slavesword-paint", "Slave Sword", "/px/equipment/meleeweapon1h/basic/sword/slavesword-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_slavesword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_smallsword", "Smallsword", "/px/equipment/meleeweapon1h/basic/sword/smallsword.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_smallsword", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_stoccata", "Stoccata", "/px/equipment/meleeweapon1h/basic/sword/stoccata.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_stoccata", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_sword_trainingsword-paint", "Training Sword", "/px/equipment/meleeweapon1h/basic/sword/trainingsword-paint.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_sword_trainingsword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_bishopwand", "Bishop Wand", "/px/equipment/meleeweapon1h/basic/wand/bishopwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_bishopwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_cardinalwand", "Cardinal Wand", "/px/equipment/meleeweapon1h/basic/wand/cardinalwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_cardinalwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_clericwand1", "Cleric Wand1", "/px/equipment/meleeweapon1h/basic/wand/clericwand1.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_clericwand1", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 3)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_clericwand2", "Cleric Wand2", "/px/equipment/meleeweapon1h/basic/wand/clericwand2.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_clericwand2", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_cursedbone", "Cursed Bone", "/px/equipment/meleeweapon1h/basic/wand/cursedbone.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_cursedbone", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_drownedgoblinhand", "Drowned Goblin Hand", "/px/equipment/meleeweapon1h/basic/wand/drownedgoblinhand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_drownedgoblinhand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_druidwand", "Druid Wand", "/px/equipment/meleeweapon1h/basic/wand/druidwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_druidwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_dwellerwand", "Dweller Wand", "/px/equipment/meleeweapon1h/basic/wand/dwellerwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_dwellerwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_fireadeptwand1", "Fire Adept Wand1", "/px/equipment/meleeweapon1h/basic/wand/fireadeptwand1.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_fireadeptwand1", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_firewizardwand", "Fire Wizard Wand", "/px/equipment/meleeweapon1h/basic/wand/firewizardwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_firewizardwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 3)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_fireadeptwand2", "Fire Adept Wand2", "/px/equipment/meleeweapon1h/basic/wand/fireadeptwand2.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_fireadeptwand2", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_fishingrod", "Fishing Rod", "/px/equipment/meleeweapon1h/basic/wand/fishingrod.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_fishingrod", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 3)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_hardwoodwand", "Hardwood Wand", "/px/equipment/meleeweapon1h/basic/wand/hardwoodwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_hardwoodwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_hermitwand", "Hermit Wand", "/px/equipment/meleeweapon1h/basic/wand/hermitwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_hermitwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 3)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_icewizardwand", "Ice Wizard Wand", "/px/equipment/meleeweapon1h/basic/wand/icewizardwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_icewizardwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_magicwandtypea", "Magic Wand Type A", "/px/equipment/meleeweapon1h/basic/wand/magicwandtypea.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_magicwandtypea", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_magicwandtypeb", "Magic Wand Type B", "/px/equipment/meleeweapon1h/basic/wand/magicwandtypeb.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_magicwandtypeb", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_magicwandtypec", "Magic Wand Type C", "/px/equipment/meleeweapon1h/basic/wand/magicwandtypec.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_magicwandtypec", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_malformedstaff", "Malformed Staff", "/px/equipment/meleeweapon1h/basic/wand/malformedstaff.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_malformedstaff", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 3)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_pyromancerwand", "Pyromancer Wand", "/px/equipment/meleeweapon1h/basic/wand/pyromancerwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_pyromancerwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_shamanwand", "Shaman Wand", "/px/equipment/meleeweapon1h/basic/wand/shamanwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_shamanwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_stormbringerwand", "Storm Bringer Wand", "/px/equipment/meleeweapon1h/basic/wand/stormbringerwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_stormbringerwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_warlockwand", "Warlock Wand", "/px/equipment/meleeweapon1h/basic/wand/warlockwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_warlockwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_wateradeptwand2", "Water Adept Wand2", "/px/equipment/meleeweapon1h/basic/wand/wateradeptwand2.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_wateradeptwand2", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_wateradeptwand1", "Water Adept Wand1", "/px/equipment/meleeweapon1h/basic/wand/wateradeptwand1.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_wateradeptwand1", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_witchwand", "Witch Wand", "/px/equipment/meleeweapon1h/basic/wand/witchwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_witchwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 3)
            }),
            new CatalogRecipe("equipment_meleeweapon1h_basic_wand_waterwizardwand", "Water Wizard Wand", "/px/equipment/meleeweapon1h/basic/wand/waterwizardwand.png", new CatalogRecipeResult("equipment_meleeweapon1h_basic_wand_waterwizardwand", 1), new[]
            {
                new CatalogRecipeInput("stick", 2),
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 2)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_berserkaxe", "Berserk Axe", "/px/equipment/meleeweapon2h/basic/axe/berserkaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_berserkaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_brasspickaxe", "Brass Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/brasspickaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_brasspickaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_copperpickaxe", "Copper Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/copperpickaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_copperpickaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_ironpickaxe", "Iron Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/ironpickaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_ironpickaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_rustedpickaxe", "Rusted Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/rustedpickaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_rustedpickaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_bronzepickaxe", "Bronze Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/bronzepickaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_bronzepickaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_destroyeraxe", "Destroyer Axe", "/px/equipment/meleeweapon2h/basic/axe/destroyeraxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_destroyeraxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_scythe", "Scythe", "/px/equipment/meleeweapon2h/basic/axe/scythe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_scythe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_oldpoleaxe", "Old Poleaxe", "/px/equipment/meleeweapon2h/basic/axe/oldpoleaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_oldpoleaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_steelaxe", "Steel Axe", "/px/equipment/meleeweapon2h/basic/axe/steelaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_steelaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_steelpickaxe", "Steel Pickaxe", "/px/equipment/meleeweapon2h/basic/axe/steelpickaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_steelpickaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_hammer_baseballbat", "Baseball Bat", "/px/equipment/meleeweapon2h/basic/hammer/baseballbat.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_hammer_baseballbat", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_axe_woodcutterpoleaxe", "Woodcutter Poleaxe", "/px/equipment/meleeweapon2h/basic/axe/woodcutterpoleaxe.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_axe_woodcutterpoleaxe", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_hammer_blackhammer", "Black Hammer", "/px/equipment/meleeweapon2h/basic/hammer/blackhammer.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_hammer_blackhammer", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_hammer_gatecrusher", "Gate Crusher", "/px/equipment/meleeweapon2h/basic/hammer/gatecrusher.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_hammer_gatecrusher", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_hammer_longhammer", "Long Hammer", "/px/equipment/meleeweapon2h/basic/hammer/longhammer.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_hammer_longhammer", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_hammer_titanhammer", "Titan Hammer", "/px/equipment/meleeweapon2h/basic/hammer/titanhammer.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_hammer_titanhammer", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_hammer_twohandedwoodenmace", "Two Handed Wooden Mace", "/px/equipment/meleeweapon2h/basic/hammer/twohandedwoodenmace.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_hammer_twohandedwoodenmace", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_hammer_warclub", "War Club", "/px/equipment/meleeweapon2h/basic/hammer/warclub.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_hammer_warclub", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_spear_halberd", "Halberd", "/px/equipment/meleeweapon2h/basic/spear/halberd.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_spear_halberd", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_spear_cataphractspear", "Cataphract Spear", "/px/equipment/meleeweapon2h/basic/spear/cataphractspear.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_spear_cataphractspear", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_spear_harpoon", "Harpoon", "/px/equipment/meleeweapon2h/basic/spear/harpoon.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_spear_harpoon", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_spear_siegespear", "Siege Spear", "/px/equipment/meleeweapon2h/basic/spear/siegespear.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_spear_siegespear", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_spear_woodenstake", "Wooden Stake", "/px/equipment/meleeweapon2h/basic/spear/woodenstake.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_spear_woodenstake", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_spear_spear", "Spear", "/px/equipment/meleeweapon2h/basic/spear/spear.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_spear_spear", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_sword_broadsword", "Broad Sword", "/px/equipment/meleeweapon2h/basic/sword/broadsword.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_sword_broadsword", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_sword_fireknightsword-paint", "Fire Knight Sword", "/px/equipment/meleeweapon2h/basic/sword/fireknightsword-paint.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_sword_fireknightsword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_sword_mercenarysword1-paint", "Mercenary Sword1", "/px/equipment/meleeweapon2h/basic/sword/mercenarysword1-paint.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_sword_mercenarysword1-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_sword_heavysword-paint", "Heavy Sword", "/px/equipment/meleeweapon2h/basic/sword/heavysword-paint.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_sword_heavysword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 7),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_sword_mercenarysword2-paint", "Mercenary Sword2", "/px/equipment/meleeweapon2h/basic/sword/mercenarysword2-paint.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_sword_mercenarysword2-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_sword_paladinsword-paint", "Paladin Sword", "/px/equipment/meleeweapon2h/basic/sword/paladinsword-paint.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_sword_paladinsword-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_meleeweapon2h_basic_sword_zweihander-paint", "Zweihander", "/px/equipment/meleeweapon2h/basic/sword/zweihander-paint.png", new CatalogRecipeResult("equipment_meleeweapon2h_basic_sword_zweihander-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("stick", 1)
            }),
            new CatalogRecipe("equipment_helmet_basic_advanceddipperhat", "Advanced Dipper Hat (투구)", "/px/equipment/helmet/basic/advanceddipperhat.png", new CatalogRecipeResult("equipment_helmet_basic_advanceddipperhat", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_helmet_basic_hunterhat1", "Hunter Hat1 (투구)", "/px/equipment/helmet/basic/hunterhat1.png", new CatalogRecipeResult("equipment_helmet_basic_hunterhat1", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_helmet_basic_thiefhelm-paint", "Thief Helm (투구)", "/px/equipment/helmet/basic/thiefhelm-paint.png", new CatalogRecipeResult("equipment_helmet_basic_thiefhelm-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_armor_basic_arieldress-paint", "Ariel Dress (갑옷)", "/px/equipment/armor/basic/arieldress-paint.png", new CatalogRecipeResult("equipment_armor_basic_arieldress-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_armor_basic_mercenaryarmor-paint", "Mercenary Armor (갑옷)", "/px/equipment/armor/basic/mercenaryarmor-paint.png", new CatalogRecipeResult("equipment_armor_basic_mercenaryarmor-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 6),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_vest_basic_arieldress-paint", "Ariel Dress (조끼)", "/px/equipment/vest/basic/arieldress-paint.png", new CatalogRecipeResult("equipment_vest_basic_arieldress-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_vest_basic_medievalcook", "Medieval Cook (조끼)", "/px/equipment/vest/basic/medievalcook.png", new CatalogRecipeResult("equipment_vest_basic_medievalcook", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_belt_basic_arieldress-paint", "Ariel Dress (벨트)", "/px/equipment/belt/basic/arieldress-paint.png", new CatalogRecipeResult("equipment_belt_basic_arieldress-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 1)
            }),
            new CatalogRecipe("equipment_belt_basic_mercenaryarmor-paint", "Mercenary Armor (벨트)", "/px/equipment/belt/basic/mercenaryarmor-paint.png", new CatalogRecipeResult("equipment_belt_basic_mercenaryarmor-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 2)
            }),
            new CatalogRecipe("equipment_boots_basic_arieldress-paint", "Ariel Dress (장화)", "/px/equipment/boots/basic/arieldress-paint.png", new CatalogRecipeResult("equipment_boots_basic_arieldress-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 1)
            }),
            new CatalogRecipe("equipment_boots_basic_mercenaryarmor-paint", "Mercenary Armor (장화)", "/px/equipment/boots/basic/mercenaryarmor-paint.png", new CatalogRecipeResult("equipment_boots_basic_mercenaryarmor-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 4),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 2)
            }),
            new CatalogRecipe("equipment_gloves_basic_arieldress-paint", "Ariel Dress (장갑)", "/px/equipment/gloves/basic/arieldress-paint.png", new CatalogRecipeResult("equipment_gloves_basic_arieldress-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 1)
            }),
            new CatalogRecipe("equipment_gloves_basic_mercenaryarmor-paint", "Mercenary Armor (장갑)", "/px/equipment/gloves/basic/mercenaryarmor-paint.png", new CatalogRecipeResult("equipment_gloves_basic_mercenaryarmor-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 2)
            }),
            new CatalogRecipe("equipment_pauldrons_basic_arieldress-paint", "Ariel Dress (견갑)", "/px/equipment/pauldrons/basic/arieldress-paint.png", new CatalogRecipeResult("equipment_pauldrons_basic_arieldress-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 2),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_pauldrons_basic_mercenaryarmor-paint", "Mercenary Armor (견갑)", "/px/equipment/pauldrons/basic/mercenaryarmor-paint.png", new CatalogRecipeResult("equipment_pauldrons_basic_mercenaryarmor-paint", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 4),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_shield_basic_advancedgladiatorshield", "Advanced Gladiator Shield (방패)", "/px/equipment/shield/basic/advancedgladiatorshield.png", new CatalogRecipeResult("equipment_shield_basic_advancedgladiatorshield", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 3),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_shield_basic_guardshield2", "Guard Shield2 (방패)", "/px/equipment/shield/basic/guardshield2.png", new CatalogRecipeResult("equipment_shield_basic_guardshield2", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 5),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_cape_basic_cotttoncape-paint", "Cottton Cape (망토)", "/px/equipment/cape/basic/cotttoncape-paint.png", new CatalogRecipeResult("equipment_cape_basic_cotttoncape-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 1)
            }),
            new CatalogRecipe("equipment_cape_basic_heroiccape-paint", "Heroic Cape (망토)", "/px/equipment/cape/basic/heroiccape-paint.png", new CatalogRecipeResult("equipment_cape_basic_heroiccape-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 2)
            }),
            new CatalogRecipe("equipment_cape_basic_oldcape2-paint", "Old Cape2 (망토)", "/px/equipment/cape/basic/oldcape2-paint.png", new CatalogRecipeResult("equipment_cape_basic_oldcape2-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 3)
            }),
            new CatalogRecipe("equipment_cape_basic_vampirecape-paint", "Vampire Cape (망토)", "/px/equipment/cape/basic/vampirecape-paint.png", new CatalogRecipeResult("equipment_cape_basic_vampirecape-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 4),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 4)
            }),
            new CatalogRecipe("equipment_back_basic_arrowquiver", "Arrow Quiver (등)", "/px/equipment/back/basic/arrowquiver.png", new CatalogRecipeResult("equipment_back_basic_arrowquiver", 1), new[]
            {
                new CatalogRecipeInput("cloth", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 1)
            }),
            new CatalogRecipe("equipment_back_basic_arrowquiver3", "Arrow Quiver3 (등)", "/px/equipment/back/basic/arrowquiver3.png", new CatalogRecipeResult("equipment_back_basic_arrowquiver3", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 2)
            }),
            new CatalogRecipe("equipment_back_basic_smallbackpack", "Small Backpack (등)", "/px/equipment/back/basic/smallbackpack.png", new CatalogRecipeResult("equipment_back_basic_smallbackpack", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 3)
            }),
            new CatalogRecipe("equipment_back_basic_travallerbackpack", "Travaller Backpack (등)", "/px/equipment/back/basic/travallerbackpack.png", new CatalogRecipeResult("equipment_back_basic_travallerbackpack", 1), new[]
            {
                new CatalogRecipeInput("cloth", 4),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 4)
            }),
            new CatalogRecipe("equipment_mask_basic_banditmask-paint", "Bandit Mask (가면)", "/px/equipment/mask/basic/banditmask-paint.png", new CatalogRecipeResult("equipment_mask_basic_banditmask-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 2),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 1)
            }),
            new CatalogRecipe("equipment_mask_basic_clothmask", "Cloth Mask (가면)", "/px/equipment/mask/basic/clothmask.png", new CatalogRecipeResult("equipment_mask_basic_clothmask", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 2)
            }),
            new CatalogRecipe("equipment_mask_basic_mask2-paint", "Mask2 (가면)", "/px/equipment/mask/basic/mask2-paint.png", new CatalogRecipeResult("equipment_mask_basic_mask2-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 3),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 3)
            }),
            new CatalogRecipe("equipment_mask_basic_shamanmask-paint", "Shaman Mask (가면)", "/px/equipment/mask/basic/shamanmask-paint.png", new CatalogRecipeResult("equipment_mask_basic_shamanmask-paint", 1), new[]
            {
                new CatalogRecipeInput("cloth", 4),
                new CatalogRecipeInput("rope", 1),
                new CatalogRecipeInput("hide", 4)
            }),
            new CatalogRecipe("equipment_glasses_basic_librarianglasses", "Librarian Glasses (안경)", "/px/equipment/glasses/basic/librarianglasses.png", new CatalogRecipeResult("equipment_glasses_basic_librarianglasses", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 1),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_glasses_basic_steampunkglasses", "Steampunk Glasses (안경)", "/px/equipment/glasses/basic/steampunkglasses.png", new CatalogRecipeResult("equipment_glasses_basic_steampunkglasses", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 1),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_earrings_basic_banan", "Banan (귀걸이)", "/px/equipment/earrings/basic/banan.png", new CatalogRecipeResult("equipment_earrings_basic_banan", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 1),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_earrings_basic_goldenearring", "Golden Earring (귀걸이)", "/px/equipment/earrings/basic/goldenearring.png", new CatalogRecipeResult("equipment_earrings_basic_goldenearring", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 1),
                new CatalogRecipeInput("cloth", 1)
            }),
            new CatalogRecipe("equipment_earrings_basic_worm", "Worm (귀걸이)", "/px/equipment/earrings/basic/worm.png", new CatalogRecipeResult("equipment_earrings_basic_worm", 1), new[]
            {
                new CatalogRecipeInput("ingot_T1", 1),
                new CatalogRecipeInput("cloth", 1)
            })
        };

        /// <summary>
        /// C# runs static field initializers from top to bottom, so this field is declared after
        /// the three arrays. If it were moved above CATALOG_WEAPONS, BuildWeaponMap would read a
        /// null array and throw at its Length access. The type would then fail on first use with a
        /// TypeInitializationException. The map uses the default string comparer, which is ordinal
        /// and case-sensitive, so "Equipment_bow_basic_battlebow" misses. Reading a missing key
        /// through the indexer throws KeyNotFoundException, while TryGetValue returns false, and a
        /// null key throws ArgumentNullException.
        /// </summary>
        public static readonly Dictionary<string, CatalogWeapon> CATALOG_WEAPONS_BY_KEY = BuildWeaponMap();
        /// <summary>
        /// Armor rows get their own map, separate from weapons, so a weapon id looked up here
        /// misses even though both tables share the equipment_ prefix. A caller holding an id of
        /// unknown kind has to try both maps. This map is filled once during type initialization
        /// and never rebuilt. A row written into CATALOG_ARMORS afterwards is not seen here, and an
        /// entry added to this dictionary does not appear in the array.
        /// </summary>
        public static readonly Dictionary<string, CatalogArmor> CATALOG_ARMORS_BY_KEY = BuildArmorMap();
        /// <summary>
        /// Declared last, so CATALOG_RECIPES already exists when BuildRecipeMap runs. The recipe
        /// rows' first strings reuse the same id strings as the weapon and armor rows they produce.
        /// Each dictionary keeps its own keys, so the same string can be a key here and in one of
        /// the other two maps without clashing. Items without a recipe row, which includes every
        /// non-basic id, are absent from this map even though the weapon or armor map holds them.
        /// </summary>
        public static readonly Dictionary<string, CatalogRecipe> CATALOG_RECIPES_BY_KEY = BuildRecipeMap();

        /// <summary>
        /// Walks CATALOG_WEAPONS once in array order and stores each row under its Id. The filled
        /// dictionary becomes CATALOG_WEAPONS_BY_KEY. It is called only from that field's static
        /// initializer, which the runtime executes once, so the loop needs no locking. An empty
        /// array would yield an empty map rather than an error.
        /// </summary>
        private static Dictionary<string, CatalogWeapon> BuildWeaponMap()
        {
            // Pre-sizing to the array length lets the dictionary hold every row without growing
            // and rehashing partway through the loop.
            var map = new Dictionary<string, CatalogWeapon>(CATALOG_WEAPONS.Length);
            // Uses the indexer rather than Add, so a repeated Id does not throw. Instead the later
            // row silently replaces the earlier one, and the map ends up with fewer entries than
            // the array. The replaced row still turns up when scanning CATALOG_WEAPONS but can
            // never be found by key. A row whose Id is null makes the indexer throw
            // ArgumentNullException, which fails type initialization.
            foreach (var w in CATALOG_WEAPONS) map[w.Id] = w;
            // The returned instance is the one stored in the readonly field, so this local and
            // CATALOG_WEAPONS_BY_KEY refer to the same dictionary.
            return map;
        }

        /// <summary>
        /// Follows the weapon builder's pattern over CATALOG_ARMORS, and it too depends on its
        /// array being initialized first. Rows that share a base display name across slots do not
        /// overwrite one another, because the key is the Id and not the name.
        /// </summary>
        private static Dictionary<string, CatalogArmor> BuildArmorMap()
        {
            // Capacity equals the armor row count, so filling the map needs no resize.
            var map = new Dictionary<string, CatalogArmor>(CATALOG_ARMORS.Length);
            // Indexer assignment again: if two armor rows share an Id, only the one later in
            // CATALOG_ARMORS is kept, and a null Id throws during type initialization.
            foreach (var a in CATALOG_ARMORS) map[a.Id] = a;
            // The result becomes CATALOG_ARMORS_BY_KEY, after which the recipe map is built for
            // the last field.
            return map;
        }

        /// <summary>
        /// Each whole CatalogRecipe is stored, including its result and input array, so one lookup
        /// gives the full ingredient list without a second search. A recipe's result id and its
        /// input keys are plain strings, stored here as given. Their link to the weapon and armor
        /// maps exists only as matching text.
        /// </summary>
        private static Dictionary<string, CatalogRecipe> BuildRecipeMap()
        {
            // Sized to CATALOG_RECIPES.Length, which is smaller than the weapon and armor counts
            // combined, since only _basic_ ids have recipe rows.
            var map = new Dictionary<string, CatalogRecipe>(CATALOG_RECIPES.Length);
            // As in the other builders, a later recipe row wins on a duplicate Id. Recipes have
            // their own dictionary, so a recipe Id equal to a weapon or armor Id does not collide.
            foreach (var r in CATALOG_RECIPES) map[r.Id] = r;
            // This value fills CATALOG_RECIPES_BY_KEY, the last static field, so once it returns
            // all three maps are ready and the class's static initialization is complete.
            return map;
        }
    }
}
