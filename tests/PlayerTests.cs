/*
 * Checks the player, world and prefab tools and the bundled test scripts against the live game
 * through the shared host fixture. Most tests place the player at spawn, act through one tool and
 * read the result back through another, such as player/get_info, debug/inspect or events/read.
 * Tests that hand out items, place pieces or open menus undo that afterwards, so state doesn't
 * leak into the next test of the collection. Two tests start a long call on a worker task and then
 * send a second one, checking that the newer call replaces the older and that the older still gets
 * an answer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

// The player, world and prefab tools (PlayerTools, WorldTools, ZNetSceneTools, NavigationManager)
// and the bundled test scripts.
[Collection("host")]
public class PlayerTests
{
    private readonly HostFixture _host;
    public PlayerTests(HostFixture host) => _host = host;


    [Fact]
    public void Status_GoesFromMainMenuThroughLoadingToInWorld()
    {
        _host.AtSpawn();
        var status = _host.Call("world/status");
        // At spawn no menu is open, the game isn't paused and keepClear is off outside a test run.
        // frameMs must be positive.
        Assert.Null((string)status["menu"]);
        Assert.False((bool)status["paused"]);
        Assert.False((bool)status["keepClear"]!["on"]);
        Assert.NotNull(status["keepClearChosen"]);
        Assert.True((double)status["frameMs"] > 0);

        // Logs out through the game menu and starts again. Until polls for the first phase other
        // than main_menu, which must be loading before in_world is reached.
        _host.Call("input/press_key", new { key = "Escape" });
        _host.Call("ui/click", new { label = "Logout" });
        _host.Call("ui/click", new { label = "Yes" });
        _host.WaitPhase("main_menu");
        _host.Call("ui/click", new { label = "Start" });
        Assert.Equal("loading", (string)_host.Until("world/status", null, s => (string)s["phase"] != "main_menu")["phase"]);
        _host.WaitPhase("in_world");
    }

    [Fact]
    public void SearchPrefabs_FindsByPartOfTheName()
    {
        // Lower-case "gre" finds Greyling, so matching is on part of the name and ignores case.
        // Each hit says its kind.
        var hits = _host.Call("znetscene/search_prefabs", new { query = "gre" })["prefabs"]!;
        Assert.Contains(hits, p => (string)p["name"] == "Greyling" && (string)p["kind"] == "creature");
        Assert.Equal(0, (int)_host.Call("znetscene/search_prefabs", new { query = "zzz" })["matches"]);
    }

    [Fact]
    public void GetInfo_DescribesThePlayer()
    {
        // The spawn heading of 90 is read back exactly, and the spawn point sits at x 0.
        _host.AtSpawn(heading: 90);
        var info = _host.Call("player/get_info");
        Assert.True((double)info["health"] > 0);
        Assert.Equal(90, (double)info["heading"]);
        Assert.Equal("Meadows", (string)info["biome"]);
        Assert.Equal(0, (double)info["position"]!["x"]);
        foreach (var field in new[] { "stamina", "god", "ghost", "teleporting" }) Assert.NotNull(info[field]);
    }

    [Fact]
    public void GiveItem_StacksAndRefusesUnknownNamesAndAFullInventory()
    {
        // All wood is taken first so the totals below start from zero.
        _host.TakeAll("$item_wood");
        _host.Call("player/give_item", new { name = "Wood", amount = 5 });
        // The name matches ignoring case and stacks onto the earlier five, so the total is 10.
        Assert.Equal(10, (int)_host.Call("player/give_item", new { name = "wood", amount = 5 })["total"]);
        var inventory = _host.Call("player/get_inventory");
        Assert.Equal(10, (int)inventory["items"]!.Single(i => (string)i["name"] == "Wood")["stack"]);
        // Items in another mod's backpack are reported apart, together with the mod that owns
        // them.
        Assert.Equal("Resin", (string)inventory["backpacks"]!.Single(b => (string)b["mod"] == "Backpacks")["items"]![0]!["name"]);
        Assert.Contains("items/find", (string)_host.Call("player/give_item", new { name = "Nope" })["error"]);
        try
        {
            var full = _host.Call("player/give_item", new { name = "Wood", amount = 999 }); // 20 more slots: fits
            Assert.True(Ok(full), full.ToString());
            // A second 999 no longer fits and is refused whole. Giving 1 afterwards totals 1010,
            // and 1010 - 1 = 1009 = 10 + 999, so nothing of the refused amount was added.
            var refused = _host.Call("player/give_item", new { name = "Wood", amount = 999 });
            Assert.False(Ok(refused));
            Assert.Contains("No room", (string)refused["error"]);
            Assert.Equal(1009, (int)_host.Call("player/give_item", new { name = "Wood", amount = 1 })["total"] - 1);
        }
        finally { _host.TakeAll("$item_wood"); }
    }

    [Fact]
    public void SetHealth_SendsHealthAndDeathEvents()
    {
        _host.AtSpawn();
        // The "last" number marks where reading resumes, so only the events caused below are
        // matched.
        var mark = (long)_host.Call("events/read")["last"];
        Assert.Equal(40, (double)_host.Call("player/set_health", new { health = 40 })["after"]);
        var changed = _host.Until("events/read", new { since = mark, channel = "player/health_changed" }, r => (int)r["count"] > 0, 5);
        Assert.Equal(40, (double)changed["events"]![0]!["data"]!["health"]);
        // Health 0 kills the player. The death event carries the biome and also shows up in the
        // fixture's Events.
        Assert.True((bool)_host.Call("player/set_health", new { health = 0 })["died"]);
        var death = _host.Until("events/read", new { since = mark, channel = "player/death" }, r => (int)r["count"] > 0, 5);
        Assert.Equal("Meadows", (string)death["events"]![0]!["data"]!["biome"]);
        Assert.Contains(_host.Events, e => (string)e["channel"] == "player/death");
        // Waits for the respawn to reach in_world before the next test runs.
        _host.WaitPhase("in_world");
    }

    [Fact]
    public void NearbyAndVisibleObjects_AreFoundNearestFirst()
    {
        _host.AtSpawn();
        // Results come nearest first, so [0] is the chest 3 to 4 units away.
        var chest = _host.Call("player/find_nearby_prefabs", new { name = "chest" })["objects"]![0]!;
        Assert.Equal("piece_chest_wood", (string)chest["name"]);
        Assert.InRange((double)chest["distance"], 3, 4);
        var workbench = _host.Nearby("workbench");
        Assert.Contains(_host.Call("player/get_visible_objects")["objects"]!, o => (int)o["instanceId"] == workbench);
        // After turning to heading 180, the workbench drops out of the visible list.
        _host.Call("player/look_direction", new { heading = 180, force = true });
        Assert.DoesNotContain(_host.Call("player/get_visible_objects")["objects"]!, o => (int)o["instanceId"] == workbench);
    }

    [Fact]
    public void Move_WalksOrRunsTowardAHeading()
    {
        _host.AtSpawn(0, 40);
        // Walking at heading 0 for 2 seconds raises z by 7.5 to 8.5, and running at heading 90 for
        // 2 seconds moves x by 12 to 15. So heading 0 is +z, 90 is +x, and running is faster.
        var walked = _host.Call("player/move", new { heading = 0, seconds = 2 });
        Assert.InRange((double)walked["position"]!["z"] - 40, 7.5, 8.5);
        var ran = _host.Call("player/move", new { heading = 90, seconds = 2, run = true });
        Assert.InRange((double)ran["position"]!["x"], 12, 15);

        // A second move answers the first one at once.
        var first = Task.Run(() => _host.Call("player/move", new { heading = 0, seconds = 3 }));
        // The sleep lets the 3-second move start before the second arrives. The first must then
        // answer within 2 seconds with the replaced message instead of running to its end.
        Thread.Sleep(1000);
        Assert.True(Ok(_host.Call("player/move", new { heading = 180, seconds = 0.5 })));
        Assert.True(first.Wait(TimeSpan.FromSeconds(2)), "the replaced move got no answer");
        Assert.Equal("Replaced by a new move.", (string)first.Result["message"]);
    }

    [Fact]
    public void Navigate_ArrivesOrAnswersStuckOrOutOfTime()
    {
        _host.AtSpawn();
        // Arriving means ending within 1.5 of the target. From (-5, 0), the walk to x -25 must end
        // Stuck, and a far target with timeout 1 ends Out of time.
        var arrived = _host.Call("player/navigate_to_position", new { x = 20, z = -15 });
        Assert.True(Ok(arrived), arrived.ToString());
        Assert.True((double)arrived["remaining"] <= 1.5);
        _host.AtSpawn(-5, 0);
        var stuck = _host.Call("player/navigate_to_position", new { x = -25, z = 0 });
        Assert.False(Ok(stuck));
        Assert.StartsWith("Stuck", (string)stuck["message"]);
        var late = _host.Call("player/navigate_to_position", new { x = 500, z = 0, timeout = 1 });
        Assert.Equal("Out of time", (string)late["message"]);
    }

    [Fact]
    public void NewWalk_ReplacesTheRunningOne()
    {
        _host.AtSpawn();
        // After half a second the far walk is replaced by a short one. The first call must answer
        // within 5 seconds, and the second still succeeds.
        var first = Task.Run(() => _host.Call("player/navigate_to_position", new { x = 0, z = 100 }));
        Thread.Sleep(500);
        var second = Task.Run(() => _host.Call("player/navigate_to_position", new { x = 0, z = -1 }));
        Assert.True(first.Wait(5000));
        Assert.StartsWith("Replaced", (string)first.Result["message"]);
        Assert.True(Ok(second.Result));
    }

    [Fact]
    public void Block_IsHeldOverLaterFrames()
    {
        _host.AtSpawn();
        // Blocking stays on across frames until it is turned off. The sleeps give the game frames
        // to apply each change before the flag is inspected.
        Assert.True(Ok(_host.Call("player/block", new { on = true })));
        Thread.Sleep(300);
        Assert.True((bool)_host.Call("debug/inspect", new { path = "Player.m_localPlayer.m_blocking" })["value"]);
        _host.Call("player/block", new { on = false });
        Thread.Sleep(100);
        Assert.False((bool)_host.Call("debug/inspect", new { path = "Player.m_localPlayer.m_blocking" })["value"]);
    }

    [Fact]
    public void PlacePiece_UsesTheResources()
    {
        _host.AtSpawn(0, 60);
        _host.TakeAll("$item_wood");
        // With no wood the wall is refused. With three wood it is placed 3 ahead along z, at 63,
        // and uses all three: a following give of 1 totals exactly 1.
        var missing = _host.Call("player/place_piece", new { name = "wood_wall" });
        Assert.Contains("Missing resources", (string)missing["error"]);
        _host.Call("player/give_item", new { name = "Wood", amount = 3 });
        var placed = _host.Call("player/place_piece", new { name = "wood_wall" });
        Assert.True(Ok(placed), placed.ToString());
        Assert.Equal(63, (double)placed["position"]!["z"]);
        Assert.Equal(1, (int)_host.Call("player/give_item", new { name = "Wood", amount = 1 })["total"] - 1);
        // An item name is not a piece, and the answer points to world/spawn_object instead.
        Assert.Contains("world/spawn_object", (string)_host.Call("player/place_piece", new { name = "Wood" })["error"]);
        _host.Remove((int)placed["instanceId"]);
        _host.TakeAll("$item_wood");
    }

    [Fact]
    public void ActingTools_RefuseWhileTheOwnerIsInAMenu()
    {
        _host.AtSpawn();
        // Escape opens the game menu. The acting tools then decline with the menu named in
        // ownerInControl, while force still lets a move run. The finally presses Escape again to
        // close the menu.
        _host.Call("input/press_key", new { key = "Escape" });
        try
        {
            foreach (var (tool, args) in new (string, object)[] { ("player/move", new { heading = 0, seconds = 0.2 }), ("player/navigate_to_position", new { x = 0, z = 1 }), ("player/block", new { on = true }) })
                Assert.Equal("in a menu (game menu)", (string)_host.Call(tool, args)["ownerInControl"]);
            Assert.True(Ok(_host.Call("player/move", new { heading = 0, seconds = 0.2, force = true })));
        }
        finally { _host.Call("input/press_key", new { key = "Escape" }); }
    }

    [Fact]
    public void BundledScripts_AreListedAndRun()
    {
        _host.AtSpawn();
        // The bundled scripts are listed apart from the tests folder, in name order, and
        // quick-check must pass at spawn.
        var builtIn = _host.Call("test/list_files")["builtIn"]!.Select(n => (string)n).ToList();
        Assert.Equal(new[] { "enter-world.json", "inventory-items-console.json", "quick-check.json", "world-controls.json" }, builtIn);
        var run = _host.Call("test/run_file", new { name = "quick-check" });
        Assert.True((bool)run["passed"], run.ToString());
    }
}
