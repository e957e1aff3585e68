// Stand-in for the game Valheim, written for this project (not the game's code): characters
// (the player and creatures), their movement over the ground, health, death, and who is whose
// enemy.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    internal static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private const float StepHeight = 0.4f;
    private const float Gravity = 20f;
    private const float SwimDepth = 1.4f;

    internal string m_name = "";
    internal Faction m_faction;
    internal bool m_boss;
    internal float m_baseHealth = 10f;
    internal float m_health = 10f;
    internal float m_walkSpeed = 4f;
    internal float m_runSpeed = 7f;

    protected int m_level = 1;
    protected bool m_tamed;
    protected bool m_dead;
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected bool m_blocking;
    protected float m_maxAirAltitude;   // the plug-in resets it when it sets a teleported player down
    protected Rigidbody m_body;
    protected BoxCollider m_collider;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<BoxCollider>();
        m_health = GetMaxHealth();
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        m_lookDir = transform.forward;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var c in s_characters)
            if (c != null && Vector3.Distance(c.transform.position, point) <= radius)
                characters.Add(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHealth() => m_health;

    public float GetMaxHealth() => m_baseHealth * m_level;

    // Health is kept within 0..max; reaching 0 kills.
    public void SetHealth(float health)
    {
        if (m_dead) return;
        m_health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_health <= 0f)
        {
            m_dead = true;
            m_moveDir = Vector3.zero;
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    internal Faction GetFaction() => m_faction;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;

    // A higher level means more health; the character starts the level healthy.
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        m_health = GetMaxHealth();
    }

    public Heightmap.Biome GetCurrentBiome() =>
        WorldData.Current != null ? WorldData.Current.BiomeAt(transform.position) : Heightmap.Biome.None;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;

    public void SetLookDir(Vector3 dir, float transitionTime)
    {
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }

    // Turns the body to where the character looks, level.
    public void FaceLookDirection()
    {
        var flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized);
    }

    protected virtual bool CanMove() => !m_dead;
    protected virtual float MoveSpeed() => m_run ? m_runSpeed : m_walkSpeed;

    // Walks along the move direction over the ground, stopped by solid boxes in the way, and
    // follows the highest surface under it (falling when it is higher up than that).
    protected virtual void FixedUpdate()
    {
        if (!CanMove()) return;
        float dt = Time.fixedDeltaTime;
        Vector3 pos = transform.position;
        var dir = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        if (dir.sqrMagnitude > 0.0001f)
        {
            Vector3 next = pos + dir * (MoveSpeed() * dt);
            if (!Blocked(next) || Blocked(pos)) pos = next;
            transform.rotation = Quaternion.LookRotation(dir.normalized);
        }

        float ground = GroundBelow(pos);
        float water = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
        bool swimming = water > -1000f && water - SwimDepth > ground;
        float floor = swimming ? water - SwimDepth : ground;
        Vector3 velocity = m_body != null ? m_body.linearVelocity : Vector3.zero;
        if (pos.y > floor + 0.01f)
        {
            velocity.y -= Gravity * dt;
            pos.y = Mathf.Max(floor, pos.y + velocity.y * dt);
        }
        if (pos.y <= floor + 0.01f)
        {
            pos.y = floor;
            velocity.y = 0f;
        }
        if (m_body != null) m_body.linearVelocity = velocity;
        transform.position = pos;
    }

    // Highest solid surface below a step's height above the feet.
    protected float GroundBelow(Vector3 pos)
    {
        float best = float.NegativeInfinity;
        foreach (var hit in Physics.RaycastAll(new Vector3(pos.x, pos.y + StepHeight, pos.z), Vector3.down, 5000f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            if (hit.point.y > best) best = hit.point.y;
        }
        return float.IsNegativeInfinity(best) ? pos.y : best;
    }

    // Whether the body, above a step's height, would be inside a solid box at that spot.
    protected bool Blocked(Vector3 feet)
    {
        Vector3 size = m_collider != null ? m_collider.size : new Vector3(0.6f, 1.8f, 0.6f);
        float radius = Mathf.Min(size.x, size.z) * 0.45f;
        float height = Mathf.Max(0.2f, size.y - StepHeight);
        var center = feet + Vector3.up * (StepHeight + height / 2f);
        foreach (var c in Physics.OverlapBox(center, new Vector3(radius, height / 2f, radius), Quaternion.identity, GroundMask))
            if (!c.isTrigger && !c.transform.IsChildOf(transform)) return true;
        return false;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", 8, 4);
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;

    internal void EquipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        foreach (var other in m_inventory.GetAllItems().Where(i => i.m_equipped && i.m_shared.m_itemType == item.m_shared.m_itemType))
            other.m_equipped = false;
        item.m_equipped = true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private const float RunStaminaPerSecond = 10f;
    private const float StaminaRegenPerSecond = 15f;

    internal float m_maxStamina = 100f;
    internal float m_maxCarryWeight = 300f;
    private float m_stamina;
    private float m_staminaRegenDelay;
    private float m_lookPitch;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private float m_lastTeleportTime = -1000f;
    private CraftingStation m_currentStation;
    private ShipControlls m_shipControl;
    private bool m_ownerMoving;

    protected override void Awake()
    {
        base.Awake();
        m_stamina = m_maxStamina;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_shipControl != null) m_shipControl.Release(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_name;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGodMode(bool god) => m_godMode = god;
    public void SetGhostMode(bool ghost) => m_ghostMode = ghost;
    public bool IsTeleporting() => m_teleporting;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    internal void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool IsAttached() => m_shipControl != null;
    public Ship GetControlledShip() => m_shipControl != null ? m_shipControl.m_ship : null;
    internal Quaternion EyeRotation => Quaternion.Euler(m_lookPitch, m_lookYaw.eulerAngles.y, 0f);

    public Ship GetStandingOnShip()
    {
        foreach (var ship in Ship.Instances)
            if (ship != null && ship.IsOnDeck(transform.position)) return ship;
        return null;
    }

    internal void AttachTo(ShipControlls controls)
    {
        m_shipControl = controls;
        m_moveDir = Vector3.zero;
        m_ownerMoving = false;
    }

    internal void Detach()
    {
        if (m_shipControl == null) return;
        var controls = m_shipControl;
        m_shipControl = null;
        controls.Release(this);
        transform.position += transform.right * 0.8f;
    }

    // Starts a teleport; the player is placed there when it is done: after half a second, or
    // two seconds for a distant one (the area loads). Refused while one runs or within two
    // seconds of the last.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || m_dead || Time.time - m_lastTeleportTime < 2f) return false;
        Detach();
        m_teleporting = true;
        m_teleportTimer = distantTeleport ? 2f : 0.5f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    private void FinishTeleport()
    {
        m_teleporting = false;
        m_lastTeleportTime = Time.time;
        transform.position = m_teleportTargetPos;
        transform.rotation = Quaternion.Euler(0f, m_teleportTargetRot.eulerAngles.y, 0f);
        m_lookYaw = Quaternion.Euler(0f, m_teleportTargetRot.eulerAngles.y, 0f);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    protected override bool CanMove() => !m_dead && !m_teleporting && m_shipControl == null;

    protected override float MoveSpeed() => m_run && m_stamina > 0f ? m_runSpeed : m_walkSpeed;

    protected override void FixedUpdate()
    {
        if (m_shipControl != null)
        {
            transform.position = m_shipControl.transform.position;
            transform.rotation = m_shipControl.transform.rotation;
            return;
        }
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        bool running = m_run && m_moveDir.sqrMagnitude > 0.0001f && !m_teleporting;
        if (running && !m_godMode)
        {
            m_stamina = Mathf.Max(0f, m_stamina - RunStaminaPerSecond * dt);
            m_staminaRegenDelay = 1f;
        }
        else if ((m_staminaRegenDelay -= dt) <= 0f)
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + StaminaRegenPerSecond * dt);
        }
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        if (m_teleporting && (m_teleportTimer -= Time.deltaTime) <= 0f) FinishTeleport();
        // The look direction always comes from the yaw and pitch the camera is driven by.
        m_lookDir = EyeRotation * Vector3.forward;
        if (m_currentStation != null && !m_currentStation.InUseDistance(this)) m_currentStation = null;
        ReadOwnerInput();
    }

    // The owner's keyboard and mouse: WASD relative to the look yaw, left shift runs, the right
    // mouse button blocks, space lets go of a ship's rudder.
    private void ReadOwnerInput()
    {
        var kb = Keyboard.current;
        var mouse = Mouse.current;
        bool free = !Game.InputBlocked() && !m_dead;
        var dir = Vector3.zero;
        bool run = false, block = false;
        if (free && kb != null)
        {
            if (kb.wKey.isPressed) dir += Vector3.forward;
            if (kb.sKey.isPressed) dir += Vector3.back;
            if (kb.aKey.isPressed) dir += Vector3.left;
            if (kb.dKey.isPressed) dir += Vector3.right;
            run = kb.leftShiftKey.isPressed;
            if (m_shipControl != null)
            {
                dir = Vector3.zero;
                if (kb.spaceKey.wasPressedThisFrame) Detach();
            }
        }
        if (free && mouse != null) block = mouse.rightButton.isPressed;
        var world = dir.sqrMagnitude > 0f ? Quaternion.Euler(0f, m_lookYaw.eulerAngles.y, 0f) * dir.normalized : Vector3.zero;
        SetControls(world, block, run);
    }

    // The owner's controls for this frame. A move only counts while the owner presses a move
    // key, so a walk set through SetMoveDir goes on; letting go stops a walk the owner started.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool block, bool run)
    {
        if (movedir.sqrMagnitude > 0f)
        {
            m_moveDir = movedir;
            m_run = run;
            m_ownerMoving = true;
        }
        else if (m_ownerMoving)
        {
            m_moveDir = Vector3.zero;
            m_run = false;
            m_ownerMoving = false;
        }
        m_blocking = block;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        Detach();
        m_teleporting = false;
        m_currentStation = null;
        if (this == m_localPlayer)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_youdied");
            if (Game.instance != null) Game.instance.OnLocalPlayerDied(this);
        }
        else if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

// Who is whose enemy.
public class BaseAI : MonoBehaviour
{
    // Players and tamed creatures are on one side, hostile creatures on the other; animals
    // and creatures among themselves are nobody's enemies.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayers = a.GetFaction() == Character.Faction.Players || a.IsTamed();
        bool bPlayers = b.GetFaction() == Character.Faction.Players || b.IsTamed();
        if (aPlayers == bPlayers) return false;
        Character wild = aPlayers ? b : a;
        return wild.GetFaction() != Character.Faction.AnimalsVeg;
    }
}
