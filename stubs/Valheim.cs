// Stand-in for Valheim's game assembly: the creatures, network objects, terrain and content that TruffleBoars meets, and a World that builds them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    public int m_level = 1;
    public bool m_dead, m_staggering, m_knockedBack, m_swimming, m_onGround = true;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;

    private void Awake()
    {
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public bool IsDead() { return m_dead; }
    public bool IsStaggering() { return m_staggering; }
    public bool IsKnockedBack() { return m_knockedBack; }
    public bool IsSwimming() { return m_swimming; }
    public bool IsOnGround() { return m_onGround; }
    public int GetLevel() { return m_level; }
}

public class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
}

public class MonsterAI : MonoBehaviour
{
    public float m_consumeSearchRange = 5f, m_consumeSearchInterval = 10f, m_pauseTimer, m_timeSinceHurt = 99999f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public bool m_alerted, m_haveTarget, m_sleeping;

    private void Awake()
    {
        m_consumeItems = new List<ItemDrop>(m_consumeItems);
    }

    public bool IsAlerted() { return m_alerted; }
    public bool HaveTarget() { return m_haveTarget; }
    public bool IsSleeping() { return m_sleeping; }
    public void StopMoving() { }
}

public class Tameable : MonoBehaviour
{
    public bool m_tamed, m_hungry, m_rider;
    public EffectList m_petEffect = new EffectList();
    public bool HaveRider() { return m_rider; }
    public bool IsTamed() { return m_tamed; }
    public bool IsHungry() { return m_hungry; }
}

public class ZNetView : MonoBehaviour
{
    public bool m_owner = true;
    private ZDO m_zdo;
    private void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_owner; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public long GetLong(int hash, long defaultValue) { long value; return m_longs.TryGetValue(hash, out value) ? value : defaultValue; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
}

public struct ZDOID { }

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) { GetComponent<Animator>().SetTrigger(name); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private void Awake() { instance = this; }
    public DateTime GetTime() { return new DateTime(2000, 1, 1).AddSeconds(Time.timeAsDouble); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() { instance = this; }
    public GameObject GetPrefab(string name) { return m_prefabs.Find(p => p.name == name); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.Find(p => p.name == name); }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private void Awake() { m_itemData = m_itemData.Clone(); }

    public class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_worldLevel;
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }
}

public class Game
{
    public static int m_worldLevel;
}

// A square patch of m_width metres around its position, with one paint colour a metre.
public class Heightmap : MonoBehaviour
{
    public int m_width = 128;
    public Color[] m_paintMask;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        int x, y;
        return Object.FindObjectsOfType<Heightmap>().FirstOrDefault(h => { h.WorldToVertexMask(point, out x, out y); return x >= 0 && y >= 0 && x < h.m_width && y < h.m_width; });
    }

    public void WorldToVertexMask(Vector3 point, out int x, out int y)
    {
        x = (int)Math.Floor(point.x - transform.position.x + m_width / 2f);
        y = (int)Math.Floor(point.z - transform.position.z + m_width / 2f);
    }

    public Color GetPaintMask(Vector3 point)
    {
        int x, y;
        WorldToVertexMask(point, out x, out y);
        return m_paintMask[y * m_width + x];
    }
}

public class TerrainComp : MonoBehaviour
{
    public Heightmap m_hmap;
    public Color[] m_paintMask;
    public int m_width, m_pitch;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_width = m_pitch = m_hmap.m_width;
        m_paintMask = m_hmap.m_paintMask = new Color[m_width * m_width];
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point) { return Heightmap.FindHeightmap(point)?.GetComponent<TerrainComp>(); }
}

public class Piece : MonoBehaviour { }

public class Growup : MonoBehaviour { }

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID targetZdo)
    {
        foreach (var prefab in m_effectPrefabs) Object.Instantiate(prefab, basePos, baseRot);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) { return gameObject.name.Replace("(Clone)", ""); }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

// The game's content that the plug-in meets: its managers, the prefabs it asks for and the ground a boar stands on.
public static class World
{
    public static Heightmap Terrain;

    // Clears the scene first.
    public static void Create()
    {
        foreach (var live in GameObject.s_live.ToArray()) Object.Destroy(live);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        var scene = main.AddComponent<ZNetScene>();
        var db = main.AddComponent<ObjectDB>();
        foreach (string name in new[] { "vfx_Place_digg", "sfx_build_hoe", "vfx_boar_eat", "fx_boar_pet" }) scene.m_prefabs.Add(new GameObject(name, false));
        foreach (string name in new[] { "Mushroom", "MushroomYellow" })
        {
            var item = Prefab(scene, name, "item", new Vector3(0f, 0f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
            item.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
            item.AddComponent<Rigidbody>();
            db.m_items.Add(item);
        }
        foreach (string name in new[] { "Boar", "Boar_piggy" })
        {
            var boar = Prefab(scene, name, "character", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1.6f));
            boar.AddComponent<Humanoid>().m_consumeItemEffects.m_effectPrefabs = new[] { scene.GetPrefab("vfx_boar_eat") };
            boar.AddComponent<MonsterAI>();
            boar.AddComponent<Tameable>().m_petEffect.m_effectPrefabs = new[] { scene.GetPrefab("fx_boar_pet") };
            boar.AddComponent<ZNetView>();
            boar.AddComponent<ZSyncAnimation>();
            boar.AddComponent<Animator>();
            if (name == "Boar_piggy") boar.AddComponent<Growup>();
        }
        Prefab(scene, "wood_floor", "piece", new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.2f, 2f)).AddComponent<Piece>();

        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        Terrain = terrain.AddComponent<Heightmap>();
        terrain.AddComponent<TerrainComp>();
        var ground = terrain.AddComponent<Collider>();
        ground.center = new Vector3(0f, -0.5f, 0f);
        ground.size = new Vector3(Terrain.m_width, 1f, Terrain.m_width);
    }

    // Paints the whole terrain patch as a paved road.
    public static void PaveRoad()
    {
        for (int i = 0; i < Terrain.m_paintMask.Length; i++) Terrain.m_paintMask[i] = new Color(0f, 0f, 1f, 1f);
    }

    private static GameObject Prefab(ZNetScene scene, string name, string layer, Vector3 center, Vector3 size)
    {
        var prefab = new GameObject(name, false) { layer = LayerMask.NameToLayer(layer) };
        var box = prefab.AddComponent<Collider>();
        box.center = center;
        box.size = size;
        scene.m_prefabs.Add(prefab);
        return prefab;
    }
}
