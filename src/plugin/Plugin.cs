using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TruffleBoars
{
    [BepInPlugin(GUID, "TruffleBoars", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.truffleboars";

        public static ManualLogSource Log;
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<float> FoodSearchRange;
        public static ConfigEntry<float> FoodSearchInterval;
        public static ConfigEntry<bool> RequireTamed;
        public static ConfigEntry<bool> RequireFed;
        public static ConfigEntry<bool> PigletsCanForage;
        public static ConfigEntry<float> MinForageInterval;
        public static ConfigEntry<float> MaxForageInterval;
        public static ConfigEntry<float> StarCooldownReductionPercent;
        public static ConfigEntry<string> DefaultDropPrefab;
        public static ConfigEntry<string> RareDropPrefab;
        public static ConfigEntry<float> OneStarRareChance;
        public static ConfigEntry<float> TwoStarRareChance;
        public static ConfigEntry<float> BonusDropChancePerStar;
        public static ConfigEntry<bool> AllowOnStructures;
        public static ConfigEntry<bool> AllowOnPavedRoads;
        public static ConfigEntry<int> MaxNearbyItems;
        public static ConfigEntry<float> NearbyScanRadius;
        public static ConfigEntry<bool> ShowHeartEffect;
        public static ConfigEntry<bool> SpawnDirtParticles;
        public static ConfigEntry<bool> PlayDigSound;

        private void Awake()
        {
            Log = Logger;

            ModEnabled = Config.Bind("General", "ModEnabled", true, "Boars forage at all.");
            FoodSearchRange = Config.Bind("Food", "FoodSearchRange", 20f, "Food search range in metres (0: the game's).");
            FoodSearchInterval = Config.Bind("Food", "FoodSearchInterval", 5f, "Seconds between food searches (0: the game's).");

            RequireTamed = Config.Bind("Conditions", "RequireTamed", true, "Only tamed boars forage.");
            RequireFed = Config.Bind("Conditions", "RequireFed", true, "Hungry boars don't forage.");
            PigletsCanForage = Config.Bind("Conditions", "PigletsCanForage", false, "Piglets forage too.");
            AllowOnStructures = Config.Bind("Conditions", "AllowOnStructures", false, "Boars on building pieces forage.");
            AllowOnPavedRoads = Config.Bind("Conditions", "AllowOnPavedRoads", false, "Boars on paved roads forage.");
            MaxNearbyItems = Config.Bind("Conditions", "MaxNearbyItems", 5, "No foraging while this many finds lie near (0: no limit).");
            NearbyScanRadius = Config.Bind("Conditions", "NearbyScanRadius", 5f, "Radius in metres for MaxNearbyItems.");

            MinForageInterval = Config.Bind("Timing", "MinForageInterval", 300f, "Fewest seconds between finds.");
            MaxForageInterval = Config.Bind("Timing", "MaxForageInterval", 600f, "Most seconds between finds.");
            StarCooldownReductionPercent = Config.Bind("Timing", "StarCooldownReductionPercent", 20f, "Percent cut from the interval per star (0 to 40).");

            DefaultDropPrefab = Config.Bind("Drops", "DefaultDropPrefab", "Mushroom", "Prefab of the usual find.");
            RareDropPrefab = Config.Bind("Drops", "RareDropPrefab", "MushroomYellow", "Prefab of the rare find.");
            OneStarRareChance = Config.Bind("Drops", "OneStarRareChance", 10f, "Rare find percent chance at 1 star.");
            TwoStarRareChance = Config.Bind("Drops", "TwoStarRareChance", 25f, "Rare find percent chance at 2 stars.");
            BonusDropChancePerStar = Config.Bind("Drops", "BonusDropChancePerStar", 15f, "Percent chance per star of a second find.");

            ShowHeartEffect = Config.Bind("Effects", "ShowHeartEffect", true, "Hearts after a find.");
            SpawnDirtParticles = Config.Bind("Effects", "SpawnDirtParticles", true, "Dirt while digging.");
            PlayDigSound = Config.Bind("Effects", "PlayDigSound", true, "Sound while digging.");

            FoodSearchRange.SettingChanged += OnFoodSearchSettingChanged;
            FoodSearchInterval.SettingChanged += OnFoodSearchSettingChanged;

            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
        }

        private static void OnFoodSearchSettingChanged(object sender, EventArgs e)
        {
            foreach (var forager in FindObjectsOfType<BoarForager>())
            {
                forager.ApplyFoodSearchSettings();
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "Awake")]
        private static class MonsterAIAwakePatch
        {
            private static void Postfix(MonsterAI __instance)
            {
                string prefabName = Utils.GetPrefabName(__instance.gameObject);
                if ((prefabName == "Boar" || prefabName == "Boar_piggy") && __instance.GetComponent<BoarForager>() == null)
                {
                    __instance.gameObject.AddComponent<BoarForager>();
                }
            }
        }
    }
}
