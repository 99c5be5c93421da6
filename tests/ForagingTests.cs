/*
 * Tests the foraging plug-in in a simulated world by spawning boars, advancing game time in
 * 0.1-second frames and checking the drops, schedules and AI values that result. Every test begins
 * with the constructor's reset world and fixed settings, changes a few static Plugin settings, and
 * then watches the boars through two probes. One probe reads the next forage time stored on a
 * boar's ZDO, and the other reads the item drops lying near it.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TruffleBoars.Tests
{
    public class ForagingTests
    {
        /// <summary>
        /// The ZDO key under which the plug-in stores each boar's next forage time, as DateTime
        /// ticks; a value of 0 means no forage has been scheduled yet.
        /// </summary>
        private static readonly int s_nextForageTimeHash = "TruffleBoars_NextForageTime".GetStableHashCode();

        // A fresh world with the plug-in loaded as BepInEx loads it; fixed intervals and no chances leave nothing to luck.
        public ForagingTests()
        {
            World.Create();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Plugin.MinForageInterval.Value = Plugin.MaxForageInterval.Value = 60f;
            Plugin.OneStarRareChance.Value = Plugin.TwoStarRareChance.Value = Plugin.BonusDropChancePerStar.Value = 0f;
        }

        private const string ConfigPath = "BepInEx/config/" + Plugin.GUID + ".cfg";

        /// <summary>
        /// Places a tamed boar, or another prefab, at the given level. Tests space boars at least
        /// 10 units apart so that the 2-unit radius in DropsNear never catches another boar's
        /// drops.
        /// </summary>
        private static GameObject Boar(string prefab = "Boar", int level = 1, float x = 0f, float y = 0f)
        {
            var boar = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, y, 0f), Quaternion.identity);
            boar.GetComponent<Character>().m_level = level;
            boar.GetComponent<Tameable>().m_tamed = true;
            return boar;
        }

        // Runs frames until the boar schedules its next forage (its first, or as a dig starts); returns the seconds scheduled.
        private static double NextInterval(GameObject boar)
        {
            // The loop stops once the stored time differs from its starting value, or after 6000
            // frames of 0.1 s, which is 600 seconds of game time.
            var zdo = boar.GetComponent<ZNetView>().GetZDO();
            long before = zdo.GetLong(s_nextForageTimeHash, 0L);
            for (int frame = 0; frame < 6000 && zdo.GetLong(s_nextForageTimeHash, 0L) == before; frame++)
            {
                Time.RunFrames(0.1f);
            }
            // The stored time minus the current time gives the seconds still to wait. For example,
            // ticks 60 s ahead of now give 60.0.
            return new TimeSpan(zdo.GetLong(s_nextForageTimeHash, 0L) - ZNet.instance.GetTime().Ticks).TotalSeconds;
        }

        /// <summary>
        /// Returns the prefab names of the item drops within 2 units of the boar, which is enough
        /// to count a boar's drops and tell their kinds apart.
        /// </summary>
        private static string[] DropsNear(GameObject boar)
        {
            return Object.FindObjectsOfType<ItemDrop>().Where(d => Vector3.Distance(d.transform.position, boar.transform.position) < 2f).Select(d => Utils.GetPrefabName(d.gameObject)).ToArray();
        }

        [Fact]
        public void BoarsAndPigletsGetAForagerAndSettingsComeFromTheConfigFile()
        {
            // A deer has a MonsterAI but no boar prefab, so no forager is added to it, while boars
            // and piglets each receive one.
            var deer = new GameObject("Deer");
            deer.AddComponent<MonsterAI>();
            Assert.Null(deer.GetComponent<BoarForager>());
            Assert.NotNull(Boar().GetComponent<BoarForager>());
            Assert.NotNull(Boar("Boar_piggy").GetComponent<BoarForager>());

            Directory.CreateDirectory("BepInEx/config");
            // The file sets only three keys. A second Plugin then reads the file, and the file is
            // deleted in a finally block so later tests keep their defaults.
            File.WriteAllText(ConfigPath, "# mine\n[Drops]\nDefaultDropPrefab = MushroomYellow\n[Conditions]\nRequireTamed = false\nMaxNearbyItems = 2\n");
            try
            {
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            }
            finally
            {
                File.Delete(ConfigPath);
            }
            Assert.Equal("MushroomYellow", Plugin.DefaultDropPrefab.Value);
            Assert.False(Plugin.RequireTamed.Value);
            Assert.Equal(2, Plugin.MaxNearbyItems.Value);
            // MaxForageInterval is missing from the file, and it comes back as 600 instead of the
            // constructor's 60.
            Assert.Equal(600f, Plugin.MaxForageInterval.Value);
        }

        [Fact]
        public void ATamedBoarDigsUpTheDefaultDropWhenItsTimeComesAndAgainLater()
        {
            var boar = Boar();
            double first = NextInterval(boar);
            // The first forage is scheduled between 15 and 45 seconds ahead, which is outside the
            // fixed 60-second interval.
            Assert.InRange(first, 15.0, 45.0);
            // Stopping one second before the scheduled time shows that nothing is dropped early.
            // The next NextInterval returns 60 when the dig starts, and the drop appears within
            // the following 3 seconds.
            Time.RunFrames((float)first - 1f);
            Assert.Empty(DropsNear(boar));
            Assert.Equal(60.0, NextInterval(boar), 1);
            Time.RunFrames(3f);
            Assert.Equal(new[] { "Mushroom" }, DropsNear(boar));
            Assert.Equal(60.0, NextInterval(boar), 1);
            Time.RunFrames(3f);
            Assert.Equal(2, DropsNear(boar).Length);
        }

        [Fact]
        public void StarsShortenTheCooldownAndBringTheRareAndBonusDrops()
        {
            Plugin.OneStarRareChance.Value = 100f;
            Plugin.BonusDropChancePerStar.Value = 100f;
            Plugin.StarCooldownReductionPercent.Value = 0f;
            Plugin.MaxNearbyItems.Value = 0;
            // Levels 1, 2 and 3 carry zero, one and two stars. The rare chance is set only for one
            // star, so only the level-2 boar finds MushroomYellow. Each starred boar's drop comes
            // with a bonus drop.
            var boars = new[] { Boar(level: 1, x: -20f), Boar(level: 2), Boar(level: 3, x: 20f) };
            // 50 seconds covers the first schedule, which is at most 45 seconds, plus the dig
            // itself.
            Time.RunFrames(50f);
            Assert.Equal(new[] { "Mushroom" }, DropsNear(boars[0]));
            Assert.Equal(new[] { "MushroomYellow", "MushroomYellow" }, DropsNear(boars[1]));
            Assert.Equal(new[] { "Mushroom", "Mushroom" }, DropsNear(boars[2]));

            Plugin.StarCooldownReductionPercent.Value = 25f;
            // 30 is half of the 60-second interval for two stars at 25% each. At 100% the results
            // are 36 and 12, which are 60% and 20% of 60, so the interval does not reach zero.
            Assert.Equal(30.0, NextInterval(boars[2]), 1);
            Plugin.StarCooldownReductionPercent.Value = 100f;
            Assert.Equal(36.0, NextInterval(boars[1]), 1);
            Assert.Equal(12.0, NextInterval(boars[2]), 1);
        }

        [Fact]
        public void SettingsAndStatesThatStopTheDiggingAndTheSettingsThatAllowIt()
        {
            Action<GameObject>[] stops =
            {
                b => b.GetComponent<Tameable>().m_tamed = false,
                b => b.GetComponent<Tameable>().m_hungry = true,
                b => b.GetComponent<Tameable>().m_rider = true,
                b => b.GetComponent<MonsterAI>().m_alerted = true,
                b => b.GetComponent<MonsterAI>().m_haveTarget = true,
                b => b.GetComponent<MonsterAI>().m_sleeping = true,
                b => b.GetComponent<MonsterAI>().m_timeSinceHurt = 1f,
                b => b.GetComponent<ZNetView>().m_owner = false,
            };
            // Each boar receives one blocking change and stands at x = -45, -35 and so on up to
            // 25. The piglet stands apart at 45.
            var boars = stops.Select((stop, i) => { var b = Boar(x: i * 10f - 45f); stop(b); return b; }).ToList();
            boars.Add(Boar("Boar_piggy", x: 45f));
            Time.RunFrames(60f);
            // No boar has a scheduled forage time, so every blocking state stops the digging
            // before any schedule is made.
            Assert.All(boars, b => Assert.Equal(0L, b.GetComponent<ZNetView>().GetZDO().GetLong(s_nextForageTimeHash, 0L)));

            Plugin.RequireTamed.Value = Plugin.RequireFed.Value = false;
            Plugin.PigletsCanForage.Value = true;
            Time.RunFrames(60f);
            // After the settings are relaxed, only the untamed boar, the hungry boar and the
            // piglet dig. The other six states still block them.
            Assert.Equal(new[] { true, true, false, false, false, false, false, false, true }, boars.Select(b => DropsNear(b).Length > 0));
        }

        [Fact]
        public void GroundThatIsNotOpenStopsTheDigging()
        {
            Plugin.MaxNearbyItems.Value = 1;
            var swimming = Boar(x: -45f);
            swimming.GetComponent<Character>().m_swimming = true;
            var falling = Boar(x: -30f);
            falling.GetComponent<Character>().m_onGround = false;
            Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), new Vector3(-15f, 0.2f, 0f), Quaternion.identity);
            var onPiece = Boar(x: -15f, y: 0.2f);
            var crowded = Boar(x: 15f);
            // This mushroom lies 3 units from the crowded boar. With MaxNearbyItems at 1 it blocks
            // digging until the scan radius is shrunk to 2.
            Object.Instantiate(ZNetScene.instance.GetPrefab("MushroomYellow"), new Vector3(18f, 0f, 0f), Quaternion.identity);
            Time.RunFrames(60f);
            Assert.Empty(DropsNear(onPiece).Concat(DropsNear(crowded)));

            Plugin.AllowOnStructures.Value = true;
            Plugin.NearbyScanRadius.Value = 2f;
            Time.RunFrames(60f);
            // Swimming and falling boars stay blocked even after the ground settings are relaxed.
            Assert.Empty(DropsNear(swimming).Concat(DropsNear(falling)));
            Assert.NotEmpty(DropsNear(onPiece));
            Assert.NotEmpty(DropsNear(crowded));

            // The road is paved after the earlier boars have dug, and a new boar placed on it digs
            // only once AllowOnPavedRoads is set.
            World.PaveRoad();
            var onRoad = Boar(x: 30f);
            Time.RunFrames(60f);
            Assert.Empty(DropsNear(onRoad));
            Plugin.AllowOnPavedRoads.Value = true;
            Time.RunFrames(60f);
            Assert.NotEmpty(DropsNear(onRoad));
        }

        [Theory]
        [InlineData("disabled")]
        [InlineData("hurt")]
        [InlineData("moved")]
        public void AnInterruptedDigDropsNothingAndReleasesTheBoar(string interruption)
        {
            var boar = Boar();
            // The first call waits for the first schedule and the second call waits until a dig
            // starts. After 0.2 s the AI is held by a 3.5-second pause.
            NextInterval(boar);
            NextInterval(boar);
            Time.RunFrames(0.2f);
            Assert.Equal(3.5f, boar.GetComponent<MonsterAI>().m_pauseTimer);
            // Each case applies one interruption and leaves the other two neutral: the mod stays
            // enabled, the time since hurt is 99999, and the boar stays at the origin.
            Plugin.ModEnabled.Value = interruption != "disabled";
            boar.GetComponent<MonsterAI>().m_timeSinceHurt = interruption == "hurt" ? 0f : 99999f;
            boar.transform.position = new Vector3(interruption == "moved" ? 2.5f : 0f, 0f, 0f);
            Time.RunFrames(3f);
            Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
            Assert.Equal(0f, boar.GetComponent<MonsterAI>().m_pauseTimer);
            // An interrupted dig leaves no item anywhere, clears the pause and clears the animator
            // trigger.
            Assert.Null(boar.GetComponent<Animator>().m_trigger);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void DirtSoundAndHeartsEachFollowTheirSetting(int off)
        {
            new[] { Plugin.SpawnDirtParticles, Plugin.PlayDigSound, Plugin.ShowHeartEffect }[off].Value = false;
            Boar();
            Time.RunFrames(50f);
            // Each dig spawns two dirt effects, two dig sounds and one heart effect. These are
            // counted by their "(Clone)" names, and the count for the setting switched off must be
            // zero.
            Assert.Equal(new[] { 2, 2, 1 }.Select((perDig, i) => i == off ? 0 : perDig), new[] { "vfx_Place_digg", "sfx_build_hoe", "fx_boar_pet" }.Select(p => Object.FindObjectsOfType<GameObject>().Count(o => o.name == p + "(Clone)")));
        }

        [Fact]
        public void FoodSearchSettingsReachTheBoarsAIAlsoWhenChangedInGame()
        {
            var ai = Boar().GetComponent<MonsterAI>();
            Assert.Equal(20f, ai.m_consumeSearchRange);
            Assert.Equal(5f, ai.m_consumeSearchInterval);
            Assert.Equal("Mushroom", ai.m_consumeItems.Single().gameObject.name);
            Plugin.FoodSearchRange.Value = 40f;
            // Changes made while the game runs reach an existing boar's AI without respawning it.
            Assert.Equal(40f, ai.m_consumeSearchRange);
            Plugin.FoodSearchInterval.Value = 8f;
            Assert.Equal(8f, ai.m_consumeSearchInterval);
            Plugin.FoodSearchRange.Value = 0f;
            // A range of 0 gives a newly spawned boar a search range of 5.
            Assert.Equal(5f, Boar().GetComponent<MonsterAI>().m_consumeSearchRange);
        }

        [Fact]
        public void ADropPrefabTheGameLacksLogsAWarningAndBringsAMushroom()
        {
            Plugin.DefaultDropPrefab.Value = "Truffle";
            var console = Console.Out;
            var log = new StringWriter();
            // The plug-in's log is captured from the console and restored right after the frames,
            // so later output goes back to the console.
            Console.SetOut(log);
            var boar = Boar();
            Time.RunFrames(50f);
            Console.SetOut(console);
            Assert.Contains("[Warning:TruffleBoars] [TruffleBoars] Drop prefab 'Truffle' not found", log.ToString());
            Assert.Equal(new[] { "Mushroom" }, DropsNear(boar));
        }
    }
}
