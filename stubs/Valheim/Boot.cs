// Stand-in for the game Valheim, written for this project (not the game's code): starting the
// game (a stand-in-only entry), the main menu, and building the world scene.
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

// What the game does on start-up: load its content, then show the main menu. Called once on the
// main thread before the frame loop runs.
public static class GameBoot
{
    private static bool s_booted;

    public static void Boot()
    {
        if (s_booted) return;
        s_booted = true;
        WorldData.Current ??= WorldData.Load();
        Prefabs.Build(WorldData.Current);
        SceneManager.sceneLoaded += OnSceneLoaded;
        // The engine starts in an empty scene named "start": the menu goes straight into it.
        if (SceneManager.GetActiveScene().name == "start") OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        else SceneManager.LoadScene("start");
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "start") new GameObject("FejdStartup").AddComponent<FejdStartup>();
        else if (scene.name == "main") WorldBuilder.Build(WorldData.Current);
    }
}

// The main menu: its Start button loads the world.
public class FejdStartup : MonoBehaviour
{
    internal static FejdStartup instance;
    private bool m_starting;

    private void Awake()
    {
        instance = this;
        var canvas = Ui.Panel(transform, "Canvas", true);
        Ui.Button(canvas.transform, "Start", "$menu_start", StartGame);
        var camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>().fieldOfView = 65f;
        camera.transform.position = new Vector3(0f, 40f, -20f);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void StartGame()
    {
        if (m_starting) return;
        m_starting = true;
        SceneManager.LoadScene("main");
    }
}

// The world scene: managers, windows, ground and sea, camera and the placed objects. The player
// comes a moment later (Game).
internal static class WorldBuilder
{
    public static void Build(WorldData data)
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Game>();

        float half = data.worldSize / 2f;
        Ground("Land", -half, data.seaStartX, data.landHeight, half);
        Ground("SeaFloor", data.seaStartX, half, data.seaFloor, half);

        var gui = new GameObject("GUI", typeof(RectTransform));
        var hud = Ui.Panel(gui.transform, "hudroot", true);
        hud.AddComponent<MessageHud>();
        hud.AddComponent<HotkeyBar>();
        Window<Minimap>(gui, "Minimap");
        Window<InventoryGui>(gui, "InventoryGui");
        Window<Menu>(gui, "Menu");
        Window<TextInput>(gui, "TextInput");
        Window<StoreGui>(gui, "Store");
        Window<TextViewer>(gui, "TextViewer");
        Window<Chat>(gui, "Chat");
        Window<global::Console>(gui, "Console");
        Window<UnifiedPopup>(gui, "UnifiedPopup");

        var camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>().fieldOfView = 65f;
        camera.AddComponent<GameCamera>();
        camera.transform.position = data.Spawn + Vector3.up * 1.7f;

        foreach (var placed in data.placed)
        {
            var prefab = Prefabs.Get(placed.prefab);
            if (prefab == null) continue;
            var go = Object.Instantiate(prefab, new Vector3(placed.pos[0], placed.pos[1], placed.pos[2]), Quaternion.Euler(0f, placed.heading, 0f));
            var portal = go.GetComponent<TeleportWorld>();
            if (portal != null && placed.tag != null) portal.m_tag = placed.tag;
            var chest = go.GetComponent<Container>();
            if (chest != null && placed.items != null)
                foreach (var entry in placed.items.Select(WorldData.Entry)) chest.GetInventory().AddItem(entry.name, entry.amount);
        }
    }

    private static void Ground(string name, float fromX, float toX, float top, float halfZ)
    {
        const float depth = 100f;
        var go = new GameObject(name);
        go.layer = LayerMask.NameToLayer("terrain");
        go.transform.position = new Vector3((fromX + toX) / 2f, top - depth / 2f, 0f);
        go.AddComponent<BoxCollider>().size = new Vector3(toX - fromX, depth, halfZ * 2f);
    }

    private static void Window<T>(GameObject gui, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(gui.transform, false);
        go.AddComponent<T>();
    }
}
