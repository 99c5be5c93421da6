// Does the game's part: builds the stand-in world, loads TruffleBoars as BepInEx does, and runs boars for some simulated minutes.
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TruffleBoars
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Func<string, string, string> option = (name, fallback) => args.SkipWhile(a => a != name).Skip(1).DefaultIfEmpty(fallback).First();
            int minutes = int.Parse(option("--minutes", "30")), boars = int.Parse(option("--boars", "1")), level = int.Parse(option("--level", "1"));
            string ground = option("--ground", "terrain");
            bool piece = ground == "piece";

            World.Create();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            if (ground == "road")
            {
                World.PaveRoad();
            }

            var spawned = new GameObject[boars];
            for (int i = 0; i < boars; i++)
            {
                var position = new Vector3(i * 6f, piece ? 0.2f : 0f, 0f);
                if (piece)
                {
                    Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), position, Quaternion.identity);
                }
                spawned[i] = Object.Instantiate(ZNetScene.instance.GetPrefab(args.Contains("--piglet") ? "Boar_piggy" : "Boar"), position, Quaternion.identity);
                spawned[i].GetComponent<Character>().m_level = level;
                spawned[i].GetComponent<Tameable>().m_tamed = !args.Contains("--wild");
                spawned[i].GetComponent<Tameable>().m_hungry = args.Contains("--hungry");
            }

            Time.RunFrames(minutes * 60f);

            Console.WriteLine($"After {minutes} minutes:");
            foreach (var boar in spawned)
            {
                var tameable = boar.GetComponent<Tameable>();
                var ai = boar.GetComponent<MonsterAI>();
                var near = Object.FindObjectsOfType<GameObject>().Where(o => o != boar && Vector3.Distance(o.transform.position, boar.transform.position) < 2f).ToList();
                Console.WriteLine($"{boar.name} at {boar.transform.position}: level {boar.GetComponent<Character>().GetLevel()}, {(tameable.IsTamed() ? "tamed" : "wild")}, {(tameable.IsHungry() ? "hungry" : "fed")}, on {ground}");
                foreach (var found in near.Where(o => o.GetComponent<ItemDrop>() != null).GroupBy(o => Utils.GetPrefabName(o)))
                {
                    Console.WriteLine($"  dug up {found.Key} x{found.Count()} at {found.First().transform.position}");
                }
                Console.WriteLine("  effects: " + string.Join(", ", near.Where(o => o.name.Contains("fx_")).GroupBy(o => Utils.GetPrefabName(o)).Select(g => $"{g.Key} x{g.Count()}")));
                Console.WriteLine($"  food search: range {ai.m_consumeSearchRange}, interval {ai.m_consumeSearchInterval}, items {string.Join(", ", ai.m_consumeItems.Select(i => i.gameObject.name))}");
            }
        }
    }
}
