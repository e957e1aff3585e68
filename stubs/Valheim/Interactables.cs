// Stand-in for the game Valheim, written for this project (not the game's code): the things a
// player uses with E: doors, chests, crafting stations, portals and ships' rudders.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverName();
}

// Opens and closes: its state (0 closed, 1 open) is kept in its ZDO.
public class Door : MonoBehaviour, Interactable, Hoverable
{
    internal string m_name = "$piece_door";
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state, 0) == 0 ? 1 : 0);
        return true;
    }
}

public class Container : MonoBehaviour, Interactable, Hoverable
{
    internal string m_name = "$piece_chestwood";
    internal int m_width = 5;
    internal int m_height = 2;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;

    // Opens the inventory window with this chest's contents.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || user != Player.m_localPlayer || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class CraftingStation : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public float m_useDistance = 3f;
    private int m_level = 1;

    public string GetHoverName() => m_name;

    public bool InUseDistance(Humanoid human) =>
        human != null && Vector3.Distance(human.transform.position, transform.position) <= m_useDistance;

    public int GetLevel(bool checkExtensions = true) => m_level;

    // Within reach, makes this the player's station and opens the inventory.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        if (!InUseDistance(player))
        {
            if (player == Player.m_localPlayer) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_toofar");
            return false;
        }
        player.SetCraftingStation(this);
        if (player == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }
}

// A portal: E names it; a player going through it comes out at the other portal of that name.
public class TeleportWorld : MonoBehaviour, Interactable, Hoverable
{
    private static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();
    private const float DistantTeleport = 64f;
    internal string m_tag = "";

    private void Awake() => s_portals.Add(this);
    private void OnDestroy() => s_portals.Remove(this);

    public string GetHoverName() => m_tag.Length > 0 ? $"$piece_portal \"{m_tag}\"" : "$piece_portal";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || TextInput.instance == null) return false;
        TextInput.instance.RequestText("$piece_portal_tag", m_tag);
        return true;
    }

    private TeleportWorld Target() =>
        m_tag.Length == 0 ? null : s_portals.FirstOrDefault(p => p != null && p != this && p.m_tag == m_tag);

    // Out in front of the other portal of the same name; a far one is a distant teleport.
    // An unconnected portal leaves the player where it is.
    public void Teleport(Player player)
    {
        if (player == null) return;
        var target = Target();
        if (target == null)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_portal_noconnection");
            return;
        }
        Vector3 exit = target.transform.position + target.transform.forward * 2f;
        bool distant = Vector3.Distance(player.transform.position, exit) > DistantTeleport;
        player.TeleportTo(exit, target.transform.rotation, distant);
    }
}

// A boat: floats, carries who stands on it, and is steered from its rudder (W/S set the sail).
public class Ship : MonoBehaviour
{
    public static readonly List<Ship> Instances = new List<Ship>();
    private const float SpeedPerStep = 2.5f;

    public BoxCollider m_floatCollider;
    private ShipControlls m_controls;
    private int m_throttle;
    private float m_speed;

    private void Awake()
    {
        var floater = transform.Find("FloatCollider");
        if (floater != null) m_floatCollider = floater.GetComponent<BoxCollider>();
        m_controls = GetComponentInChildren<ShipControlls>();
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        if (m_controls != null && m_controls.m_user != null) m_controls.m_user.Detach();
    }

    public float GetSpeed() => m_speed;

    // Whether a point is on the deck: inside the hull's outline, up to three metres above it.
    internal bool IsOnDeck(Vector3 point)
    {
        if (m_floatCollider == null) return false;
        Vector3 local = transform.InverseTransformPoint(point);
        Vector3 half = m_floatCollider.size / 2f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && local.y >= -half.y && local.y <= 3f;
    }

    // The driver's keys: W and S step the sail up and down.
    private void Update()
    {
        var driver = m_controls != null ? m_controls.m_user : null;
        var kb = Keyboard.current;
        if (driver == null) { m_throttle = 0; return; }
        if (driver != Player.m_localPlayer || kb == null || Game.InputBlocked()) return;
        if (kb.wKey.wasPressedThisFrame) m_throttle = Mathf.Min(3, m_throttle + 1);
        if (kb.sKey.wasPressedThisFrame) m_throttle = Mathf.Max(-1, m_throttle - 1);
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Vector3 pos = transform.position;
        bool afloat = Floating.GetLiquidLevel(pos) > -1000f;
        if (!afloat) m_throttle = 0;
        m_speed = afloat ? Mathf.MoveTowards(m_speed, m_throttle * SpeedPerStep, 1.5f * dt) : 0f;
        Vector3 step = transform.forward * (m_speed * dt);
        if (step.sqrMagnitude <= 0f) return;
        var riders = Player.GetAllPlayers().Where(p => p != null && !p.IsAttached() && IsOnDeck(p.transform.position)).ToList();
        transform.position = pos + step;
        foreach (var rider in riders) rider.transform.position += step;
    }
}

// The rudder: E takes hold of it (or lets go again).
public class ShipControlls : MonoBehaviour, Interactable, Hoverable
{
    internal Ship m_ship;
    internal Player m_user;

    private void Awake() => m_ship = GetComponentInParent<Ship>();

    public string GetHoverName() => "$ship_rudder";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        if (m_user == player)
        {
            player.Detach();
            return true;
        }
        if (m_user != null) return false;
        m_user = player;
        player.AttachTo(this);
        return true;
    }

    internal void Release(Player player)
    {
        if (m_user == player) m_user = null;
    }
}
