/*
 * Exposes the local player to the agent as GABP tools: reading its state, inventory and nearby
 * objects, cheats that add items or set health, and actions that walk, block or build. Every tool
 * body runs inside MainThreadDispatcher.RunTool, whose return value is the tool's answer. The two
 * walking tools return a task and the time scale from that call instead, then block on the calling
 * thread in Wait until the walk ends. Answers are anonymous objects with success and either data
 * or an error text from Fail. Positions are rounded to 0.1 m and headings to whole compass
 * degrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lib.GAB.Tools;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValAgentBridge.Tools
{
    /// <summary>
    /// The local player: what it is, what it carries and sees, and the acting tools that walk,
    /// block and build with it. Headings are compass degrees, 0 = north (+z), 90 = east (+x).
    /// </summary>
    public class PlayerTools
    {
        private static void Log(string text) => ValAgentBridgePlugin.ModLogger.LogInfo(text);
        /// <summary>
        /// This is the failure shape all tools here return. Move and NavigateToPosition pass it
        /// back unchanged.
        /// </summary>
        private static object Fail(string error) => new { success = false, error };
        /// <summary>
        /// Each axis is rounded to one decimal. For example, (12.345, 0, -7.06) becomes (12.3, 0,
        /// -7.1).
        /// </summary>
        private static object Vec(Vector3 v) => new { x = Math.Round(v.x, 1), y = Math.Round(v.y, 1), z = Math.Round(v.z, 1) };
        /// <summary>
        /// Repeat wraps the yaw into 0..360 before rounding. A positive yaw about +y turns +z
        /// toward +x, which is why 90 is east. A yaw of 359.6 rounds to 360, not 0.
        /// </summary>
        private static double Heading(Transform t) => Math.Round(Mathf.Repeat(t.eulerAngles.y, 360f));

        [Tool("player/get_info", Description =
            "The local player: name, health, stamina, position, heading (0 = north, 90 = east), biome, " +
            "god/ghost mode and whether a teleport is under way.")]
        public object GetInfo()
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                // Every tool checks m_localPlayer first and answers with Fail when it is null.
                Player player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                return new
                {
                    success = true,
                    name = player.GetPlayerName(),
                    health = Math.Round(player.GetHealth(), 1),
                    maxHealth = Math.Round(player.GetMaxHealth(), 1),
                    stamina = Math.Round(player.GetStamina(), 1),
                    maxStamina = Math.Round(player.GetMaxStamina(), 1),
                    position = Vec(player.transform.position),
                    heading = Heading(player.transform),
                    biome = player.GetCurrentBiome().ToString(),
                    god = player.InGodMode(),
                    ghost = player.InGhostMode(),
                    teleporting = player.IsTeleporting()
                };
            });
        }

        [Tool("player/get_inventory", Description =
            "What the player carries: each item's prefab name, display name, stack, quality, whether it is " +
            "equipped and its grid slot. A backpack worn through a backpack mod is listed under backpacks with its items.")]
        public object GetInventory()
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                // Each backpack is described with the same Items projection as the player's own
                // inventory. The count field covers only the player's own items, not the
                // backpacks'.
                var backpacks = BackpackCompat.EquippedBackpacks(player)
                    .Select(b => new { mod = b.Mod, items = Items(b.Inventory) }).ToList();
                var items = Items(player.GetInventory());
                return new { success = true, count = items.Count, items, backpacks };
            });
        }

        private static List<object> Items(Inventory inventory) =>
            inventory.GetAllItems().Select(i => (object)new
            {
                // Items with no drop prefab fall back to the shared name, which is the
                // untranslated token that displayName localizes.
                name = i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name,
                displayName = Localize(i.m_shared.m_name),
                stack = i.m_stack,
                quality = i.m_quality,
                equipped = i.m_equipped,
                slot = new { x = i.m_gridPos.x, y = i.m_gridPos.y }
            }).ToList();

        [Tool("player/give_item", Description =
            "(cheat) Put items into the player's inventory by prefab name (e.g. Wood, CookedMeat) or display name; " +
            "they stack onto what is there. Returns how many the inventory now holds. items/find looks names up.")]
        public object GiveItem(
            [ToolParameter(Description = "Item prefab name or display name, e.g. Wood")] string name,
            [ToolParameter(Description = "How many (default 1, max 999)")] int amount = 1)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                // ObjectDB must exist because ItemPrefab searches it.
                if (player == null || ObjectDB.instance == null) return Fail("Not in a world.");
                GameObject prefab = ItemPrefab(name);
                if (prefab == null) return Fail($"No item '{name}'. Use items/find to look the name up.");
                // Clamped rather than refused: 0 gives one item and 5000 gives 999.
                amount = Mathf.Clamp(amount, 1, 999);
                Inventory inventory = player.GetInventory();
                // The game adds all or nothing, so a full inventory leaves it as it was.
                ItemDrop.ItemData added = inventory.AddItem(prefab.name, amount);
                if (added == null)
                    return Fail($"No room in the inventory for {amount} {prefab.name}. Make room first (player/get_inventory lists it; items/find gives stack sizes).");
                // CountItems matches on the shared name token, so total covers every stack of that
                // item, not just the one added to. For example, 20 Wood already carried plus 10
                // gives a total of 30.
                int total = inventory.CountItems(added.m_shared.m_name);
                Log($"player/give_item: {amount} x {prefab.name} (now {total})");
                return new { success = true, item = prefab.name, added = amount, total };
            });
        }

        /// <summary>An item prefab by exact prefab name, else by prefab or display name ignoring case.</summary>
        private static GameObject ItemPrefab(string name)
        {
            // There are three passes, and the first match wins. Input like "wood" misses this
            // exact lookup but finds Wood in the case-insensitive name pass; the display-name pass
            // comes last. Null means no pass matched.
            GameObject exact = ObjectDB.instance.GetItemPrefab(name);
            if (exact != null) return exact;
            return ObjectDB.instance.m_items.FirstOrDefault(p => p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase))
                ?? ObjectDB.instance.m_items.FirstOrDefault(p => p != null && p.GetComponent<ItemDrop>() is ItemDrop d
                    && string.Equals(Localize(d.m_itemData.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase));
        }

        [Tool("player/set_health", Description =
            "(cheat) Set the player's health, 0 to max. 0 kills the player: a player/death event follows and the " +
            "game respawns the character. Returns before and after.")]
        public object SetHealth(
            [ToolParameter(Description = "New health; above max is held to max, 0 = dies")] float health)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                float before = player.GetHealth();
                // For example, -5 becomes 0 and the player dies, and 500 with a max of 25 becomes
                // 25. The died field is judged from this clamped value, while after is read back
                // from the game.
                float value = Mathf.Clamp(health, 0f, player.GetMaxHealth());
                player.SetHealth(value);
                Log($"player/set_health: {before:F1} -> {value:F1}{(value <= 0f ? " (dies)" : "")}");
                return new { success = true, before = Math.Round(before, 1), after = Math.Round(player.GetHealth(), 1), maxHealth = Math.Round(player.GetMaxHealth(), 1), died = value <= 0f };
            });
        }

        [Tool("player/find_nearby_prefabs", Description =
            "Networked world objects near the player (creatures, pieces, chests, portals, ships, items on the ground) " +
            "whose prefab name contains a text, nearest first, with the instanceId that player/interact_object, " +
            "debug/inspect_object and world/remove_objects take, position and distance.")]
        public object FindNearbyPrefabs(
            [ToolParameter(Description = "Part of the prefab name, ignoring case, e.g. chest, portal, Boar (empty = everything)")] string name = "",
            [ToolParameter(Description = "Radius in metres (default 30, max 500)")] float radius = 30,
            [ToolParameter(Description = "Max results (default 20)")] int limit = 20)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                // The radius is held to 1..500 m. The empty default name is found at index 0 of
                // every prefab name, so everything in range is kept.
                var hits = Networked(player, Mathf.Clamp(radius, 1f, 500f),
                    go => Utils.GetPrefabName(go).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                // The found field counts every hit in range. Only the nearest limit of them (held
                // to 1..200) are described, so found can exceed the number listed.
                return new { success = true, found = hits.Count, objects = hits.Take(Mathf.Clamp(limit, 1, 200)).Select(Describe).ToList() };
            });
        }

        [Tool("player/get_visible_objects", Description =
            "Networked world objects inside the camera's view and within a distance, nearest first, with instanceId, " +
            "prefab name, position and distance: what the player has on screen.")]
        public object GetVisibleObjects(
            [ToolParameter(Description = "Max distance in metres (default 40, max 200)")] float distance = 40,
            [ToolParameter(Description = "Max results (default 30)")] int limit = 30)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                Camera camera = Camera.main;
                if (camera == null) return Fail("The game has no camera right now.");
                // In view when in front of the camera and inside the viewport rectangle.
                var hits = Networked(player, Mathf.Clamp(distance, 1f, 200f), go =>
                {
                    // Only the object's pivot point is tested. An object whose pivot is off screen
                    // is left out even if part of it shows, and nothing tests whether something
                    // blocks the view.
                    Vector3 v = camera.WorldToViewportPoint(go.transform.position);
                    return v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
                });
                return new { success = true, found = hits.Count, objects = hits.Take(Mathf.Clamp(limit, 1, 200)).Select(Describe).ToList() };
            });
        }

        /// <summary>Live networked objects within radius of the player (the player left out) that pass keep, nearest first.</summary>
        private static List<(GameObject go, float dist)> Networked(Player player, float radius, Func<GameObject, bool> keep)
        {
            Vector3 from = player.transform.position;
            // Every active ZNetView in the scene is scanned on each call and then sorted by
            // distance. The player's own object is excluded. Distance is in 3D, so a height
            // difference counts toward the radius.
            return Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(z => z != null && z.gameObject != player.gameObject)
                .Select(z => (go: z.gameObject, dist: Vector3.Distance(from, z.transform.position)))
                .Where(x => x.dist <= radius && keep(x.go))
                .OrderBy(x => x.dist).ToList();
        }

        private static object Describe((GameObject go, float dist) x) => new
        {
            name = Utils.GetPrefabName(x.go),
            instanceId = x.go.GetInstanceID(),
            position = Vec(x.go.transform.position),
            distance = Math.Round(x.dist, 1)
        };

        [Tool("player/move", Description =
            "Walk the player toward a compass heading (0 = north, 90 = east) for some seconds of game time, " +
            "optionally running. Answers when done, with where the player ended up. Replaces a running walk. " +
            "Refuses while the owner is steering, in a menu or just used keyboard/mouse, unless force=true.")]
        public object Move(
            [ToolParameter(Description = "Heading in degrees (0 = north, 90 = east)")] float heading,
            [ToolParameter(Description = "Seconds to walk (default 1, 0.1 to 30)")] float seconds = 1,
            [ToolParameter(Description = "Run instead of walk (default false)")] bool run = false,
            [ToolParameter(Description = "Do it even while the owner is steering, in a menu or just used keyboard/mouse (ask them first)")] bool force = false)
        {
            // Clamping happens before dispatch so the walk, the log and the wait all use the same
            // value. For example, 45 becomes 30 and 0 becomes 0.1.
            seconds = Mathf.Clamp(seconds, 0.1f, 30f);
            object started = MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                object refusal = OwnerControl.Refusal(player, force, "Walking");
                if (refusal != null) return refusal;
                // A navigation in progress is stopped first, so only this walk drives the player.
                NavigationManager.Instance.Stop("Replaced by player/move.");
                // The forward vector (+z) is turned about y by the heading. For example, 90 gives
                // (1, 0, 0), which is east, and 180 gives (0, 0, -1), which is south.
                Vector3 direction = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
                Log($"player/move: heading {Mathf.Repeat(heading, 360f):F0} for {seconds:F1} s{(run ? ", running" : "")}{(force ? " (forced)" : "")}");
                // The task is handed back rather than awaited so the main thread keeps running the
                // walk. Time.timeScale is read here, on the main thread.
                return (MovementManager.Instance.StartMoving(direction, run, seconds), Time.timeScale);
            });
            // Anything other than that tuple is a refusal or a failure and is returned as is.
            // Otherwise this thread blocks in Wait.
            return started is ValueTuple<Task<object>, float> walk ? Wait(walk.Item1, seconds, walk.Item2) : started;
        }

        [Tool("player/navigate_to_position", Description =
            "Walk the player in a straight line to a world position (x, z), facing where it goes. Answers on arrival " +
            "(within about 1.5 m), when stuck (something in the way), when out of time or when the player is gone, " +
            "with the position and the distance left. Replaces a running walk. Refuses while the owner is steering, " +
            "in a menu or just used keyboard/mouse, unless force=true.")]
        public object NavigateToPosition(
            [ToolParameter(Description = "Target X")] float x,
            [ToolParameter(Description = "Target Z")] float z,
            [ToolParameter(Description = "Run instead of walk (default false)")] bool run = false,
            [ToolParameter(Description = "Seconds of game time before giving up (default 60, max 300)")] float timeout = 60,
            [ToolParameter(Description = "Do it even while the owner is steering, in a menu or just used keyboard/mouse (ask them first)")] bool force = false)
        {
            // The timeout is held to 1..300 s before dispatch, so the walk and Wait share it.
            timeout = Mathf.Clamp(timeout, 1f, 300f);
            object started = MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                object refusal = OwnerControl.Refusal(player, force, "Walking");
                if (refusal != null) return refusal;
                // The target keeps the player's current height, since only x and z are given.
                Vector3 from = player.transform.position;
                Log($"player/navigate_to_position: ({from.x:F0}, {from.z:F0}) -> ({x:F0}, {z:F0}){(run ? ", running" : "")}{(force ? " (forced)" : "")}");
                return (NavigationManager.Instance.WalkTo(new Vector3(x, from.y, z), run, timeout), Time.timeScale);
            });
            return started is ValueTuple<Task<object>, float> walk ? Wait(walk.Item1, timeout, walk.Item2) : started;
        }

        /// <summary>
        /// Waits off the main thread for a walk that lasts up to gameSeconds of game time, which at a
        /// slower game speed takes longer in real time.
        /// </summary>
        private static object Wait(Task<object> walk, float gameSeconds, float timeScale)
        {
            // The real-time limit is game seconds divided by the time scale, plus a 10 s margin.
            // For example, 30 s at a time scale of 0.5 waits up to 70 s. A scale below 0.1,
            // including 0 while paused, counts as 0.1, so a paused 30 s walk gives up after 310 s.
            if (walk.Wait(TimeSpan.FromSeconds(gameSeconds / Mathf.Max(timeScale, 0.1f) + 10f)))
                return walk.Result;
            return Fail("The walk did not end in time (game paused?).");
        }

        [Tool("player/block", Description =
            "Raise the player's block (shield or weapon) and keep it up over the following frames, or lower it " +
            "again. Refuses while the owner is steering, in a menu or just used keyboard/mouse, unless force=true.")]
        public object Block(
            [ToolParameter(Description = "true = raise and hold, false = lower")] bool on,
            [ToolParameter(Description = "Do it even while the owner is steering, in a menu or just used keyboard/mouse (ask them first)")] bool force = false)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return Fail("Not in a world.");
                object refusal = OwnerControl.Refusal(player, force, "Blocking");
                if (refusal != null) return refusal;
                // Set returns null on success or a reason text, which becomes the error.
                string problem = BlockHold.Set(player, on);
                if (problem != null) return Fail(problem);
                Log($"player/block: {(on ? "raised" : "lowered")}{(force ? " (forced)" : "")}");
                return new { success = true, blocking = on };
            });
        }

        [Tool("player/place_piece", Description =
            "Build a piece (e.g. wood_wall, piece_workbench, piece_chest_wood) as the player does: its resources must " +
            "be in the inventory and are used up. Placed on the ground in front of the player, or at x/z, facing a " +
            "heading. Returns its instanceId. For anything that is not a building piece use world/spawn_object.")]
        public object PlacePiece(
            [ToolParameter(Description = "Piece prefab name (znetscene/search_prefabs), e.g. wood_wall")] string name,
            [ToolParameter(Description = "World X; leave x and z out to build in front of the player")] float x = float.NaN,
            [ToolParameter(Description = "World Z")] float z = float.NaN,
            [ToolParameter(Description = "Without x/z: metres in front of the player (default 3)")] float forward = 3f,
            [ToolParameter(Description = "Compass heading the piece faces (0 = north, 90 = east); default the player's heading")] float heading = float.NaN)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                Player player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null) return Fail("Not in a world.");
                // NaN marks an argument left out. Giving only one of x and z is refused, while
                // giving neither builds in front of the player.
                if (float.IsNaN(x) != float.IsNaN(z)) return Fail("Give both x and z, or neither (then it goes in front of the player).");
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) return Fail($"No prefab '{name}'. Use znetscene/search_prefabs.");
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) return Fail($"'{name}' is not a building piece. Use world/spawn_object for it.");

                Inventory inventory = player.GetInventory();
                // Resources with no item are skipped. Each need keeps the prefab name for messages
                // and the shared-name token that CountItems and RemoveItem match on.
                var needs = piece.m_resources.Where(r => r.m_resItem != null).Select(r => new
                {
                    item = r.m_resItem.name,
                    token = r.m_resItem.m_itemData.m_shared.m_name,
                    amount = r.m_amount,
                    have = inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name)
                }).ToList();
                // All shortfalls are reported together. For example, needing 4 Wood with 1 carried
                // reports 3 Wood (have 1 of 4). Nothing is removed unless every amount is there.
                var missing = needs.Where(n => n.have < n.amount).ToList();
                if (missing.Count > 0)
                    return new
                    {
                        success = false,
                        error = $"Missing resources for {name}: " + string.Join(", ", missing.Select(m => $"{m.amount - m.have} {m.item} (have {m.have} of {m.amount})")) + ". player/give_item adds them.",
                        missing = missing.Select(m => new { m.item, need = m.amount, m.have }).ToList()
                    };

                Vector3 position;
                if (float.IsNaN(x))
                {
                    // The facing is flattened onto the ground plane. When the player looks nearly
                    // straight up or down, its length falls below 0.1, so north (+z) is used
                    // instead.
                    Vector3 ahead = player.transform.forward;
                    ahead.y = 0f;
                    position = player.transform.position + (ahead.sqrMagnitude < 0.01f ? Vector3.forward : ahead.normalized) * forward;
                }
                else position = new Vector3(x, player.transform.position.y, z);
                // The height comes from the solid surface when GetSolidHeight finds one, and from
                // the ground height otherwise, so the player's own height is replaced.
                position.y = ZoneSystem.instance.GetSolidHeight(position, out float solid, 1000) ? solid : ZoneSystem.instance.GetGroundHeight(position);
                float yaw = float.IsNaN(heading) ? player.transform.eulerAngles.y : heading;

                // The resources are taken and the piece is created in the same main-thread call,
                // right after the check above. Nothing here tests whether the spot is free or
                // buildable.
                foreach (var n in needs) inventory.RemoveItem(n.token, n.amount);
                GameObject go = Object.Instantiate(prefab, position, Quaternion.Euler(0f, yaw, 0f));
                Log($"player/place_piece: {name} at ({position.x:F1}, {position.y:F1}, {position.z:F1}) using {string.Join(", ", needs.Select(n => $"{n.amount} {n.item}"))}");
                return new
                {
                    success = true,
                    name,
                    instanceId = go.GetInstanceID(),
                    position = Vec(position),
                    heading = Math.Round(Mathf.Repeat(yaw, 360f)),
                    used = needs.Select(n => new { n.item, n.amount }).ToList()
                };
            });
        }

        /// <summary>
        /// Before Localization exists, the token comes back unchanged. A null token gives an empty
        /// string.
        /// </summary>
        private static string Localize(string token) =>
            Localization.instance == null || string.IsNullOrEmpty(token) ? token ?? "" : Localization.instance.Localize(token);
    }
}
