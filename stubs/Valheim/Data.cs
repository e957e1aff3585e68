// Stand-in for the game Valheim, written for this project (not the game's code): the world's
// content, read from the embedded world.json, and the prefabs built from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

internal sealed class WorldData
{
    public static WorldData Current;

    public string playerName = "Player";
    public float[] spawn = { 0, 32, 0 };
    public float landHeight = 32, waterLevel = 30, seaStartX = 500, seaFloor = 20, worldSize = 10000;
    public long dayLengthSec = 1800;
    public double startTime;
    public float weatherPeriod = 600;
    public PlayerDef player = new PlayerDef();
    public List<object[]> biomes = new List<object[]>();
    public List<string> environments = new List<string>();
    public Dictionary<string, string[]> weather = new Dictionary<string, string[]>();
    public List<ItemDef> items = new List<ItemDef>();
    public List<RecipeDef> recipes = new List<RecipeDef>();
    public List<CreatureDef> creatures = new List<CreatureDef>();
    public List<ShipDef> ships = new List<ShipDef>();
    public List<PieceDef> pieces = new List<PieceDef>();
    public List<ObjectDef> objects = new List<ObjectDef>();
    public List<LocationDef> locations = new List<LocationDef>();
    public List<PlacedDef> placed = new List<PlacedDef>();
    public Dictionary<string, string> localization = new Dictionary<string, string>();

    public sealed class PlayerDef { public float health = 100, stamina = 100, walk = 4, run = 7; public List<string> startItems = new List<string>(); }
    public sealed class ItemDef
    {
        public string name, token, type = "Material";
        public int stack = 1, quality = 1;
        public float weight = 1, armor, block, durability;
        public float[] food;
        public Dictionary<string, float> dmg;
    }
    public sealed class RecipeDef { public string item, station; public int level = 1, amount = 1; public List<string> resources = new List<string>(); }
    public sealed class CreatureDef { public string name, token, faction; public float health = 10; public bool boss; public float[] size; }
    public sealed class ShipDef { public string name; public float[] @float; }
    public sealed class PieceDef { public string name, token, kind = ""; public float[] size; public List<string> resources = new List<string>(); }
    public sealed class ObjectDef { public string name, kind, layer = "Default"; public float[] size; }
    public sealed class LocationDef { public string name, token; public float[] pos; }
    public sealed class PlacedDef { public string prefab, tag; public float[] pos; public float heading; public List<string> items; }

    public Vector3 Spawn => new Vector3(spawn[0], spawn[1], spawn[2]);

    public static WorldData Load()
    {
        using var stream = typeof(WorldData).Assembly.GetManifestResourceStream("world.json")
            ?? throw new InvalidOperationException("world.json is not embedded in assembly_valheim");
        using var reader = new StreamReader(stream);
        return JsonConvert.DeserializeObject<WorldData>(reader.ReadToEnd());
    }

    // "Wood 10 5" -> ("Wood", 10, 5); a word such as "equip" after the numbers is kept as a flag.
    public static (string name, int amount, int perLevel, string flag) Entry(string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int Num(int i, int fallback) => parts.Length > i && int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        string flag = parts.Skip(1).FirstOrDefault(p => !int.TryParse(p, out _));
        return (parts[0], Num(1, 1), Num(2, 0), flag);
    }

    public Heightmap.Biome BiomeAt(Vector3 p)
    {
        if (p.x > seaStartX) return Heightmap.Biome.Ocean;
        float d = new Vector2(p.x, p.z).magnitude;
        foreach (var ring in biomes)
            if (d < Convert.ToSingle(ring[1], CultureInfo.InvariantCulture))
                return (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), (string)ring[0]);
        return Heightmap.Biome.None;
    }
}

// Builds every prefab of the data file once, as inactive templates under a root kept across
// scenes, so that Instantiate gives an active, working copy.
internal static class Prefabs
{
    public static readonly List<GameObject> All = new List<GameObject>();
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    private static Transform _root;

