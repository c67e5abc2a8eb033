/*
 * Fixed lookup tables, keyed by the suffixes of the give effect codes, that give the game's weapon
 * and item ids, the weapons and ammo each of Leon and Claire may get, the weapons that need two
 * slots, and the rounds that come loaded or in one package. The keys tie the tables together:
 * every weapon in either character's set has an entry in WeaponIds and WeaponAmmo, and every ammo
 * in either ammo set has one in AmmoItems and AmmoAmounts.
 */
using System.Collections.Generic;

namespace RE2DotNet_CC
{
    /// <summary>
    /// The game's item ids and which weapons and ammo belong to which character. Keys are the
    /// suffixes of the giveweap_, giveammo_ and giveheal_ effect codes.
    /// </summary>
    public static class ItemData
    {
        /// <summary>
        /// Weapon keys open to Leon; atm4, knife, antitank, grenade and flash are in both this set
        /// and ClaireWeapons, while emf has an id and rounds but is in neither set.
        /// </summary>
        public static readonly HashSet<string> LeonWeapons = new()
        {
            "matilda", "m19", "jmb", "w870", "mq11", "lightning", "flame",
            "atm4", "knife", "antitank", "grenade", "flash"
        };

        /// <summary>
        /// Weapon keys open to Claire; quick, mup, broom, sls60, le5, gm79 and spark are hers
        /// alone.
        /// </summary>
        public static readonly HashSet<string> ClaireWeapons = new()
        {
            "quick", "mup", "broom", "sls60", "le5", "gm79", "spark",
            "atm4", "knife", "antitank", "grenade", "flash"
        };

        /// <summary>The game's weapon ids (the slots' WeaponType), keyed like the giveweap_ codes.</summary>
        public static readonly Dictionary<string, int> WeaponIds = new()
        {
            ["matilda"] = 1,
            ["m19"] = 2,
            ["jmb"] = 3,
            ["quick"] = 4,
            ["mup"] = 7,
            ["broom"] = 8,
            ["sls60"] = 9,
            ["w870"] = 11,
            ["mq11"] = 21,
            ["le5"] = 23,
            ["lightning"] = 31,
            ["gm79"] = 42,
            ["flame"] = 43,
            ["spark"] = 44,
            ["atm4"] = 45,
            ["knife"] = 46,
            ["antitank"] = 49,
            ["emf"] = 51,
            ["grenade"] = 65,
            ["flash"] = 66,
        };

        /// <summary>Weapons that take two inventory slots.</summary>
        public static readonly HashSet<string> BigWeapons = new()
        {
            "w870", "mq11", "le5", "gm79", "flame", "spark", "atm4", "antitank"
        };

        /// <summary>How many rounds a given weapon comes loaded with.</summary>
        public static readonly Dictionary<string, int> WeaponAmmo = new()
        {
            ["matilda"] = 15,
            ["m19"] = 8,
            ["jmb"] = 13,
            ["quick"] = 6,
            ["mup"] = 16,
            ["broom"] = 14,
            ["sls60"] = 5,
            ["w870"] = 4,
            ["mq11"] = 50,
            ["le5"] = 32,
            ["lightning"] = 7,
            ["gm79"] = 1,
            ["flame"] = 100,
            ["spark"] = 100,
            ["atm4"] = 1,
            ["knife"] = 1,
            ["antitank"] = 1,
            ["emf"] = 1,
            ["grenade"] = 1,
            ["flash"] = 1,
        };

        /// <summary>
        /// Ammo keys open to Leon; handgun and large are shared with ClaireAmmo.
        /// </summary>
        public static readonly HashSet<string> LeonAmmo = new()
        {
            "handgun", "large", "shotgun", "submachine", "mag", "fuel"
        };

        /// <summary>
        /// Ammo keys open to Claire. Its flame is the ammo key, which AmmoItems gives as 23, not
        /// the flame weapon, which WeaponIds gives as 43.
        /// </summary>
        public static readonly HashSet<string> ClaireAmmo = new()
        {
            "handgun", "large", "acid", "flame", "needle", "slshigh"
        };

        /// <summary>
        /// The game's item ids for the giveammo_ suffixes, e.g. giveammo_shotgun gives item 16 in
        /// packages of 5 by AmmoAmounts; ink and board have entries here and in AmmoAmounts but are
        /// in neither character's ammo set.
        /// </summary>
        public static readonly Dictionary<string, int> AmmoItems = new()
        {
            ["handgun"] = 15,
            ["shotgun"] = 16,
            ["submachine"] = 17,
            ["mag"] = 18,
            ["acid"] = 22,
            ["flame"] = 23,
            ["needle"] = 24,
            ["fuel"] = 25,
            ["large"] = 31,
            ["slshigh"] = 32,
            ["ink"] = 30,
            ["board"] = 33,
        };

        /// <summary>How many rounds one package of each ammo holds.</summary>
        public static readonly Dictionary<string, int> AmmoAmounts = new()
        {
            ["handgun"] = 15,
            ["shotgun"] = 5,
            ["submachine"] = 50,
            ["mag"] = 6,
            ["acid"] = 3,
            ["flame"] = 3,
            ["needle"] = 10,
            ["fuel"] = 100,
            ["large"] = 6,
            ["slshigh"] = 6,
            ["ink"] = 1,
            ["board"] = 1,
        };

        /// <summary>
        /// The game's item ids for the giveheal_ suffixes, e.g. giveheal_herbgr looks up 6.
        /// </summary>
        public static readonly Dictionary<string, int> HealingItems = new()
        {
            ["spray"] = 1,
            ["herbg"] = 2,
            ["herbr"] = 3,
            ["herbb"] = 4,
            ["herbgg"] = 5,
            ["herbgr"] = 6,
            ["herbgb"] = 7,
            ["herbgrb"] = 8,
        };
    }
}
