// Stand-in for the game Valheim, written for this project (not the game's code): the world's
// managers: network time and the save message, networked objects and their values, zones
// (ground, water, locations), the game session (spawning, pause, time scale, keys) and the camera.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class Utils
{
    // The prefab a world object was made from: its name without "(Clone)".
    public static string GetPrefabName(GameObject go)
    {
        if (go == null) return "";
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    internal static int StableHash(string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_state = Utils.StableHash("state");
}

// On every networked object: holds its ZDO (the values the network keeps for it).
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();
    private void OnDestroy() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime;

    private void Awake()
    {
        instance = this;
        m_netTime = WorldData.Current.startTime;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    // Tells the player the world was saved (nothing is written to disk here).
    public void SaveWorldAndPlayerProfiles()
    {
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_worldsaved");
    }
}

// Every prefab by name; makes and removes networked objects.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_prefabs = new List<GameObject>(Prefabs.All);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) =>
        m_prefabs.FirstOrDefault(p => p.name == name) ?? m_prefabs.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        UnityEngine.Object.Destroy(go);
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Ocean }
}

public enum LiquidType { Water }

// Keeps a floating object (a ship) on the water surface, or on the ground where there is none.
public class Floating : MonoBehaviour
{
    // The water surface over a point, or -10000 where there is no water (the ground is above the
    // water level there).
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        var zones = ZoneSystem.instance;
        if (zones == null || type != LiquidType.Water) return -10000f;
        return zones.GetGroundHeight(p) < zones.m_waterLevel ? zones.m_waterLevel : -10000f;
    }

    private void FixedUpdate()
    {
        var zones = ZoneSystem.instance;
        if (zones == null) return;
        Vector3 pos = transform.position;
        float level = GetLiquidLevel(pos);
        pos.y = level > -1000f ? level : zones.GetGroundHeight(pos);
        transform.position = pos;
    }
}

public class TreeBase : MonoBehaviour
{
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    internal static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    private static readonly int TerrainMask = LayerMask.GetMask("terrain");
    private const float PlaceRange = 300f;

    public float m_waterLevel = 30f;
    internal List<string> m_globalKeys = new List<string>();
    private List<LocationInstance> m_locations = new List<LocationInstance>();

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public string m_name = "";
        public Heightmap.Biome m_biome;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private void Awake()
    {
        instance = this;
        var data = WorldData.Current;
        m_waterLevel = data.waterLevel;
        m_locations = data.locations.Select(l =>
        {
            var pos = new Vector3(l.pos[0], 0f, l.pos[1]);
            pos.y = Mathf.Max(GroundFromData(pos), m_waterLevel);
            return new LocationInstance
            {
                m_location = new ZoneLocation { m_prefabName = l.name, m_name = "$" + l.token, m_biome = data.BiomeAt(pos) },
                m_position = pos,
            };
        }).ToList();
        PlaceNear(data.Spawn);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A location is placed in the world once a player has come near it, and stays so.
    private void Update()
    {
        if (Player.m_localPlayer != null) PlaceNear(Player.m_localPlayer.transform.position);
    }

    private void PlaceNear(Vector3 p)
    {
        foreach (var l in m_locations)
            if (!l.m_placed && Vector2.Distance(new Vector2(l.m_position.x, l.m_position.z), new Vector2(p.x, p.z)) < PlaceRange)
                l.m_placed = true;
    }

    public List<LocationInstance> GetLocationList() => m_locations;

    private static float GroundFromData(Vector3 p)
    {
        var data = WorldData.Current;
        return p.x > data.seaStartX ? data.seaFloor : data.landHeight;
    }

    // The terrain's height at a point (buildings and rocks left out).
    public float GetGroundHeight(Vector3 p)
    {
        float best = float.NegativeInfinity;
        foreach (var hit in Physics.RaycastAll(new Vector3(p.x, 5000f, p.z), Vector3.down, 10000f, TerrainMask, QueryTriggerInteraction.Ignore))
            if (hit.point.y > best) best = hit.point.y;
        return float.IsNegativeInfinity(best) ? GroundFromData(p) : best;
    }

    // The highest solid surface (terrain, rocks, pieces) within maxRayDistance above or below
    // the point.
    public bool GetSolidHeight(Vector3 p, out float height, int maxRayDistance = 1000)
    {
        height = p.y;
        bool found = false;
        var origin = new Vector3(p.x, p.y + maxRayDistance, p.z);
        foreach (var hit in Physics.RaycastAll(origin, Vector3.down, maxRayDistance * 2f, SolidMask, QueryTriggerInteraction.Ignore))
        {
            if (!found || hit.point.y > height) height = hit.point.y;
            found = true;
        }
        return found;
    }
}

// The game session: spawns the local player once the world has loaded (and again after a
// death), pause and time scale, the keys that open and close the game's windows, logging out.
public class Game : MonoBehaviour
{
    internal static Game instance;
    private static bool s_paused;
    private static float s_timeScale = 1f;