    public static GameObject Get(string name) =>
        All.FirstOrDefault(p => p.name == name) ?? All.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));

    public static void Build(WorldData data)
    {
        if (_root != null) return;
        var root = new GameObject("_Prefabs");
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.SetActive(false);
        _root = root.transform;

        foreach (var def in data.items) Items.Add(Item(def));
        All.AddRange(Items);
        All.Add(PlayerPrefab(data));
        foreach (var def in data.creatures) All.Add(Creature(def));
        foreach (var def in data.pieces) All.Add(PieceOf(def));
        foreach (var def in data.ships) All.Add(ShipOf(def));
        foreach (var def in data.objects) All.Add(Thing(def));
        foreach (var def in data.recipes)
        {
            var item = Get(def.item)?.GetComponent<ItemDrop>();
            if (item == null) continue;
            Recipes.Add(new Recipe
            {
                m_item = item,
                m_amount = def.amount,
                m_minStationLevel = def.level,
                m_craftingStation = def.station == null ? null : Get(def.station)?.GetComponent<CraftingStation>(),
                m_resources = Requirements(def.resources),
            });
        }
    }

    private static GameObject New(string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 size, bool trigger = false)
    {
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0, size.y / 2, 0);
        box.isTrigger = trigger;
        return box;
    }

    private static Vector3 Size(float[] s, Vector3 fallback) => s == null || s.Length < 3 ? fallback : new Vector3(s[0], s[1], s[2]);

    private static Piece.Requirement[] Requirements(IEnumerable<string> entries) =>
        entries.Select(WorldData.Entry)
            .Select(e => new Piece.Requirement { m_resItem = Get(e.name)?.GetComponent<ItemDrop>(), m_amount = e.amount, m_amountPerLevel = e.perLevel })
            .Where(r => r.m_resItem != null).ToArray();

    private static GameObject Item(WorldData.ItemDef def)
    {
        var go = New(def.name, "item");
        Box(go, new Vector3(0.4f, 0.3f, 0.4f));
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        var shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$" + def.token,
            m_description = "$" + def.token + "_description",
            m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), def.type),
            m_maxStackSize = Math.Max(1, def.stack),
            m_maxQuality = Math.Max(1, def.quality),
            m_weight = def.weight,
            m_armor = def.armor,
            m_blockPower = def.block,
            m_useDurability = def.durability > 0,
            m_maxDurability = def.durability,
        };
        if (def.food != null && def.food.Length >= 5)
        {
            shared.m_food = def.food[0]; shared.m_foodStamina = def.food[1]; shared.m_foodEitr = def.food[2];
            shared.m_foodRegen = def.food[3]; shared.m_foodBurnTime = def.food[4];
        }
        if (def.dmg != null)
            foreach (var kv in def.dmg) shared.m_damages.Set(kv.Key, kv.Value);
        drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_stack = 1, m_quality = 1, m_dropPrefab = go };
        return go;
    }

    private static void AsCharacter(GameObject go, Vector3 size)
    {
        Box(go, size);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
    }

    private static GameObject PlayerPrefab(WorldData data)
    {
        var go = New("Player", "character");
        AsCharacter(go, new Vector3(0.6f, 1.8f, 0.6f));
        var p = go.AddComponent<Player>();
        p.m_name = data.playerName;
        p.m_faction = Character.Faction.Players;
        p.m_health = p.m_baseHealth = data.player.health;
        p.m_maxStamina = data.player.stamina;
        p.m_walkSpeed = data.player.walk;
        p.m_runSpeed = data.player.run;
        return go;
    }

    private static GameObject Creature(WorldData.CreatureDef def)
    {
        var go = New(def.name, "character");
        AsCharacter(go, Size(def.size, new Vector3(0.8f, 1.4f, 0.8f)));
        var c = go.AddComponent<Humanoid>();
        c.m_name = "$" + def.token;
        c.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), def.faction);
        c.m_health = c.m_baseHealth = def.health;
        c.m_boss = def.boss;
        return go;
    }

    private static GameObject PieceOf(WorldData.PieceDef def)
    {
        var go = New(def.name, "piece");
        var size = Size(def.size, Vector3.one);
        Box(go, size);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$" + def.token;
        piece.m_resources = Requirements(def.resources);
        switch (def.kind)
        {
            case "station":
                var station = go.AddComponent<CraftingStation>();
                station.m_name = piece.m_name;
                break;
            case "chest":
                var chest = go.AddComponent<Container>();
                chest.m_name = piece.m_name;
                break;
            case "door":
                go.AddComponent<Door>().m_name = piece.m_name;
                break;
            case "portal":
                go.AddComponent<TeleportWorld>();
                break;
        }
        return go;
    }

    private static GameObject ShipOf(WorldData.ShipDef def)
    {
        var go = New(def.name, "vehicle");
        var size = Size(def.@float, new Vector3(3, 1, 8));
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
        var deck = Box(go, new Vector3(size.x, 0.2f, size.z));
        deck.center = new Vector3(0, 0.4f, 0);
        var floater = new GameObject("FloatCollider");
        floater.transform.SetParent(go.transform, false);
        floater.layer = go.layer;
        var floatBox = floater.AddComponent<BoxCollider>();
        floatBox.size = size;
        floatBox.isTrigger = true;
        var ship = go.AddComponent<Ship>();
        ship.m_floatCollider = floatBox;
        go.AddComponent<Floating>();
        var rudder = new GameObject("ShipControlls");
        rudder.transform.SetParent(go.transform, false);
        rudder.transform.localPosition = new Vector3(0, 0.5f, -size.z / 2 + 0.6f);
        rudder.layer = go.layer;
        rudder.AddComponent<ShipControlls>().m_ship = ship;
        return go;
    }

    private static GameObject Thing(WorldData.ObjectDef def)
    {
        var go = New(def.name, def.layer);
        Box(go, Size(def.size, Vector3.one));
        go.AddComponent<ZNetView>();
        if (def.kind == "tree") go.AddComponent<TreeBase>();
        return go;
    }
}
