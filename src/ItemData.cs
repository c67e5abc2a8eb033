using System.Collections.Generic;

namespace RE2DotNet_CC
{
    /// <summary>
    /// The game's item ids and which weapons and ammo belong to which character. Keys are the
    /// suffixes of the giveweap_, giveammo_ and giveheal_ effect codes.
    /// </summary>
    public static class ItemData
    {
        public static readonly HashSet<string> LeonWeapons = new()
        {
            "matilda", "m19", "jmb", "w870", "mq11", "lightning", "flame"
        };

        public static readonly HashSet<string> ClaireWeapons = new()
        {
            "quick", "mup", "broom", "sls60", "le5", "gm79", "spark"
        };

        public static readonly HashSet<string> LeonAmmo = new()
        {
            "handgun", "large", "shotgun", "submachine", "mag", "fuel"
        };

        public static readonly HashSet<string> ClaireAmmo = new()
        {
            "handgun", "large", "acid", "flame", "needle", "slshigh"
        };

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
