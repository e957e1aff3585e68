/*
 * Exercises the world, time, environment, console and item tools through the shared host. Each
 * test that changes shared state (speed, pause, pinned time or weather, dev commands, keep-clear,
 * spawned creatures) undoes it in a finally block, because every class in the host collection uses
 * the same running game. Helpers read the network clock and a creature's level through the debug
 * inspectors, and Spawn asserts success and returns instance ids for later removal. Spawning tests
 * first move the player to their own spot with AtSpawn, so creatures from one test aren't counted
 * in another's radius.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

// World, environment, time, console and item jobs (ControlTools, TimeTools,
// TerminalTools, ItemTools).
[Collection("host")]
public class WorldTests
{
    private readonly HostFixture _host;
    public WorldTests(HostFixture host) => _host = host;


    /// <summary>
    /// The raw network clock in seconds; two reads give the game time that passed between them.
    /// </summary>
    private double NetTime() => (double)_host.Call("debug/inspect", new { path = "ZNet.instance.m_netTime" })["value"];

    /// <summary>
    /// The answer lists the requested component first, and its m_level field holds the creature's
    /// level.
    /// </summary>
    private int Level(int id) =>
        (int)_host.Call("debug/inspect_object", new { instanceId = id, component = "Humanoid" })["components"]![0]!["fields"]!["m_level"];

    private int[] Spawn(object args)
    {
        var answer = _host.Call("world/spawn_creature", args);
        Assert.True(Ok(answer), answer.ToString());
        return answer["spawned"]!.Select(s => (int)s["instanceId"]).ToArray();
    }

    [Fact]
    public void FindItems_FiltersSortsAndNamesTheChoices()
    {
        // Sorting by health puts the highest first, so the first food is the best one and the list
        // descends.
        var foods = _host.Call("items/find", new { type = "Consumable", sortBy = "health" })["items"]!;
        Assert.Equal("CookedMeat", (string)foods[0]!["name"]);
        Assert.Equal(30, (double)foods[0]!["food"]!["health"]);
        var health = foods.Select(f => (double)f["food"]!["health"]).ToList();
        Assert.Equal(health.OrderByDescending(h => h), health);
        Assert.Contains(_host.Call("items/find", new { query = "wood" })["items"]!, i => (string)i["name"] == "Wood");
        // A bad type is refused with the valid types listed, and a bad sortBy with the valid keys.
        Assert.Contains("Consumable", (string)_host.Call("items/find", new { type = "Sword" })["error"]);
        Assert.Contains("health", (string)_host.Call("items/find", new { sortBy = "taste" })["error"]);
    }

    [Fact]
    public void ItemInfo_GivesStatsAndRecipe_OrSuggestsNames()
    {
        var info = _host.Call("items/info", new { name = "ShieldWood" });
        Assert.Equal(10, (double)info["summary"]!["block"]);
        Assert.Equal(0, (double)info["damageByType"]!["m_slash"]);
        Assert.Equal("Workbench", (string)info["craft"]!["station"]);
        Assert.Equal(1, (int)info["craft"]!["stationLevel"]);
        var wood = info["craft"]!["ingredients"]!.Single(i => (string)i["item"] == "Wood");
        Assert.Equal(10, (int)wood["amount"]);
        // A near miss is refused with a suggestion of the close name.
        Assert.Contains("Did you mean: Wood", (string)_host.Call("items/info", new { name = "Woo" })["error"]);
    }

    [Fact]
    public void RunCommand_RunsCheatsOnlyWhenAllowed_AndTurnsThemOffAgain()
    {
        // An own spot, since a boar is spawned here.
        _host.AtSpawn(-40, 40);
        // The output is a list of lines, and help must include its own entry.
        Assert.Contains("help - Shows the commands", _host.Call("console/run_command", new { command = "help" })["output"]!.Select(l => (string)l));
        // Cheat commands are refused unless allowCheats is passed.
        var refused = _host.Call("console/run_command", new { command = "spawn Boar 1" });
        Assert.Contains("cheat command", (string)refused["error"]);
        var ran = _host.Call("console/run_command", new { command = "spawn Boar 1", allowCheats = true });
        try
        {
            Assert.True(Ok(ran), ran.ToString());
            // Cheats are on only while the command runs; m_cheat reads false again afterwards.
            Assert.False((bool)_host.Call("debug/inspect", new { path = "Terminal.m_cheat" })["value"]);
            // The boar appears about 2 m from the player, compared to one decimal place.
            Assert.Equal(2, (double)_host.Call("player/find_nearby_prefabs", new { name = "Boar", radius = 5 })["objects"]![0]!["distance"], 1);
        }
        finally { if (Ok(ran)) _host.Remove(_host.Nearby("Boar", 5)); }
        // devcommands itself is refused and points to console/set_devcommands instead.
        Assert.Contains("console/set_devcommands", (string)_host.Call("console/run_command", new { command = "devcommands" })["error"]);
        Assert.Contains("not a console command", (string)_host.Call("console/run_command", new { command = "nosuch" })["error"]);
        // A blank command is refused.
        Assert.False(Ok(_host.Call("console/run_command", new { command = " " })));
    }

    [Fact]
    public void SetDevcommands_SetsTheStateInsteadOfFlipping()
    {
        try
        {
            Assert.True((bool)_host.Call("console/set_devcommands", new { on = true })["after"]);
            // The tool sets a state rather than toggling it: asking for on again leaves it on,
            // runs nothing and returns empty output.
            var again = _host.Call("console/set_devcommands", new { on = true });
            Assert.True((bool)again["before"] && (bool)again["after"]);
            Assert.Empty(again["output"]!);
        }
        finally { Assert.False((bool)_host.Call("console/set_devcommands", new { on = false })["after"]); }
    }

    [Fact]
    public void Speed_IsClampedAndRunsTheGameFaster_PauseStopsIt()
    {
        _host.AtSpawn();
        var status = _host.Call("time/status");
        Assert.True((bool)status["inWorld"] && !(bool)status["paused"]);
        try
        {
            // 25 is clamped to the maximum of 10.
            Assert.Equal(10, (double)_host.Call("time/set_speed", new { speed = 25 })["speed"]);
            // Game time is measured over half a second of wall time. At speed 10 the rate should
            // be near 10; 7 to 11 allows for timer jitter.
            double start = NetTime();
            var clock = Stopwatch.StartNew();
            Thread.Sleep(500);
            double rate = (NetTime() - start) / clock.Elapsed.TotalSeconds;
            Assert.InRange(rate, 7, 11);
            // 0 is clamped up to the minimum of 0.1, not treated as a pause.
            Assert.Equal(0.1, (double)_host.Call("time/set_speed", new { speed = 0 })["speed"], 3);
            Assert.True((bool)_host.Call("time/pause", new { paused = true })["paused"]);
            status = _host.Call("time/status");
            Assert.True((bool)status["paused"]);
            // Paused reads as time scale 0. Unpausing brings back the 0.1 set earlier, not 1.
            Assert.Equal(0, (double)status["timeScale"]);
            Assert.False((bool)_host.Call("time/pause", new { paused = false })["paused"]);
            Assert.Equal(0.1, (double)_host.Call("time/status")["timeScale"], 3);
        }
        finally
        {
            // Both are reset even after a failed assertion, so the shared game runs normally for
            // later tests.
            _host.Call("time/pause", new { paused = false });
            _host.Call("time/set_speed", new { speed = 1 });
        }
    }

    [Fact]
    public void SpeedAndPause_AnswerNotInAWorld_InTheMainMenu()
    {
        _host.AtSpawn();
        // Logs out through the game menu and its confirmation popup.
        _host.Call("input/press_key", new { key = "Escape" });
        _host.Call("ui/click", new { label = "Logout" });
        _host.Call("ui/click", new { label = "Yes" });
        try
        {
            _host.WaitPhase("main_menu");
            Assert.False((bool)_host.Call("time/status")["inWorld"]);
            // Both tools refuse with the same text outside a world.
            Assert.Equal("Not in a world.", (string)_host.Call("time/set_speed", new { speed = 2 })["error"]);
            Assert.Equal("Not in a world.", (string)_host.Call("time/pause", new { paused = true })["error"]);
        }
        finally
        {
            // Returns to the world for the tests that follow.
            _host.Call("ui/click", new { label = "Start" });
            _host.WaitPhase("in_world");
        }
    }

    [Fact]
    public void SetTime_PinsReleasesOrJumpsForward()
    {
        try
        {
            // pin holds the clock at 22, so the status reads exactly that hour.
            Assert.True((bool)_host.Call("env/set_time", new { hour = 22, pin = true })["pinned"]);
            var env = _host.Call("env/status");
            Assert.Equal(22, (double)env["hour"]);
            Assert.True((bool)env["night"] && (bool)env["timePinned"]);
        }
        finally { Assert.False((bool)_host.Call("env/set_time", new { hour = -1 })["pinned"]); }
        // hour −1 has just released the pin.
        Assert.False((bool)_host.Call("env/status")["timePinned"]);
        double before = NetTime();
        // Without pin the clock jumps forward to the next 06:00, never back. The network time
        // therefore grows by more than 1 s and at most one 1800 s day.
        _host.Call("env/set_time", new { hour = 6 });
        Assert.InRange(NetTime() - before, 1, 1800);
        // Unpinned time keeps running: within five seconds the hour passes 6, by no more than 0.2.
        var running = _host.Until("env/status", null, e => (double)e["hour"] > 6.0, 5);
        Assert.InRange((double)running["hour"], 6.01, 6.2);
    }

    // Shown hours map to the raw day fraction of the network clock: the light day 06-18 spans
    // raw 0.15-0.85, the nights the rest.
    [Theory]
    [InlineData(3, 0.075, true)]
    [InlineData(9, 0.325, false)]
    [InlineData(22, 0.95, true)]
    public void SetTime_MapsShownHoursToTheRawClock(double hour, double raw, bool night)
    {
        // For 9: 0.15 + (9 − 6)/12 × 0.7 = 0.325. For 22: 0.85 + (22 − 18)/12 × 0.3 = 0.95. For 3,
        // nine hours into the night: 0.85 + 0.225 = 1.075, which wraps to 0.075.
        _host.Call("env/set_time", new { hour });
        double t = NetTime();
        // The clock may tick on after being set, so the range allows 0.003 above the target and
        // almost nothing below.
        Assert.InRange(t % 1800 / 1800, raw - 0.0001, raw + 0.003);
        var env = _host.Call("env/status");
        // The hour is compared after rounding to a whole number.
        Assert.Equal(hour, (double)env["hour"], 0);
        Assert.Equal(night, (bool)env["night"]);
    }

    [Fact]
    public void SetWeather_MatchesIgnoringCase_ListsNames_AndClears()
    {
        try
        {
            // The name matches ignoring case, comes back spelled as the game spells it, and stays
            // pinned.
            Assert.Equal("Rain", (string)_host.Call("env/set_weather", new { name = "rain" })["weather"]);
            var env = _host.Call("env/status");
            Assert.Equal("Rain", (string)env["weather"]);
            Assert.Equal("Rain", (string)env["weatherPinned"]);
            // An unknown name is refused with the list of names.
            Assert.Contains("ThunderStorm", (string)_host.Call("env/set_weather", new { name = "Foo" })["error"]);
        }
        finally { Assert.Equal("normal", (string)_host.Call("env/set_weather", new { name = "" })["weather"]); }
        // The empty name cleared the pin, so weatherPinned is null while every weather is still
        // listed.
        var normal = _host.Call("env/status");
        Assert.Equal(JTokenType.Null, normal["weatherPinned"]!.Type);
        Assert.Contains(normal["weathers"]!, w => (string)w == "Misty");
    }

    [Fact]
    public void FindLocations_ListsTypes_FindsTheNearest()
    {
        _host.AtSpawn();
        // With no name the tool lists the location types and their counts.
        var types = _host.Call("world/find_locations")["types"]!;
        Assert.Equal(3, (int)types.Single(t => (string)t["name"] == "Crypt2")["count"]);
        // "crypt" matches Crypt2 by part and ignoring case, and max 1 keeps only the nearest.
        var crypt = _host.Call("world/find_locations", new { name = "crypt", max = 1 })["nearest"]!.Single();
        Assert.Equal("Crypt2", (string)crypt["name"]);
        Assert.Equal(-450, (double)crypt["position"]!["x"]);
        // 450 m and 500 m on the two axes give √(202500 + 250000) ≈ 672.7, rounded to 673.
        Assert.Equal(Math.Round(Math.Sqrt(450 * 450 + 500 * 500)), (double)crypt["distance"]);
        Assert.Equal("BlackForest", (string)crypt["biome"]);
        Assert.False(Ok(_host.Call("world/find_locations", new { name = "Nope" })));
    }

    [Fact]
    public void SpawnCreature_PutsStarredCreaturesOnTheGroundInFront_RemoveObjectsTakesThem()
    {
        _host.AtSpawn(-60, 60);
        var answer = _host.Call("world/spawn_creature", new { name = "Greyling", amount = 3, level = 2 });
        var ids = answer["spawned"]!.Select(s => (int)s["instanceId"]).ToArray();
        try
        {
            Assert.Equal(3, ids.Length);
            foreach (var s in answer["spawned"]!)
            {
                // Each creature stands on the ground, 32.2 high here, and 3 to 7 m ahead of the
                // player at z 60.
                Assert.Equal(32.2, (double)s["position"]!["y"], 1);
                Assert.InRange((double)s["position"]!["z"], 63, 67);
            }
            // The requested level shows up as the Humanoid's m_level.
            Assert.Equal(2, Level(ids[0]));
        }
        finally
        {
            // Id 1 matches none of these, so it is counted separately as notFound.
            var removed = _host.Call("world/remove_objects", new { instanceIds = ids.Append(1).ToArray() });
            Assert.Equal(3, (int)removed["removed"]);
            Assert.Equal(1, (int)removed["notFound"]);
        }
        Assert.Contains("not a creature", (string)_host.Call("world/spawn_creature", new { name = "Wood" })["error"]);
        Assert.Contains("No prefab", (string)_host.Call("world/spawn_creature", new { name = "Nope" })["error"]);
        // With no ids the call is refused.
        Assert.False(Ok(_host.Call("world/remove_objects", new { })));
    }

    [Fact]
    public void SpawnCreature_ClampsAmountAndLevel()
    {
        _host.AtSpawn(-60, 60);
        var answer = _host.Call("world/spawn_creature", new { name = "Boar", amount = 50, level = 99 });
        var ids = answer["spawned"]!.Select(s => (int)s["instanceId"]).ToArray();
        try
        {
            // Amount 50 is clamped to 20 and level 99 to 10.
            Assert.Equal(20, ids.Length);
            Assert.Equal(10, (int)answer["level"]);
            Assert.Equal(10, Level(ids[0]));
        }
        finally { _host.Remove(ids); }
        // 0 for both rises to the minimum: one creature at level 1.
        var low = Spawn(new { name = "Boar", amount = 0, level = 0 });
        try { Assert.Single(low); Assert.Equal(1, Level(low[0])); }
        finally { _host.Remove(low); }
    }

    [Fact]
    public void ClearHostiles_LeavesAnimalsTameOnesAndBosses_UnlessAsked()
    {
        // Far from the other spawn tests, so only these creatures fall in the 50 m radius.
        _host.AtSpawn(-200, 200);
        var boar = Spawn(new { name = "Boar" });
        var wild = Spawn(new { name = "Greyling", amount = 2 });
        var tame = Spawn(new { name = "Greyling", tamed = true, distance = 3 });
        var boss = Spawn(new { name = "Eikthyr", distance = 25 });
        try
        {
            var cleared = _host.Call("world/clear_hostiles", new { radius = 50 });
            // Only the two wild Greylings go. The boar, the tamed one and the boss stay, and the
            // boss is counted in bossesLeft.
            Assert.Equal(2, (int)cleared["removed"]);
            Assert.Equal(2, (int)cleared["kinds"]!["Greyling"]);
            Assert.Equal(1, (int)cleared["bossesLeft"]);
            var left = _host.Call("player/find_nearby_prefabs", new { name = "", radius = 50 })["objects"]!.Select(o => (int)o["instanceId"]).ToList();
            Assert.Contains(boar[0], left);
            Assert.Contains(tame[0], left);
            Assert.Contains(boss[0], left);
            Assert.DoesNotContain(wild[0], left);
            // includeBosses removes the boss too.
            var all = _host.Call("world/clear_hostiles", new { radius = 50, includeBosses = true });
            Assert.Equal(1, (int)all["kinds"]!["Eikthyr"]);
            Assert.Equal(0, (int)all["bossesLeft"]);
        }
        finally { _host.Remove(boar.Concat(wild).Concat(tame).Concat(boss).ToArray()); }
    }

    [Fact]
    public void KeepClear_RemovesNewHostilesUntilSwitchedOff()
    {
        _host.AtSpawn(-200, -200);
        var first = Array.Empty<int>();
        try
        {
            // The counter is cumulative, so the test compares against its value at switch-on.
            var on = _host.Call("world/keep_clear", new { on = true, every = 2 })["keepClear"]!;
            int start = (int)on["removedSoFar"];
            first = Spawn(new { name = "Greyling", amount = 2 });
            // Waits up to five seconds for both new Greylings to be counted.
            var status = _host.Until("world/status", null, s => (int)s["keepClear"]!["removedSoFar"] >= start + 2, 5);
            Assert.True((bool)status["keepClear"]!["on"]);
            Assert.Equal(start + 2, (int)status["keepClear"]!["removedSoFar"]);
        }
        finally
        {
            // Always switched off, or it would keep removing creatures that other tests spawn.
            Assert.False((bool)_host.Call("world/keep_clear", new { on = false })["keepClear"]!["on"]);
            if (first.Length > 0) _host.Remove(first);
        }
        // After switch-off, a new Greyling must still exist after more than one two-second period.
        var ids = Spawn(new { name = "Greyling" });
        try
        {
            Thread.Sleep(2200);
            Assert.True(Ok(_host.Call("debug/inspect_object", new { instanceId = ids[0] })));
        }
        finally { _host.Remove(ids); }
    }

    [Fact]
    public void Save_ShowsWorldSaved()
    {
        // The newest message seq before saving, so only messages from this save are read.
        long mark = (long)_host.Call("ui/messages")["last"];
        Assert.True(Ok(_host.Call("world/save")));
        var messages = _host.Until("ui/messages", new { since = mark }, m => (int)m["count"] > 0, 5)["messages"]!;
        Assert.Contains(messages, m => (string)m["text"] == "World saved");
    }
}
