/*
 * Exposes two agent tools that act on objects in the game world. InteractObject resolves an
 * instanceId to a live object, picks one of its Interactable parts, checks the player's distance
 * and uses or travels through the part on the main thread. It then polls Changed against a Before
 * snapshot taken just before acting, so the reply can say what opened or changed. SpawnObject
 * instantiates a named prefab at a given spot or near the player, puts it on water or ground, and
 * refuses spots that overlap a ship or, for boats, a player unless forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Lib.GAB.Tools;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValAgentBridge.Tools
{
    // Acting on the objects that are in the world, without aiming: a crafting station, a chest,
    // a portal's name box, a door, a bed, a ship's controls. Beyond "act" reporting one GUI as
    // open, the diff is also the ZDO state: a door's open/closed.
    public class ObjectTools
    {
        /// <summary>
        /// Reads InventoryGui's private m_currentContainer through a Harmony field reference; it is
        /// null when the field is not found, so every reader checks CurrentContainer before calling
        /// it.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.Field(typeof(InventoryGui), "m_currentContainer") is { } f ? AccessTools.FieldRefAccess<InventoryGui, Container>(f) : null!;

        private static void Log(string text) => ValAgentBridgePlugin.ModLogger.LogInfo(text);
        /// <summary>
        /// Every refusal or error reply has this shape, with success false and a readable error.
        /// </summary>
        private static object Fail(string error) => new { success = false, error };
        /// <summary>
        /// Rounds each axis to one decimal, e.g. 12.345 becomes 12.3.
        /// </summary>
        private static object Vec(Vector3 v) => new { x = Math.Round(v.x, 1), y = Math.Round(v.y, 1), z = Math.Round(v.z, 1) };

        private static GameObject? FindObject(int instanceId)
        {
            // The id can belong to a GameObject or to a component; the Unity null checks below
            // also reject objects that have been destroyed.
            Object? o = Resources.InstanceIDToObject(instanceId);
            if (o is GameObject g && g != null) return g;
            if (o is Component c && c != null) return c.gameObject;
            return null;
        }

        [Tool("player/interact_object", Description =
            "Use a world object by instanceId, like pressing E on it, without aiming: opens a " +
            "crafting station, a chest, a portal's name box, a door, a bed, a ship's controls... " +
            "Returns what opened (station, container, text box) or what changed. The player must " +
            "be near it (stations need about 2-3 m, chests close beyond 4 m). travel=true takes " +
            "a connected portal like walking into it. " +
            "Refuses while the owner is steering, in a menu or just used keyboard/mouse unless " +
            "force=true.")]
        public object InteractObject(
            [ToolParameter(Description = "instanceId of the object (player/find_nearby_prefabs, player/get_visible_objects)")] int instanceId,
            [ToolParameter(Description = "When the object has several usable parts (a ship: controls, storage, ladder), part of the component name to use, e.g. Container, ShipControlls, Ladder")] string component = "",
            [ToolParameter(Description = "Hold E instead of a tap (default false)")] bool hold = false,
            [ToolParameter(Description = "Alternative use (shift+E) (default false)")] bool alt = false,
            [ToolParameter(Description = "Portal only: travel through it instead of opening its name box (default false)")] bool travel = false,
            [ToolParameter(Description = "Seconds to wait for something to open (default 2; a server's chest answer can take a moment)")] float wait = 2f,
            [ToolParameter(Description = "Do it even while the owner is steering, in a menu or just used keyboard/mouse (ask them first)")] bool force = false)
        {
            // Taken before anything happens, so MessagesSince(mark, …) afterwards can report only
            // the game messages caused by this interaction.
            long mark = Recorder.LastMessageSeq;
            // Assigned only once every check has passed (the Snapshot call), so a null here later
            // means the tool returned a refusal or failure.
            Before? before = null;
            object result = MainThreadDispatcher.RunTool(() =>
            {
                Player? player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                object? refuse = OwnerControl.Refusal(player, force, "Opening something");
                if (refuse != null) return refuse;

                GameObject? resolved = FindObject(instanceId);
                if (resolved == null)
                    return Fail($"No live object with instanceId {instanceId} (it may have unloaded; look it up again).");

                // Collects the usable parts in this order: the object's own components, then its
                // ancestors', then its children's.
                List<Interactable> found = Usable(resolved);
                if (found.Count == 0)
                    return Fail($"'{resolved.name}' has nothing to use (no Interactable on it, its parents or children).");

                List<string> candidates = found.Select(i => i.GetType().Name).Distinct().ToList();
                // With no component filter the first part in Usable's order wins. The filter is a
                // case-insensitive substring, so "ladder" matches Ladder, and "Contr" matches both
                // Container and ShipControlls, taking whichever comes first.
                Interactable? target = component.Length == 0 ? found[0]
                    : found.FirstOrDefault(i => i.GetType().Name.IndexOf(component, StringComparison.OrdinalIgnoreCase) >= 0);
                if (target == null)
                    return Fail($"'{resolved.name}' has no usable part matching '{component}'. It has: {string.Join(", ", candidates)}.");
                // This cast cannot fail, because Usable only keeps Interactables that are
                // Components.
                Component c = (Component)target;
                float d = Vector3.Distance(player.transform.position, c.transform.position);
                // For stations the game's own InUseDistance decides; d is only reported.
                if (target is CraftingStation craft && !craft.InUseDistance(player))
                    return Fail($"Too far from {Name(c)}: {d:F1} m, the station works within {craft.m_useDistance:F1} m. Walk closer (player/navigate_to_position) and try again.");
                // A chest farther than the auto-close distance would be closed again by the game
                // straight away, so it is refused up front.
                if (target is Container && InventoryGui.instance != null && d > InventoryGui.instance.m_autoCloseDistance)
                    return Fail($"Too far from {Name(c)}: {d:F1} m; the game closes a chest beyond {InventoryGui.instance.m_autoCloseDistance:F0} m. Walk closer and try again.");

                if (travel && target is not TeleportWorld)
                    return Fail($"travel works on portals; {Name(c)} is a {target.GetType().Name}.");

                // Captured after all checks and just before acting, so Changed compares against
                // the state the interaction started from.
                before = Snapshot(player, c);
                bool ok;
                string mode;
                if (travel)
                {
                    ((TeleportWorld)target).Teleport(player);
                    // Teleport returns nothing, so success is whether the player is now
                    // teleporting.
                    ok = player.IsTeleporting();
                    mode = "travel";
                }
                else
                {
                    ok = target.Interact(player, hold, alt);
                    // Only the log label prefers hold over alt; both flags are passed to Interact
                    // as given.
                    mode = hold ? "hold" : alt ? "alt" : "use";
                }
                Log($"player/interact_object: {mode} {Name(c)} ({target.GetType().Name}, instanceId {instanceId}) at {d:F1} m -> {ok}");
                return new { success = true, target = Name(c), component = target.GetType().Name, parts = candidates, distance = Math.Round(d, 1), returned = ok };
            }, 15000);
            // Failures and refusals return at once without waiting for anything to open.
            if (before == null) return result;

            // the thing it opened lands a moment after E (a server chest answers on its tick),
            // so watch for ~2 s instead of 0.1
            object? opened = null;
            // wait is clamped to 0–15 s. The do-while still runs one check after 100 ms even when
            // wait is 0.
            DateTime deadline = DateTime.UtcNow.AddSeconds(Mathf.Clamp(wait, 0f, 15f));
            do
            {
                // Sleeps on the tool's own thread, not the main thread, so the game keeps running
                // while we wait.
                System.Threading.Thread.Sleep(100);
                // Changed reads Unity state, so it runs through the dispatcher; a timeout or error
                // just means trying again on the next pass.
                try { opened = MainThreadDispatcher.Run(() => Changed(before), 3000); }
                catch (Exception) { /* main thread busy this frame, look again next */ }
            } while (opened == null && DateTime.UtcNow < deadline);
            List<string> messages = Recorder.MessagesSince(mark, 5).Select(m => m.text).ToList();
            // The anonymous result is turned into a JObject so that opened, note and messages can
            // be added to it.
            JObject reply = JObject.FromObject(result);
            reply["opened"] = opened == null ? null : JToken.FromObject(opened);
            // Game messages take priority for the note; without any, the Interact return value
            // separates a quiet success from a quiet refusal.
            if (opened == null)
                reply["note"] = messages.Count > 0
                    ? "Nothing opened; the game said: " + string.Join(" / ", messages)
                    : reply.Value<bool>("returned") ? "Used; nothing opened (fine for a door, a lever or a pickup)."
                    : "Nothing opened and the game refused quietly (out of reach, in use by someone else, or not usable now).";
            if (messages.Count > 0) reply["messages"] = JToken.FromObject(messages);
            return reply;
        }

        /// <summary>
        /// Returns active Interactables found on the object, its ancestors and its descendants, in
        /// that order, without duplicates.
        /// </summary>
        private static List<Interactable> Usable(GameObject go)
        {
            var list = new List<Interactable>();
            void add(IEnumerable<Interactable> found)
            {
                foreach (Interactable i in found)
                {
                    Component? c = i as Component;
                    // activeInHierarchy drops disabled parts. The Contains check matters because
                    // GetComponentsInChildren also returns the object's own components, which were
                    // added first.
                    if (c != null && c.gameObject.activeInHierarchy && !list.Contains(i)) list.Add(i);
                }
            }
            add(go.GetComponents<Interactable>());
            // Starting at the parent covers it and every ancestor above it.
            if (go.transform.parent != null) add(go.transform.parent.GetComponentsInParent<Interactable>());
            add(go.GetComponentsInChildren<Interactable>());
            return list;
        }

        /// <summary>
        /// Prefers the localized hover name, falls back to the prefab name, and uses the object
        /// name only if both give null; an exception from GetHoverName counts as no name.
        /// </summary>
        private static string Name(Component c)
        {
            Hoverable? h = c as Hoverable ?? c.GetComponentInParent<Hoverable>();
            string? n = null;
            try { n = h?.GetHoverName(); } catch (Exception) { }
            if (string.IsNullOrEmpty(n)) n = Utils.GetPrefabName(c.gameObject);
            else if (Localization.instance != null) n = Localization.instance.Localize(n);
            return n ?? c.name;
        }

        /// <summary>
        /// UI and player state captured just before an interaction, which Changed compares against.
        /// </summary>
        private sealed class Before
        {
            public bool inventory, text, map;
            public Container? container;
            public CraftingStation? station;
            /// <summary>
            /// Set only when the target is a Door whose ZNetView is valid; otherwise null, and door
            /// changes are not checked.
            /// </summary>
            public int? doorState;
            public bool attached, teleporting;
            public ZNetView? view;
        }

        private static Before Snapshot(Player player, Component target)
        {
            // The network view may sit on a parent of the used part, so it is searched up the
            // hierarchy.
            ZNetView? view = target.GetComponentInParent<ZNetView>();
            return new Before
            {
                inventory = InventoryGui.IsVisible(),
                text = TextInput.IsVisible(),
                map = Minimap.IsOpen(),
                container = InventoryGui.instance != null && CurrentContainer != null ? CurrentContainer(InventoryGui.instance) : null,
                station = player.GetCurrentCraftingStation(),
                doorState = target is Door && view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_state, 0) : (int?)null,
                attached = player.IsAttached(),
                teleporting = player.IsTeleporting(),
                view = view,
            };
        }

        /// <summary>
        /// Returns the first change found, in a fixed priority order: new container, crafting
        /// station, text box, inventory, map, door state, attached, teleporting. A null result
        /// means nothing yet, and the caller keeps polling.
        /// </summary>
        private static object? Changed(Before b)
        {
            Player? player = Player.m_localPlayer;
            if (player == null) return null;
            Container current = InventoryGui.instance != null && CurrentContainer != null ? CurrentContainer(InventoryGui.instance) : null!;
            if (current != null && current != b.container) return new { kind = "container", name = Name(current), instanceId = current.gameObject.GetInstanceID(), items = current.GetInventory()?.NrOfItems() };
            CraftingStation station = player.GetCurrentCraftingStation();
            // A station counts when the inventory is shown and either the station differs or the
            // inventory was closed before, so reopening the same bench is still reported.
            if (InventoryGui.IsVisible() && station != null && (station != b.station || !b.inventory))
                return new { kind = "crafting station", name = Name(station), level = station.GetLevel(true) };
            if (TextInput.IsVisible() && !b.text) return new { kind = "text input", note = "a name/text box is open (e.g. a portal tag); ui/list shows it, Escape closes it" };
            // Reached only when no station explains the inventory being open.
            if (InventoryGui.IsVisible() && !b.inventory) return new { kind = "inventory" };
            if (Minimap.IsOpen() && !b.map) return new { kind = "map" };
            if (b.doorState != null && b.view != null && b.view.IsValid())
            {
                int state = b.view.GetZDO().GetInt(ZDOVars.s_state, 0);
                // A stored state of 0 reads as closed and any other value as open.
                if (state != b.doorState) return new { kind = "door", state = state == 0 ? "closed" : "open" };
            }
            if (player.IsAttached() && !b.attached) return new { kind = "attached", note = "sitting, lying down or holding the ship's controls" };
            if (player.IsTeleporting() && !b.teleporting) return new { kind = "teleporting", note = "travelling through the portal" };
            return null;
        }

        [Tool("world/spawn_object", Description =
            "(cheat) Spawn any world prefab (a boat such as Karve, VikingShip, Raft; a cart; a " +
            "rock; a creature...) the way the game's spawn command does, at a position or an " +
            "offset from the player. Boats go on the water surface pointing the way the player " +
            "faces; other things on the ground. Refuses a spot that overlaps a ship or (for " +
            "boats) a player unless force=true. Returns the instanceId; remove it with " +
            "world/remove_objects. For building pieces use player/place_piece.")]
        public object SpawnObject(
            [ToolParameter(Description = "Prefab name (znetscene/search_prefabs), e.g. Karve")] string name,
            [ToolParameter(Description = "World X; leave x and z out to place it in front of the player")] float x = float.NaN,
            [ToolParameter(Description = "World Z")] float z = float.NaN,
            [ToolParameter(Description = "Height; leave out for the water surface (boats) or the ground")] float y = float.NaN,
            [ToolParameter(Description = "Without x/z: metres in front of the player (default 15 for boats, 3 otherwise)")] float forward = float.NaN,
            [ToolParameter(Description = "Without x/z: metres to the player's right (negative = left)")] float right = 0f,
            [ToolParameter(Description = "Compass heading the object faces (0 = north, 90 = east); default the player's heading")] float heading = float.NaN,
            [ToolParameter(Description = "Spawn even if the spot overlaps a ship or a player")] bool force = false)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                Player? player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null) return Fail("Not in a world.");
                GameObject? prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) return Fail($"No prefab '{name}'. Use znetscene/search_prefabs.");
                Ship? prefabShip = prefab.GetComponent<Ship>();
                // A prefab counts as a boat exactly when it has a Ship component, and this decides
                // the default distance, the height and the player check.
                bool boat = prefabShip != null;

                // where: x/z, else in front of the player (15 m out by default for a boat, whose
                // floor sits under you when pasted on top of yourself)
                Vector3 position;
                Vector3 forwardDir = player.transform.forward;
                forwardDir.y = 0f;
                // The facing is flattened to the ground plane; if it is almost vertical, world
                // forward (north) is used instead.
                forwardDir = forwardDir.sqrMagnitude < 0.01f ? Vector3.forward : forwardDir.normalized;
                // Exactly one of x or z given is an error; both missing means "near the player".
                if (float.IsNaN(x) != float.IsNaN(z)) return Fail("Give both x and z, or neither (then forward/right place it near the player).");
                if (float.IsNaN(x))
                {
                    float ahead = float.IsNaN(forward) ? (boat ? 15f : 3f) : forward;
                    // Cross(up, forward) is the player's right. Facing north (0,0,1) it gives
                    // (1,0,0), so a boat from the origin with right=2 lands at (2, y, 15).
                    position = player.transform.position + forwardDir * ahead + Vector3.Cross(Vector3.up, forwardDir) * right;
                }
                else position = new Vector3(x, player.transform.position.y, z);

                // height: a boat on the water surface (level 0 over a deep bottom, like the game's spawn), anything else on the ground
                float ocean = ZoneSystem.instance.m_waterLevel;
                // Solid height is tried first, with 1000 as its limit argument; plain ground
                // height is the fallback.
                float ground = ZoneSystem.instance.GetSolidHeight(position, out float solid, 1000) ? solid : ZoneSystem.instance.GetGroundHeight(position);
                float liquid = Floating.GetLiquidLevel(new Vector3(position.x, Mathf.Max(ground, ocean), position.z), 1f, LiquidType.Water);
                // A liquid level above -1000 counts as found; otherwise the sea level is used when
                // the ground lies below it, else there is no water.
                float water = liquid > -1000f ? liquid : (ground < ocean ? ocean : float.NaN);
                // A spot is water only if the surface lies above the ground there.
                bool onWater = !float.IsNaN(water) && water > ground;
                string? note = null;
                // An explicit y always wins over water or ground placement.
                if (!float.IsNaN(y)) position.y = y;
                else if (boat && onWater) position.y = water;
                else
                {
                    // Lifted 0.5 m for boats and 0.2 m for anything else.
                    position.y = ground + (boat ? 0.5f : 0.2f);
                    if (boat) note = "No water here: the boat sits on the ground.";
                }

                // A boat's reach is half its float collider's diagonal; anything else is treated
                // as 0.5 m across.
                float reach = boat ? Footprint(prefabShip!.m_floatCollider, prefab.transform.localScale) : 0.5f;
                if (!force)
                {
                    // Every spawn, not just boats, is checked against every ship in the world.
                    foreach (Ship other in Ship.Instances.OfType<Ship>())
                    {
                        if (other == null) continue;
                        float otherReach = Footprint(other.m_floatCollider, other.transform.lossyScale);
                        // Horizontal distance to the other ship's float collider centre, or to its
                        // transform when it has none.
                        float gap = Flat((other.m_floatCollider != null ? other.m_floatCollider.bounds.center : other.transform.position) - position);
                        // For example, two ships with 3.6 m reach each need 3.6 + 3.6 + 1 = 8.2 m
                        // of clearance.
                        if (gap < reach + otherReach + 1f)
                            return Fail($"That spot overlaps a {Utils.GetPrefabName(other.gameObject)} {gap:F0} m away (needs {reach + otherReach + 1f:F0} m clear). Pick another spot, or force=true.");
                    }
                    if (boat)
                    {
                        foreach (Player other in Player.GetAllPlayers())
                        {
                            if (other == null) continue;
                            // A player blocks the spot when within reach + 1 m horizontally and
                            // within 6 m in height.
                            if (Flat(other.transform.position - position) < reach + 1f && Mathf.Abs(other.transform.position.y - position.y) < 6f)
                                return Fail($"That spot is on top of {(other == player ? "the player" : other.GetPlayerName())}. Pick another spot (forward 15+), or force=true.");
                        }
                    }
                }

                // Atan2(x, z) gives a compass heading: north (0,0,1) gives 0 and east (1,0,0)
                // gives 90.
                float yaw = float.IsNaN(heading) ? Mathf.Atan2(forwardDir.x, forwardDir.z) * Mathf.Rad2Deg : heading;
                GameObject go = Object.Instantiate(prefab, position, Quaternion.Euler(0f, yaw, 0f));
                // Mathf.Repeat wraps the heading into 0–360, so -90 is logged as 270.
                Log($"world/spawn_object: {name} at ({position.x:F1}, {position.y:F1}, {position.z:F1}) heading {Mathf.Repeat(yaw, 360f):F0}{(force ? " (forced)" : "")}");
                return new { success = true, name, instanceId = go.GetInstanceID(), position = Vec(position), heading = Math.Round(Mathf.Repeat(yaw, 360f)), ship = boat, onWater, note };
            }, 15000);
        }

        /// <summary>
        /// Half the horizontal diagonal of the scaled box, or 4 m without a collider. A 4 × 6 m box
        /// at scale 1 gives 0.5 × √52 ≈ 3.6 m.
        /// </summary>
        private static float Footprint(BoxCollider? box, Vector3 scale)
        {
            if (box == null) return 4f;
            Vector3 s = Vector3.Scale(box.size, scale);
            return 0.5f * Mathf.Sqrt(s.x * s.x + s.z * s.z);
        }

        /// <summary>
        /// Length on the ground plane, ignoring height.
        /// </summary>
        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    }
}