    private float m_spawnAt;
    private Inventory m_keptInventory;
    private bool m_firstSpawn = true;

    private void Awake()
    {
        instance = this;
        ResetTime();
        m_spawnAt = Time.unscaledTime + 1f;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ResetTime();
    }

    private static void ResetTime()
    {
        s_paused = false;
        s_timeScale = 1f;
        Time.timeScale = 1f;
    }

    public static bool IsPaused() => instance != null && s_paused;

    public static void Pause()
    {
        s_paused = true;
        Time.timeScale = 0f;
    }

    public static void Unpause()
    {
        s_paused = false;
        Time.timeScale = s_timeScale;
    }

    // Sets the game speed (kept while paused); the plug-in only asks for it at once (fadeTime 0).
    public static void FadeTimeScale(float timeScale, float fadeTime)
    {
        s_timeScale = Mathf.Max(0f, timeScale);
        if (!s_paused) Time.timeScale = s_timeScale;
    }

    private void Update()
    {
        if (Player.m_localPlayer == null && m_spawnAt > 0f && Time.unscaledTime >= m_spawnAt) SpawnPlayer();
        HandleKeys();
    }

    private void SpawnPlayer()
    {
        m_spawnAt = 0f;
        var data = WorldData.Current;
        var go = Instantiate(Prefabs.Get("Player"), data.Spawn, Quaternion.identity);
        var player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        var inventory = player.GetInventory();
        if (m_keptInventory != null)
        {
            foreach (var item in m_keptInventory.GetAllItems()) inventory.GetAllItems().Add(item);
        }
        else if (m_firstSpawn)
        {
            foreach (var entry in data.player.startItems.Select(WorldData.Entry))
            {
                var item = inventory.AddItem(entry.name, entry.amount);
                if (entry.flag == "equip") player.EquipItem(item);
            }
        }
        m_firstSpawn = false;
        m_keptInventory = null;
    }

    // The dead player is removed at the end of the frame; a new one stands at the spawn point two
    // seconds later, with what the dead one carried.
    internal void OnLocalPlayerDied(Player player)
    {
        m_keptInventory = player.GetInventory();
        m_spawnAt = Time.unscaledTime + 2f;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(player.gameObject);
    }

    internal void Logout()
    {
        if (ZNet.instance != null && Player.m_localPlayer != null) ZNet.instance.SaveWorldAndPlayerProfiles();
        SceneManager.LoadScene("start");
    }

    // Whether one of the game's windows takes the keyboard and mouse from the character.
    internal static bool InputBlocked() =>
        Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || global::Console.IsVisible()
        || (Chat.instance != null && Chat.instance.HasFocus()) || UnifiedPopup.IsVisible();

    // Escape closes the front-most window, or else toggles the menu; Tab the inventory, M the
    // map, F5 the console, Enter the chat.
    private void HandleKeys()
    {
        var kb = Keyboard.current;
        if (kb == null) return;
        if (kb.escapeKey.wasPressedThisFrame)
        {
            if (UnifiedPopup.IsVisible()) UnifiedPopup.Answer(false);
            else if (TextInput.IsVisible()) TextInput.instance.Hide();
            else if (global::Console.IsVisible()) global::Console.instance.SetVisible(false);
            else if (Chat.instance != null && Chat.instance.HasFocus()) Chat.instance.SetFocus(false);
            else if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            else if (Minimap.IsOpen()) Minimap.instance.SetOpen(false);
            else if (Menu.instance != null) Menu.instance.SetVisible(!Menu.IsVisible());
            return;
        }
        // While a text box has the keys, they are typed into it.
        if (TextInput.IsVisible() || global::Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || UnifiedPopup.IsVisible())
            return;
        if (kb[Key.F5].wasPressedThisFrame && global::Console.instance != null)
        {
            global::Console.instance.SetVisible(true);
            return;
        }
        if (Menu.IsVisible() || Player.m_localPlayer == null) return;
        if (kb.tabKey.wasPressedThisFrame && InventoryGui.instance != null)
        {
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            else InventoryGui.instance.Show(null);
        }
        else if (kb.mKey.wasPressedThisFrame && Minimap.instance != null)
        {
            Minimap.instance.SetOpen(!Minimap.IsOpen());
        }
        else if (kb.enterKey.wasPressedThisFrame && Chat.instance != null && !InventoryGui.IsVisible() && !Minimap.IsOpen())
        {
            Chat.instance.SetFocus(true);
        }
    }
}

// The game's camera: at the local player's eye, looking the way the player looks.
public class GameCamera : MonoBehaviour
{
    private const float EyeHeight = 1.7f;

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.transform.position + Vector3.up * EyeHeight;
        transform.rotation = player.EyeRotation;
    }
}
