/*
 * Drives the running game through the host's JSON calls and checks the player's actions:
 * protection flags, turning, teleporting, interacting with objects and spawning them. It also
 * checks the refusals given while the owner is busy, and the events published when health drops or
 * the player dies. Every test shares one HostFixture through the "host" collection, so they run
 * one after another against one world. Most start with AtSpawn and end in a finally block that
 * closes menus, removes what they spawned or returns to spawn, so the next test finds the same
 * state. The private helpers wrap the calls the tests repeat.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

// The player action jobs (protection, look, teleport, interact, spawn_object), owner
// control and player events, and the rules they rest on.
[Collection("host")]
public class ActionTests
{
    private readonly HostFixture _host;
    public ActionTests(HostFixture host) => _host = host;

    /// <summary>
    /// Reads the height from an answer's position object; an answer with no position throws here
    /// rather than giving a value.
    /// </summary>
    private static double Y(JObject answer) => (double)answer["position"]!["y"];

    /// <summary>Teleports there, retrying while the game still refuses (within 2 s of the last one).</summary>
    private JObject Teleport(object args) => _host.Until("player/teleport", args, r => Ok(r) || r["ownerInControl"] != null, 10);

    private JObject Interact(object args) => _host.Call("player/interact_object", args);

    /// <summary>
    /// Fails the test, with the whole answer as its message, when the spawn is refused, so callers
    /// get a usable instanceId or stop here.
    /// </summary>
    private int Spawn(object args)
    {
        var spawned = _host.Call("world/spawn_object", args);
        Assert.True(Ok(spawned), spawned.ToString());
        return (int)spawned["instanceId"];
    }

    /// <summary>
    /// Opens the game menu, or backs out of an opened window; the menu test relies on these presses
    /// not counting as the owner's own input.
    /// </summary>
    private void Escape() => _host.Call("input/press_key", new { key = "Escape" });

    /// <summary>
    /// Presses Escape while world/status still reports a menu, at most three times, so stacked
    /// windows are closed one by one and a menu that never closes can't hang the test.
    /// </summary>
    private void CloseMenus()
    {
        for (var i = 0; i < 3 && (string)_host.Call("world/status")["menu"] != null; i++) Escape();
    }

    /// <summary>
    /// Asks, without force, to turn to heading 0 and returns the refusal reason, or null when the
    /// answer has no ownerInControl; the tests use it to probe the owner-busy check.
    /// </summary>
    private string LookRefusal() => (string)_host.Call("player/look_direction", new { heading = 0 })["ownerInControl"];

    [Fact]
    public void SetProtection_SwitchesGodAndGhost()
    {
        try
        {
            // The flags go as strings; a value other than true or false is refused below with an
            // error naming both.
            var on = _host.Call("player/set_protection", new { god = "true", ghost = "true" });
            Assert.True((bool)on["after"]!["god"] && (bool)on["after"]!["ghost"], on.ToString());
            var info = _host.Call("player/get_info");
            Assert.True((bool)info["god"] && (bool)info["ghost"]);
            // Only god is sent, and ghost stays true, so an omitted flag keeps its value.
            var godOff = _host.Call("player/set_protection", new { god = "false" });
            Assert.False((bool)godOff["after"]!["god"]);
            Assert.True((bool)godOff["after"]!["ghost"]);
            var wrong = _host.Call("player/set_protection", new { god = "maybe" });
            Assert.False(Ok(wrong));
            Assert.Contains("true or false", (string)wrong["error"]);
        }
        finally { _host.Call("player/set_protection", new { god = "false", ghost = "false" }); }
    }

    [Fact]
    public void LookDirection_TurnsThePlayerAndHoldsTheTilt()
    {
        _host.AtSpawn();
        var look = _host.Call("player/look_direction", new { heading = 90, tilt = 10 });
        Assert.Equal(10, (double)look["tilt"]);
        Assert.Equal(90, (double)_host.Call("player/get_info")["heading"]);
        // Tilt is limited: 10 passes unchanged, while -95 comes back as -80.
        Assert.Equal(-80, (double)_host.Call("player/look_direction", new { heading = 90, tilt = -95 })["tilt"]);
    }

    [Fact]
    public void Teleport_LandsOnTheGroundAtAHeightOrOnTheSea()
    {
        _host.AtSpawn();
        var ground = Teleport(new { x = 100, z = 50 });
        Assert.True(Ok(ground), ground.ToString());
        Assert.Equal(100, (double)ground["position"]!["x"]);
        Assert.InRange(Y(ground), 32, 32.6); // placed 0.5 m above the ground, maybe settled already
        Assert.Equal(32, Y(Teleport(new { x = 100, z = 60, y = 32 }))); // as given, not the 32.5 found below
        // x 700 lies over the sea, so the player lands on the water at 30, not on the floor at 20,
        // with the same 0.5 m lift.
        Assert.InRange(Y(Teleport(new { x = 700, z = 0 })), 30, 30.6);
        _host.AtSpawn();
    }

    // The highest solid surface: a rock's top, but not a tree's; the sea (floor 20 under water
    // at 30) is covered by the test above.
    [Fact]
    public void Teleport_LandsOnTheHighestSolidSurfaceButNotOnTrees()
    {
        _host.AtSpawn();
        // The first point expects a height above the 32 m ground, the rock's top; the second
        // expects the plain ground height, so the tree standing there is passed through.
        Assert.InRange(Y(Teleport(new { x = 12, z = -25 })), 34, 34.6);
        Assert.InRange(Y(Teleport(new { x = 20, z = 20 })), 32, 32.6);
        _host.AtSpawn();
    }

    [Fact]
    public void OwnerInAMenu_TeleportAndLookRefuseUnlessForced()
    {
        _host.AtSpawn();
        // With the game menu open the owner counts as busy, so the unforced teleport and look
        // below both give the menu as their reason.
        Escape();
        try
        {
            var teleport = _host.Call("player/teleport", new { x = 3, z = 3 });
            Assert.False(Ok(teleport));
            Assert.Equal("in a menu (game menu)", (string)teleport["ownerInControl"]);
            Assert.Equal("in a menu (game menu)", LookRefusal());
            // force = true overrides that refusal for both calls.
            Assert.True(Ok(_host.Call("player/look_direction", new { heading = 45, force = true })));
            Assert.True(Ok(Teleport(new { x = 3, z = 3, force = true })));
        }
        finally { CloseMenus(); }
        // The simulated Escape presses were not the owner's input.
        Assert.True(Ok(_host.Call("player/look_direction", new { heading = 0 })));
    }

    // The first reason that applies: steering, a moving ship, attached, a menu, recent input.
    [Fact]
    public void Busy_ReportsTheFirstReasonInOrder()
    {
        _host.AtSpawn();
        // Forced, so a refusal for recent input can't keep the player at spawn; the Karve is
        // spawned 15 m away, where the forced interaction below reaches its rudder.
        Teleport(new { x = 800, z = 100, force = true });
        var karve = Spawn(new { name = "Karve", x = 800, z = 115 });
        try
        {
            // Fakes recent keyboard input by writing the current unscaled time into OwnerControl's
            // private fields through the debug calls.
            var now = (double)_host.Call("debug/inspect", new { path = "UnityEngine.Time.unscaledTime" })["value"];
            _host.Call("debug/set_value", new { path = "ValAgentBridge.OwnerControl._lastOwnerInputKind", value = "keyboard" });
            // Formatted with the invariant culture, so the decimal point is written the same on
            // every host.
            _host.Call("debug/set_value", new { path = "ValAgentBridge.OwnerControl._lastOwnerInput", value = now.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            Assert.StartsWith("using the keyboard (last input", LookRefusal());
            Escape();
            // The menu outranks the input, which is still recent.
            Assert.Equal("in a menu (game menu)", LookRefusal());
            // Forcing past the menu, the interaction takes the ship's rudder, and steering then
            // outranks the menu.
            Assert.Equal("ShipControlls", (string)Interact(new { instanceId = karve, force = true })["component"]);
            Assert.Equal("steering a ship", LookRefusal());
            // Escape leaves the menu; W and a wait of 1.2 s set the ship moving. Space must end
            // the steering, since steering would otherwise still come first.
            Escape();
            _host.Call("input/press_key", new { key = "W" });
            Thread.Sleep(1200);
            _host.Call("input/press_key", new { key = "Space" });
            Assert.StartsWith("on a moving ship (", LookRefusal());
        }
        finally
        {
            // -1000 puts the last owner input far in the past, so later tests are not refused for
            // recent keyboard use.
            _host.Call("debug/set_value", new { path = "ValAgentBridge.OwnerControl._lastOwnerInput", value = "-1000" });
            CloseMenus();
            _host.Remove(karve);
            _host.AtSpawn();
        }
    }

    [Fact]
    public void Interact_OpensTheChestTheStationTheDoorAndThePortalBox()
    {
        _host.AtSpawn();
        try
        {
            var chest = Interact(new { instanceId = _host.Nearby("chest") })["opened"]!;
            Assert.Equal("container", (string)chest["kind"]);
            Assert.True((int)chest["items"] > 0);
            CloseMenus();
            var workbench = _host.Nearby("workbench");
            // The workbench stands 5 m from the spawn point and the reach is 3 m, so the refusal
            // names both distances; teleporting to (3, 2) then brings it in reach.
            var far = (string)Interact(new { instanceId = workbench })["error"];
            Assert.Contains("5.0 m", far);
            Assert.Contains("within 3.0 m", far);
            Teleport(new { x = 3, z = 2, force = true });
            Assert.Equal("crafting station", (string)Interact(new { instanceId = workbench })["opened"]!["kind"]);
            CloseMenus();
            var door = _host.Nearby("door");
            var opened = Interact(new { instanceId = door })["opened"]!;
            Assert.Equal("door", (string)opened["kind"]);
            Assert.Equal("open", (string)opened["state"]);
            // A second interaction toggles the door back, so the test leaves it closed.
            Assert.Equal("closed", (string)Interact(new { instanceId = door })["opened"]!["state"]);
            // Without travel, a portal opens the text box for its tag.
            Assert.Equal("text input", (string)Interact(new { instanceId = _host.Nearby("portal") })["opened"]!["kind"]);
        }
        finally { CloseMenus(); }
    }

    [Fact]
    public void Interact_TravelsThroughAPortal_AndRefusesUnknownIdsAndParts()
    {
        _host.AtSpawn();
        _host.TakeAll("$item_copperore");
        // An unknown component name is refused, and the error lists the parts the object has.
        var chest = Interact(new { instanceId = _host.Nearby("chest"), component = "Nope" });
        Assert.Contains("It has: Container.", (string)chest["error"]);
        Assert.Contains("No live object", (string)Interact(new { instanceId = -987654 })["error"]);
        // Retries until the answer carries an opened object; travel = true goes through the portal
        // instead of opening its tag box. The player arrives at (150, 148) once the phase is back
        // to in_world.
        var travel = _host.Until("player/interact_object", new { instanceId = _host.Nearby("portal"), travel = true, wait = 0.3 }, r => r["opened"] is JObject, 5);
        Assert.Equal("teleporting", (string)travel["opened"]!["kind"]);
        _host.WaitPhase("in_world");
        var at = _host.Call("player/get_info")["position"]!;
        Assert.Equal(150, (double)at["x"]);
        Assert.Equal(148, (double)at["z"]);
        _host.AtSpawn();
    }

    // Own parts first, then the parents' (nearest first), then the children's: a door on a
    // Karve's hull is used before the rudder below it, and from the rudder the rudder comes first.
    [Fact]
    public void Interact_UsesTheOwnPartBeforeParentsAndChildren()
    {
        _host.AtSpawn();
        var karve = Spawn(new { name = "Karve", x = 0, z = 30 });
        try
        {
            // The last entry of Ship.Instances is taken to be the Karve just spawned. A Door is
            // added to its game object through debug/call_method, with the type name quoted as a
            // JSON string inside the args array.
            var last = (int)_host.Call("debug/inspect", new { path = "Ship.Instances.Count" })["value"] - 1;
            var added = _host.Call("debug/call_method", new { target = $"Ship.Instances.{last}.gameObject", method = "AddComponent", args = "[\"\\\"Door, assembly_valheim\\\"\"]" });
            Assert.True(Ok(added), added.ToString());
            var rudder = (int)_host.Call("debug/find_objects", new { underId = karve, component = "ShipControlls" })["objects"]![0]!["instanceId"];
            // From the hull its own Door comes first and the child's ShipControlls after it; from
            // the rudder the order flips. component = "door" still picks Door, whatever the case.
            var hull = Interact(new { instanceId = karve });
            Assert.Equal("Door", (string)hull["component"]);
            Assert.Equal(new[] { "Door", "ShipControlls" }, hull["parts"]!.Select(p => (string)p));
            var fromRudder = Interact(new { instanceId = rudder, component = "door" });
            Assert.Equal("Door", (string)fromRudder["component"]);
            Assert.Equal(new[] { "ShipControlls", "Door" }, fromRudder["parts"]!.Select(p => (string)p));
        }
        finally { _host.Remove(karve); }
    }

    [Fact]
    public void SpawnObject_PutsBoatsOnWaterAndThingsOnTheGround()
    {
        _host.AtSpawn(heading: 90);
        var ids = new System.Collections.Generic.List<int>();
        try
        {
            // At x 700 the ground is sea, so the Karve floats at the water level of 30.
            var sea = _host.Call("world/spawn_object", new { name = "Karve", x = 700, z = 0 });
            ids.Add((int)sea["instanceId"]);
            Assert.True((bool)sea["onWater"] && (bool)sea["ship"], sea.ToString());
            Assert.Equal(30, Y(sea));
            // A second Karve on the same spot is refused as overlapping; force = true places it
            // anyway.
            Assert.Contains("overlaps a Karve", (string)_host.Call("world/spawn_object", new { name = "Karve", x = 700, z = 0 })["error"]);
            ids.Add(Spawn(new { name = "Karve", x = 700, z = 0, force = true }));
            // On land a Karve still spawns, resting on the ground at 32.5, with a note instead of
            // an error.
            var land = _host.Call("world/spawn_object", new { name = "Karve", x = 60, z = -60 });
            ids.Add((int)land["instanceId"]);
            Assert.False((bool)land["onWater"]);
            Assert.Equal(32.5, Y(land));
            Assert.Contains("sits on the ground", (string)land["note"]);
            Assert.Contains("znetscene/search_prefabs", (string)_host.Call("world/spawn_object", new { name = "Nope" })["error"]);
            // With no position given, the Boar appears ahead of the player: at x 3 along heading
            // 90, on the ground at 32.2 and turned the same way.
            var boar = _host.Call("world/spawn_object", new { name = "Boar" });
            ids.Add((int)boar["instanceId"]);
            Assert.Equal(3, (double)boar["position"]!["x"]);
            Assert.Equal(32.2, Y(boar));
            Assert.Equal(90, (double)boar["heading"]);
        }
        finally { _host.Remove(ids.ToArray()); }
    }

    // Two Karves (5.2 m reach each) need 11.4 m between centres, anything else 0.5 m of reach;
    // a player blocks only boats.
    [Fact]
    public void SpawnObject_OverlapRule()
    {
        _host.AtSpawn(60, -60);
        var ids = new System.Collections.Generic.List<int> { Spawn(new { name = "Karve", x = 60, z = -40 }) };
        try
        {
            // The first Karve is at z -40: one at -29 is 11 m away, under the 11.4 m needed, and
            // is refused, while -28 gives 12 m and passes.
            Assert.Contains("overlaps a Karve 11 m away", (string)_host.Call("world/spawn_object", new { name = "Karve", x = 60, z = -29 })["error"]);
            ids.Add(Spawn(new { name = "Karve", x = 60, z = -28 }));
            // The Boar is refused 6 m from the first Karve and accepted at 7 m.
            Assert.Contains("overlaps", (string)_host.Call("world/spawn_object", new { name = "Boar", x = 66, z = -40 })["error"]);
            ids.Add(Spawn(new { name = "Boar", x = 67, z = -40 }));
            // forward = 0 puts the object on the player's own spot: a Karve is refused there, but
            // a Boar is allowed.
            Assert.Contains("on top of the player", (string)_host.Call("world/spawn_object", new { name = "Karve", forward = 0 })["error"]);
            ids.Add(Spawn(new { name = "Boar", forward = 0 }));
        }
        finally
        {
            _host.Remove(ids.ToArray());
            _host.AtSpawn();
        }
    }

    [Fact]
    public void PlayerEvents_PublishDropsOfOneOrMoreAndDeath()
    {
        _host.AtSpawn(5, 5);
        _host.Call("player/set_health", new { health = 100 });
        Thread.Sleep(700); // a sample takes 100 as the baseline
        var mark = (long)_host.Call("events/read")["last"];
        // A drop of 0.6 publishes nothing. The further fall to 98.8 is measured from the 100
        // baseline, not from 99.4, so the one event has change -1.2.
        _host.Call("player/set_health", new { health = 99.4 });
        Thread.Sleep(700);
        Assert.Equal(0, (int)_host.Call("events/read", new { since = mark, channel = "player/health_changed" })["count"]);
        _host.Call("player/set_health", new { health = 98.8 });
        var changed = _host.Until("events/read", new { since = mark, channel = "player/health_changed" }, r => (int)r["count"] > 0, 3);
        Assert.Equal(-1.2, (double)changed["events"]![0]!["data"]!["change"]);
        // The same event also reaches the fixture's Events list, with its data under payload.
        Assert.Contains(_host.Events, e => (string)e["channel"] == "player/health_changed" && (double)e["payload"]!["change"] == -1.2);
        // Health 0 kills the player; the death event carries x 5 from AtSpawn(5, 5) and the biome.
        _host.Call("player/set_health", new { health = 0 });
        var death = _host.Until("events/read", new { since = mark, channel = "player/death" }, r => (int)r["count"] > 0, 3);
        Assert.Equal(1, (int)death["count"]);
        Assert.Equal(5, (double)death["events"]![0]!["data"]!["position"]!["x"]);
        Assert.Equal("Meadows", (string)death["events"]![0]!["data"]!["biome"]);
        Assert.Contains(_host.Events, e => (string)e["channel"] == "player/death" && (double)e["payload"]!["position"]!["x"] == 5);
        // Waits for the phase to return to in_world after the death before the next test runs.
        _host.WaitPhase("in_world");
    }
}
