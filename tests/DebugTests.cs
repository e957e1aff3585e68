/*
 * Drives the bridge's debug, mod, log and test-script tools through the shared host fixture and
 * checks both their answers and their refusals. Each test calls a tool by name with anonymous or
 * JObject arguments and reads fields from the JObject that comes back. A few tests call Inspector,
 * ToolGuard and Recorder directly in this process instead. Tests that change game or config state
 * save the old value first and write it back in a finally block, so later tests in the "host"
 * collection see the world as it was. Run, Step and Failures chain together: Run submits a script,
 * Step picks one step's record by its dotted id, and Failures turns that step's failures into
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lib.GAB.Tools;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValAgentBridge;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

// Inspection, scene tree, watches, mods, logs and test scripts.
[Collection("host")]
public class DebugTests
{
    /// <summary>
    /// The fixture comes from the "host" collection, so this same instance also serves the other
    /// classes in that collection, and game state carries over between their tests.
    /// </summary>
    private readonly HostFixture _host;
    public DebugTests(HostFixture host) => _host = host;

    /// <summary>
    /// Returns null when the answer has no "error" key, because the JToken indexer yields null for
    /// a missing key and the string cast passes null through.
    /// </summary>
    private static string Error(JObject answer) => (string)answer["error"];

    /// <summary>
    /// The script text is parsed here, so malformed JSON throws in the test rather than reaching
    /// the host. Detail defaults to "full" because the step assertions below read each step's
    /// result.
    /// </summary>
    private JObject Run(string script, string detail = "full") =>
        _host.Call("test/run", new JObject { ["script"] = JObject.Parse(script), ["detail"] = detail });

    /// <summary>
    /// Step ids are dotted positions: "5.2.1" is the first step inside the second round of the
    /// repeat at step 5. Single throws if the id is absent or appears twice, which fails the test.
    /// </summary>
    private static JObject Step(JObject run, string id) => (JObject)run["steps"]!.Single(s => (string)s["step"] == id);

    /// <summary>
    /// The list keeps the order the host reported the failures in, and the exact-sequence
    /// assertions below depend on that order.
    /// </summary>
    private static List<string> Failures(JObject step) => step["failures"]!.Select(f => (string)f).ToList();

    // ---------------------------------------------------------------- the jobs

    [Fact]
    public void TypesAndValues_AreFoundReadWrittenAndCalled()
    {
        _host.AtSpawn();
        var types = _host.Call("debug/find_types", new { query = "Inventory" })["types"]!;
        // Checking the assembly as well as the name makes sure the game's own Inventory was found,
        // not just any type with that name.
        Assert.Contains(types, t => (string)t["type"] == "Inventory" && (string)t["assembly"] == "assembly_valheim");
        // At depth 2 the item list inside the inventory comes back expanded as a JSON array, and
        // "$type" carries the runtime type name.
        var inventory = _host.Call("debug/inspect", new { path = "Player.m_localPlayer.m_inventory", depth = 2 });
        Assert.Equal("Inventory", (string)inventory["value"]!["$type"]);
        Assert.IsType<JArray>(inventory["value"]!["m_inventory"]);
        // Even at depth 0, a path that is only a type still lists its static members, so
        // m_localPlayer is present.
        Assert.NotNull(_host.Call("debug/inspect", new { path = "Player", depth = 0 })["value"]!["m_localPlayer"]);

        const string carry = "Player.m_localPlayer.m_maxCarryWeight";
        // The value is sent as text and converted by the host. The answer's "before" text is what
        // the finally block writes back, so the carry weight is restored even when an assertion
        // fails.
        var set = _host.Call("debug/set_value", new { path = carry, value = "600" });
        try
        {
            Assert.True(Ok(set), set.ToString());
            Assert.Equal(600, (double)set["after"]);
            Assert.Equal(600, (double)_host.Call("debug/inspect", new { path = carry })["value"]);
        }
        finally { _host.Call("debug/set_value", new { path = carry, value = (string)set["before"] }); }

        var health = (double)_host.Call("player/get_info")["health"];
        // GetHealth is called by reflection on the live player and must match what player/get_info
        // reports.
        Assert.Equal(health, (double)_host.Call("debug/call_method", new { target = "Player.m_localPlayer", method = "GetHealth" })["returned"]);
        // A static call with three numbers: Clamp(5, 0, 3) returns the upper bound 3.
        Assert.Equal(3, (double)_host.Call("debug/call_method", new { target = "Mathf", method = "Clamp", args = "[5, 0, 3]" })["returned"]);
        // A Vector3 as [x, y, z] reads the same where the decimal separator is a comma.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // DefaultThreadCurrentCulture affects every thread in the process that has not set its own
        // culture. Any parsing that followed the current culture would misread 1.5, so a correct
        // answer shows the [x, y, z] arguments are read culture-independently.
        comma.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo.DefaultThreadCurrentCulture = comma;
        // The distance from the origin to (1.5, 0, 0) is 1.5.
        try { Assert.Equal(1.5, (double)_host.Call("debug/call_method", new { target = "UnityEngine.Vector3", method = "Distance", args = "[[0, 0, 0], [1.5, 0, 0]]" })["returned"]); }
        finally { CultureInfo.DefaultThreadCurrentCulture = null; }

        var chest = _host.Call("debug/inspect_object", new { instanceId = _host.Nearby("chest") });
        Assert.Contains("Container", chest["allComponents"]!.Select(c => (string)c));
        // Single also proves that the chest carries exactly one Container component.
        Assert.Equal(5, (int)chest["components"]!.Single(c => (string)c["type"] == "Container")["fields"]!["m_width"]);
    }

    [Fact]
    public void SceneTree_ListsEveryScene_StartsAtAnObject_AndCountsSameNames()
    {
        _host.AtSpawn();
        // Depth 0 lists only each scene's root objects. DontDestroyOnLoad is Unity's scene for
        // objects that survive scene loads, and the bridge's dispatcher must appear there.
        var scenes = _host.Call("debug/scene_tree", new { depth = 0 })["scenes"]!;
        var kept = scenes.Single(s => (string)s["scene"] == "DontDestroyOnLoad");
        Assert.Contains(kept["roots"]!, r => (string)r["name"] == "ValAgentBridge_MainThreadDispatcher");
        Assert.Contains(scenes.Single(s => (string)s["scene"] == "main")["roots"]!, r => (string)r["name"] == "_GameMain");

        // With maxChildren 3, roots that share a name are grouped with a count under "byName", and
        // "single" holds exactly three other roots. The two portal clones make one group with
        // count 2.
        var counted = _host.Call("debug/scene_tree", new { depth = 0, maxChildren = 3 })["scenes"]!.Single(s => (string)s["scene"] == "main")["roots"]!;
        Assert.Equal(2, (int)counted["byName"]!.Single(g => (string)g["name"] == "portal_wood(Clone)")["count"]);
        Assert.Equal(3, counted["single"]!.Count());

        // A path starts the listing at that object, and depth 1 includes its direct children.
        var gui = _host.Call("debug/scene_tree", new { path = "GUI", depth = 1 });
        Assert.Contains(gui["node"]!["children"]!, c => (string)c["name"] == "Menu");
        var chestId = _host.Nearby("chest");
        // A lookup by instance id answers the object's path from its scene root. The chest is
        // itself a root, so its path is only its clone name.
        Assert.Equal("piece_chest_wood(Clone)", (string)_host.Call("debug/scene_tree", new { instanceId = chestId })["path"]);
        var found = _host.Call("debug/find_objects", new { component = "Container" })["objects"]!;
        Assert.Contains(found, o => (int)o["instanceId"] == chestId);
        // With neither filter given the call is refused rather than listing every object.
        Assert.Equal("Give name and/or component.", Error(_host.Call("debug/find_objects")));
    }

    [Fact]
    public void SetActive_SwitchesTheDoorOffAndOn_ButNotThePlayerOrTheBridge()
    {
        _host.AtSpawn();
        var door = _host.Nearby("door");
        // The door is switched off inside try and back on in finally, so a failed assertion still
        // leaves it active. The finally also checks that the second call found the door inactive.
        var off = _host.Call("debug/set_active", new { instanceId = door, active = false });
        try
        {
            Assert.True((bool)off["before"]);
            Assert.False((bool)off["after"]);
        }
        finally
        {
            var on = _host.Call("debug/set_active", new { instanceId = door, active = true });
            Assert.False((bool)on["before"]);
            Assert.True((bool)on["after"]);
        }
        // Both refusals go by path instead of instance id. The player's object and the bridge's
        // dispatcher are both refused, each with its own reason.
        Assert.Contains("player character", Error(_host.Call("debug/set_active", new { path = "Player(Clone)", active = false })));
        Assert.Contains("part of ValAgentBridge", Error(_host.Call("debug/set_active", new { path = "ValAgentBridge_MainThreadDispatcher", active = false })));
    }

    [Fact]
    public void Watch_RecordsCallsUntilStopped()
    {
        _host.AtSpawn();
        // The same args object is reused so the second start below is an exact duplicate.
        var args = new { type = "Character", method = "GetHealth" };
        var id = (int)_host.Call("debug/watch_start", args)["watches"]![0]!["id"];
        try
        {
            // A duplicate start adds no second watch; it answers with the existing one and a note.
            Assert.Equal("already watched", (string)_host.Call("debug/watch_start", args)["watches"]![0]!["note"]);
            // Until polls watch_list with a limit of 5 until GetHealth has been called at least
            // twice. The assertion after it repeats the check on the last answer, so a timeout
            // fails with that answer in the message.
            var listed = _host.Until("debug/watch_list", null, r => (long)r["watches"]!.Single(w => (int)w["id"] == id)["calls"] >= 2, 5);
            Assert.True((long)listed["watches"]!.Single(w => (int)w["id"] == id)["calls"] >= 2, listed.ToString());

            // clear = true empties the buffer after reading. Each record has a running number n,
            // so the next read must hold only calls numbered above the last one seen.
            var read = _host.Call("debug/watch_read", new { id, clear = true });
            var first = read["calls"]![0]!;
            // The first recorded call ran on the local player with no arguments, and its return
            // value matches the current health.
            Assert.Equal((double)_host.Call("player/get_info")["health"], (double)first["returned"]);
            Assert.Equal("Player(Clone) (Player)", (string)first["on"]);
            Assert.Empty(first["args"]!);
            var lastSeen = (long)read["calls"]!.Last()["n"];
            Assert.All(_host.Call("debug/watch_read", new { id })["calls"]!, c => Assert.True((long)c["n"] > lastSeen));
            Assert.Equal("Character declares no method 'Nope'", Error(_host.Call("debug/watch_start", new { type = "Character", method = "Nope" })));
        }
        finally { _host.Call("debug/watch_stop", new { id }); }

        // After the stop the watch is gone from the list, and its Harmony owner is no longer on
        // GetHealth. GetPatchInfo returns null for a method with no patches at all, hence the
        // empty fallback.
        Assert.DoesNotContain(_host.Call("debug/watch_list")["watches"]!, w => (int)w["id"] == id);
        var patches = HarmonyLib.Harmony.GetPatchInfo(typeof(Character).GetMethod("GetHealth"));
        Assert.DoesNotContain("TeldeNor.ValAgentBridge.watch", patches?.Owners ?? (IEnumerable<string>)Array.Empty<string>());
    }

    [Fact]
    public void Mods_SettingsAreReadAndWritten_AndCommandsRun()
    {
        // Entries come in file order, so [1] is Repeat; its text is saved for the finally block.
        var config = _host.Call("mods/get_config", new { mod = "example" });
        var entries = config["entries"]!.Select(e => $"{e["section"]}/{e["key"]}").ToList();
        Assert.Equal(new[] { "General/Greeting", "General/Repeat" }, entries);
        var before = (string)config["entries"]![1]!["value"];
        try
        {
            // Section and key are given in lower case yet reach General/Repeat, so matching
            // ignores case. The new value is written to the mod's config file at once.
            var set = _host.Call("mods/set_config", new { mod = "example", section = "general", key = "repeat", value = "3" });
            Assert.Equal("3", (string)set["after"]);
            Assert.True((bool)set["accepted"]);
            Assert.Contains("Repeat = 3", File.ReadAllText((string)config["file"]));
            var greeting = (string)config["entries"]![0]!["value"];
            // With Repeat at 3, the command repeats its greeting three times joined by spaces:
            // greeting G and name N give "G, N! G, N! G, N!".
            Assert.Equal(string.Join(" ", Enumerable.Repeat($"{greeting}, Ann!", 3)), (string)_host.Call("example/greet", new { name = "Ann" })["text"]);
            // Text that doesn't convert to the setting's type is not accepted, and the value stays
            // 3.
            var unreadable = _host.Call("mods/set_config", new { mod = "example", section = "General", key = "Repeat", value = "many" });
            Assert.False((bool)unreadable["accepted"]);
            Assert.Equal("3", (string)unreadable["after"]);
        }
        finally { _host.Call("mods/set_config", new { mod = "example", section = "General", key = "Repeat", value = before }); }

        // A mod is found by part of its name. No match is an error, and so is more than one match,
        // as with "e".
        Assert.StartsWith("No mod matches 'nothing'", Error(_host.Call("mods/get_config", new { mod = "nothing" })));
        Assert.StartsWith("'e' matches several mods", Error(_host.Call("mods/get_config", new { mod = "e" })));

        // The list also holds commands that failed to register. "Example Greet" is listed as
        // unregistered, and its problem says what form a name must have.
        var commands = _host.Call("mods/list_commands")["commands"]!;
        var greet = commands.Single(c => (string)c["name"] == "example/greet");
        Assert.True((bool)greet["registered"]);
        Assert.Equal("ExampleMod", (string)greet["mod"]);
        var bad = commands.Single(c => (string)c["name"] == "Example Greet");
        Assert.False((bool)bad["registered"]);
        Assert.Contains("must look like", (string)bad["problem"]);
        // The command reports that it ran on the game's main thread.
        Assert.True((bool)_host.Call("example/greet", new { name = "Bo" })["onMainThread"]);
        // A missing required argument is refused along with the list of arguments the command
        // takes.
        Assert.Equal("example/greet: missing 'name'. It takes: name (required), times.", Error(_host.Call("example/greet")));
    }

    [Fact]
    public void Logs_MarkThenReadGivesOnlyNewerLines()
    {
        // A log source of its own lets the filter pick out just these lines among everything else
        // being logged.
        var log = BepInEx.Logging.Logger.CreateLogSource("DebugTests.Logs");
        log.LogInfo("before the mark");
        // logs/mark answers the sequence number of the newest entry. Reading since that number
        // returns only strictly later entries, so "before the mark" is left out.
        var mark = (long)_host.Call("logs/mark")["last"];
        log.LogWarning("after the mark");
        log.LogInfo("after the mark too");
        var read = _host.Call("logs/read", new { since = mark, filter = "DebugTests.Logs" });
        Assert.Equal(new[] { "after the mark", "after the mark too" }, read["entries"]!.Select(e => (string)e["text"]));
        Assert.All(read["entries"]!, e => Assert.True((long)e["seq"] > mark));
        // The filter matches the source name ignoring case. Level "warning" keeps warnings and
        // anything more severe, so of the two new lines only the warning remains.
        var warnings = _host.Call("logs/read", new { since = mark, filter = "debugtests.logs", level = "warning", limit = 5 });
        Assert.Equal("after the mark", (string)warnings["entries"]!.Single()["text"]);
    }

    [Fact]
    public void TestRun_ReportsEachKindOfStep_TheFailedStepWithAScreenshot_AndWritesTheResult()
    {
        _host.AtSpawn();
        // One script covers each kind of step: a saved call, a plain wait, waits on a phase and on
        // a call's checks, a repeat whose inner call uses the saved and round variables, an
        // optional failing check, and a misspelled tool that stops the run before the final note.
        // Step 4 names its tool with a dot and still passes.
        var run = Run("""
            { "name": "debug run", "steps": [
              { "call": "player/get_info", "saveAs": "me" },
              { "wait": 0.1 },
              { "waitUntil": "in_world", "timeout": 5 },
              { "waitUntil": { "call": "player.get_info" }, "until": [ { "path": "health", "greaterThan": 0 } ], "timeout": 5 },
              { "repeat": 2, "as": "round", "steps": [
                { "call": "example/greet", "args": { "name": "${me.name}", "times": "${round}" }, "expect": [ { "path": "text", "contains": "${me.name}!" } ] } ] },
              { "call": "player/get_info", "expect": [ { "path": "health", "greaterThan": 100000 } ], "optional": true },
              { "call": "player/get_infos" },
              { "note": "not reached" } ] }
            """);
        var name = (string)_host.Call("player/get_info")["name"];
        try
        {
            Assert.False((bool)run["passed"]);
            // The count includes the repeat's inner steps but not the repeat itself: 1 to 4,
            // 5.1.1, 5.2.1, 6 and 7 make 8. The note after the failure never runs.
            Assert.Equal(8, (int)run["stepsRun"]);
            // Six of those pass and step 7 fails. Step 6 fails too, but it is optional, so it is
            // counted apart from the failures.
            Assert.Equal((6, 1, 1), ((int)run["stepsOk"], (int)run["stepsFailed"], (int)run["optionalFailed"]));
            Assert.Equal("in_world", (string)Step(run, "3")["result"]!["phase"]);
            // In round 2, "${round}" sets times to 2, so the greeting comes twice.
            Assert.Equal($"Hello, {name}! Hello, {name}!", (string)Step(run, "5.2.1")["result"]!["text"]);
            var optional = Step(run, "6");
            Assert.True((bool)optional["optional"]);
            // The optional failure leaves no screenshot, while step 7's failure does.
            Assert.Null(optional["failScreenshot"]);
            var failed = Step(run, "7");
            // An unknown tool fails the step, and the message lists the closest known tool names.
            Assert.Equal("error: no tool 'player/get_infos'. Closest: player/get_info, player/get_inventory, mods/get_config", Failures(failed).Single());
            Assert.True(File.Exists((string)failed["failScreenshot"]));
            // The report file takes the script's name with the space turned into an underscore,
            // followed by a dash and a suffix; it holds 9 entries, 8 steps plus the repeat's own.
            Assert.StartsWith("debug_run-", Path.GetFileName((string)run["reportFile"]));
            Assert.Equal(9, JObject.Parse(File.ReadAllText((string)run["reportFile"]))["steps"]!.Count()); // 8 steps and the repeat's own entry
        }
        finally
        {
            // The host writes both files, so they are deleted even when an assertion fails.
            File.Delete((string)run["reportFile"]);
            File.Delete((string)Step(run, "7")["failScreenshot"]);
        }
    }

    [Fact]
    public void TestRun_ClearsHostiles_KeepsClear_AndRestoresProtection()
    {
        _host.AtSpawn(0, -40);
        try
        {
            // A creature spawned before the run gives clearHostiles something to remove before
            // step 1.
            _host.Call("world/spawn_creature", new { name = "Greyling" });
            // clearHostiles empties a radius of 30 before the first step, keepClear repeats the
            // clearing every 2 within radius 30 while steps run, and protect turns god and ghost
            // on for the run. Step 1 and step 5 each expect no creature left.
            var run = Run("""
                { "clearHostiles": 30, "keepClear": { "radius": 30, "every": 2 }, "protect": true, "steps": [
                  { "call": "player/find_nearby_prefabs", "args": { "name": "Greyling" }, "expect": [ { "path": "found", "equals": 0 } ] },
                  { "call": "player/get_info", "expect": [ { "path": "god", "equals": true }, { "path": "ghost", "equals": true } ] },
                  { "call": "world/spawn_creature", "args": { "name": "Greyling" } },
                  { "wait": 3 },
                  { "call": "player/find_nearby_prefabs", "args": { "name": "Greyling" }, "expect": [ { "path": "found", "equals": 0 } ] } ] }
                """, "summary");
            File.Delete((string)run["reportFile"]);
            Assert.True((bool)run["passed"], run.ToString());
            // Two creatures are removed in all, one before step 1 and one spawned in step 3, yet
            // this counter reads 1.
            Assert.Equal(1, (int)run["hostilesClearedDuringRun"]);
            var info = _host.Call("player/get_info");
            // Protection is switched off again once the run ends.
            Assert.False((bool)info["god"]);
            Assert.False((bool)info["ghost"]);
        }
        finally
        {
            // Removes any creature a failed run left behind and forces protection off, so the next
            // test starts without them.
            var left = _host.Call("player/find_nearby_prefabs", new { name = "Greyling" })["objects"]!.Select(o => (int)o["instanceId"]).ToArray();
            if (left.Length > 0) _host.Remove(left);
            _host.Call("player/set_protection", new { god = "false", ghost = "false" });
        }
    }

    [Fact]
    public void RunFile_RunsAScriptFromTheTestsFolder()
    {
        // The host reports its tests folder. A script written there is listed with its extension
        // and run by name without it.
        var folder = (string)_host.Call("test/list_files")["folder"];
        var file = Path.Combine(folder, "debug-tests-saved.json");
        File.WriteAllText(file, """{ "steps": [ { "call": "world/status", "expect": [ { "path": "phase", "equals": "in_world" } ] } ] }""");
        try
        {
            Assert.Contains("debug-tests-saved.json", _host.Call("test/list_files")["tests"]!.Select(t => (string)t));
            var run = _host.Call("test/run_file", new { name = "debug-tests-saved" });
            File.Delete((string)run["reportFile"]);
            Assert.True((bool)run["passed"], run.ToString());
            Assert.Equal("debug-tests-saved", (string)run["name"]);
        }
        finally { File.Delete(file); }
        // Once the file is deleted, the same name gives an error instead of a run.
        Assert.StartsWith("No test file at", Error(_host.Call("test/run_file", new { name = "debug-tests-saved" })));
    }

    [Fact]
    public void WaitUntil_AnswersMetOrTheProblems_AndRefusesTestAndUnknownTools()
    {
        _host.AtSpawn();
        // A bare phase name given as call waits for that phase.
        Assert.True((bool)_host.Call("test/wait_until", new { call = "in_world" })["met"]);
        // Polls every 0.5 with a limit of 1. The answer is met false, with an error naming the
        // failed check and the last value seen.
        var late = _host.Call("test/wait_until", new JObject
        {
            ["call"] = "player/get_info", ["until"] = JObject.Parse("""{ "path": "health", "greaterThan": 100000 }"""), ["timeout"] = 1, ["every"] = 0.5,
        });
        Assert.False((bool)late["met"]);
        Assert.StartsWith("waited 1s: health: expected more than 100000, was ", Error(late));
        // A tool call with no checks is refused, since nothing could end the wait.
        Assert.StartsWith("until needs at least one check", Error(_host.Call("test/wait_until", new { call = "player/get_info" })));
        var checks = new JArray(new JObject { ["path"] = "x", ["exists"] = true });
        // A test tool can't be waited on, and a misspelled tool gets the closest names.
        Assert.Equal("a test can't run another test", Error(_host.Call("test/wait_until", new JObject { ["call"] = "test/run", ["until"] = checks })));
        Assert.StartsWith("no tool 'world/statu'. Closest: world/status", Error(_host.Call("test/wait_until", new JObject { ["call"] = "world/statu", ["until"] = checks })));

        // Inside a script, test/list_files is refused just like test/run. screenshotOnFail false
        // means the failure leaves only the report to delete.
        var run = Run("""{ "screenshotOnFail": false, "steps": [ { "call": "test/list_files" } ] }""");
        File.Delete((string)run["reportFile"]);
        Assert.Equal("error: a test can't run another test", Failures(Step(run, "1")).Single());
    }

    // ---------------------------------------------------------------- the rules

    [Fact]
    public void InspectorPaths_ResolveTypesAndIndexes_AndWritesRefuseWhatCannotChange()
    {
        _host.AtSpawn();
        JObject Inspect(string path) => _host.Call("debug/inspect", new { path });
        JObject Set(string path, string value) => _host.Call("debug/set_value", new { path, value });

        // A path must begin with a type name. Otherwise the error points to debug/find_types.
        Assert.Equal("No type found at the start of 'Nothing.here'. Try debug/find_types.", Error(Inspect("Nothing.here")));
        // A short name that several types share, as Object does, is refused with the candidates
        // listed. A namespace-qualified name such as UnityEngine.Time resolves.
        Assert.StartsWith("'Object' matches several types: ", Error(Inspect("Object.name")));
        Assert.Equal("Console", (string)Inspect("Console")["type"]);
        Assert.True(Ok(Inspect("UnityEngine.Time.frameCount")));
        // A null in the middle of a path is named by the part that was null, not by the member
        // after it.
        Assert.Equal("'InventoryGui.instance.m_currentContainer' is null", Error(Inspect("InventoryGui.instance.m_currentContainer.m_name")));

        const string items = "Player.m_localPlayer.m_inventory.m_inventory";
        // Numeric segments index lists. With 20 items, index 20 gives "Index 20 is outside 0..19",
        // both at the end of a path and in the middle of one; -1 is not an index and falls through
        // to member lookup on List`1.
        var count = Inspect(items)["value"]!.Count();
        Assert.True((int)Inspect(items + ".0.m_stack")["value"] >= 1);
        Assert.Equal($"Index {count} is outside 0..{count - 1}", Error(Inspect($"{items}.{count}")));
        Assert.Equal($"Index {count} is outside 0..{count - 1}", Error(Inspect($"{items}.{count}.m_stack")));
        Assert.Equal("List`1 has no field or property '-1'", Error(Inspect(items + ".-1")));

        // m_gridPos is a Vector2i struct, so writing its x would change only a copy, and the write
        // is refused.
        Assert.StartsWith("'x' belongs to a struct copy (Vector2i)", Error(Set(items + ".0.m_gridPos.x", "3")));
        // Constants, read-only properties and a bare type can't be written, and each gets its own
        // message.
        Assert.Equal("'MaxLines' is a constant", Error(Set("Terminal.MaxLines", "5")));
        Assert.Equal("'width' is read-only", Error(Set("Screen.width", "5")));
        Assert.Equal("The path names a type, not a value.", Error(Set("Player", "5")));

        const string keys = "ZoneSystem.instance.m_globalKeys";
        // A throwaway key is added so that a string element can be set by index. The finally
        // removes both the old and the new text, whether the set worked or not.
        _host.Call("debug/call_method", new { target = keys, method = "Add", args = "[\"debugtests\"]" });
        try
        {
            var last = Inspect(keys)["value"]!.Count() - 1;
            var set = Set($"{keys}.{last}", "debugtests2");
            Assert.Equal(("debugtests", "debugtests2"), ((string)set["before"], (string)set["after"]));
        }
        finally
        {
            foreach (var key in new[] { "debugtests", "debugtests2" })
                _host.Call("debug/call_method", new { target = keys, method = "Remove", args = $"[\"{key}\"]" });
        }
    }

    [Fact]
    public void CallMethod_ListsOverloadsForAWrongCount_AndRefusesArgsThatAreNoArray()
    {
        var wrong = _host.Call("debug/call_method", new { target = "Player.m_localPlayer.m_inventory", method = "AddItem", args = "[\"Wood\"]" });
        // No overload takes one argument, so the answer lists the overloads that exist, with
        // parameter types and names.
        Assert.Equal("No overload takes 1 argument(s). Have: AddItem(String prefabName, Int32 stack)", Error(wrong));
        Assert.StartsWith("args is not a JSON array", Error(_host.Call("debug/call_method", new { target = "Player.m_localPlayer", method = "GetHealth", args = "{}" })));
    }

    [Fact]
    public void ConvertText_ReadsNumbersEnumsVectorsNullAndJson()
    {
        // For a string target, "null" stays as text. A reference type such as List<int> gets null,
        // and int has no null, so the call throws.
        Assert.Equal("null", Inspector.ConvertText("null", typeof(string)));
        Assert.Null(Inspector.ConvertText("null", typeof(List<int>)));
        Assert.ThrowsAny<Exception>(() => Inspector.ConvertText("null", typeof(int)));
        // int? is read as its underlying int, and enum names ignore case. A vector takes (x, y,
        // z), [x, y] or a single number that fills x and leaves the rest 0. A list is read as a
        // JSON array.
        Assert.Equal(1.5f, Inspector.ConvertText("1.5", typeof(float)));
        Assert.Equal(7, Inspector.ConvertText("7", typeof(int?)));
        Assert.Equal(DayOfWeek.Monday, Inspector.ConvertText("monday", typeof(DayOfWeek)));
        Assert.Equal(new Vector3(1, 2.5f, 3), Inspector.ConvertText("(1, 2.5, 3)", typeof(Vector3)));
        Assert.Equal(new Vector3(4, 0, 0), Inspector.ConvertText("4", typeof(Vector3)));
        Assert.Equal(new Vector2(5, 6), Inspector.ConvertText("[5,6]", typeof(Vector2)));
        Assert.Equal(new List<int> { 1, 2 }, Inspector.ConvertText("[1,2]", typeof(List<int>)));
    }

    [Fact]
    public void Suggest_ScoresVerbDistance_AnotherArea_AndASharedWord()
    {
        // A fresh registry with four no-op tools makes the ranking depend only on these names.
        var registry = new ToolRegistry();
        foreach (var name in new[] { "player/set_health", "player/held", "world/heal", "world/status" })
            registry.RegisterTool(name, _ => Task.FromResult<object>(null), new ToolInfo { Name = name });
        // held: distance 2; set_health: 6 - 3 for "heal"; world/heal: 0 + 6 for the area - 3, tied and later by name.
        Assert.Equal(new[] { "player/held", "player/set_health", "world/heal" }, ToolGuard.Suggest(registry, "Player.Heal"));
        // Without an area every name is in another area: world/heal 3, player/held 8.
        Assert.Equal(new[] { "world/heal" }, ToolGuard.Suggest(registry, "heal", 1));
    }

    [Fact]
    public void ScriptChecks_CompareNumbersTextContainsExistsAndMissingValues()
    {
        _host.AtSpawn();
        // Health is set to 100 so the numeric checks have a known value.
        _host.Call("player/set_health", new { health = 100 });
        // The first eight checks pass and show how loose the comparisons are: a number equals its
        // text "100", text compares ignoring case, "false" equals false, null equals a missing
        // path, an empty path means the whole answer, and "-0.5" is read as a number. The last six
        // fail, and each message gives path, expectation and value found, in check order.
        var run = Run("""
            { "screenshotOnFail": false, "steps": [ { "call": "player/get_info", "expect": [
              { "path": "health", "equals": "100" }, { "path": "name", "equals": "RAGNAR" }, { "path": "god", "equals": "false" },
              { "path": "nope", "equals": null }, { "path": "", "contains": "MEADOWS" }, { "path": "nope", "exists": false },
              { "path": "teleporting", "exists": true }, { "path": "position.x", "greaterThan": "-0.5" },
              { "path": "nope", "greaterThan": 0 }, { "path": "name", "lessThan": 5 }, { "path": "health", "equals": 99 },
              { "path": "name", "contains": "xyz" }, { "path": "name", "exists": false }, { "path": "health", "notEquals": 100 } ] } ] }
            """);
        File.Delete((string)run["reportFile"]);
        Assert.Equal(new[]
        {
            "nope: expected more than 0, was missing",
            "name: expected less than 5, was \"Ragnar\"",
            "health: expected 99, was 100.0",
            "name: expected to contain 'xyz', was \"Ragnar\"",
            "name: expected to be missing, was \"Ragnar\"",
            "health: expected anything but 100",
        }, Failures(Step(run, "1")));
    }

    [Fact]
    public void ScriptVariables_KeepTheirTypeWhole_AndBecomeTextInsideAString()
    {
        _host.AtSpawn();
        // A variable that fills a whole string keeps its JSON type, so "${me.health}" compares as
        // a number while "${me.position.x}" passes. Inside longer text the value is spliced in as
        // text. An unknown variable on its own becomes null, but inside text it stays as written.
        var run = Run("""
            { "screenshotOnFail": false, "stopOnFail": false, "steps": [
              { "call": "player/get_info", "saveAs": "me" },
              { "repeat": 2, "as": "round", "steps": [
                { "call": "example/greet", "args": { "name": "${me.name} ${round}", "times": 1 }, "expect": [ { "path": "text", "equals": "Hello, ${me.name} ${round}!" } ] } ] },
              { "call": "player/get_info", "expect": [
                { "path": "position.x", "equals": "${me.position.x}" }, { "path": "name", "equals": "${me.health}" },
                { "path": "name", "equals": "${nobody}" }, { "path": "name", "equals": "hp ${me.health} ${nobody}" } ] } ] }
            """);
        File.Delete((string)run["reportFile"]);
        var me = Step(run, "1")["result"]!;
        var name = (string)me["name"];
        var health = (JValue)me["health"]!;
        // Inside the repeat the round number is joined to the name as text, so round 2 gives
        // "Hello, N 2!" for name N.
        Assert.Equal($"Hello, {name} 2!", (string)Step(run, "2.2.1")["result"]!["text"]);
        Assert.True((bool)Step(run, "2.1.1")["ok"]);
        Assert.Equal(new[]
        {
            $"name: expected {health.ToString(Newtonsoft.Json.Formatting.None)}, was \"{name}\"",
            $"name: expected null, was \"{name}\"",
            $"name: expected \"hp {health} ${{nobody}}\", was \"{name}\"",
        }, Failures(Step(run, "3")));
    }

    [Fact]
    public void Recorder_CutsByLevel_AndPagesBySeq()
    {
        const string source = "DebugTests.Recorder";
        var log = BepInEx.Logging.Logger.CreateLogSource(source);
        // Recorder is called directly, from a sequence mark taken just before the six lines.
        var mark = Recorder.LastLogSeq;
        // One line per BepInEx level from Fatal down to Debug, texts f, e, w, m, i, d, so joining
        // the texts shows which levels got through.
        log.Log(BepInEx.Logging.LogLevel.Fatal, "f"); log.LogError("e"); log.LogWarning("w"); log.LogMessage("m"); log.LogInfo("i");
        log.Log(BepInEx.Logging.LogLevel.Debug, "d");
        string Texts(string level, long since = -1, int limit = 10) =>
            string.Concat(Recorder.LogSince(since < 0 ? mark : since, level, source, limit).Select(e => e.text));
        // A level keeps itself and everything more severe: error gives "fe", warning "few", info
        // "fewmi" including Message. Names ignore case. Null and an unknown name behave like info,
        // and only "all" or "debug" add the debug line.
        Assert.Equal("fe", Texts("error"));
        Assert.Equal("few", Texts("Warning"));
        Assert.Equal("fewmi", Texts("info"));
        Assert.Equal("fewmi", Texts(null));
        Assert.Equal("fewmi", Texts("loud"));
        Assert.Equal("fewmid", Texts("all"));
        Assert.Equal("fewmid", Texts("debug"));

        // With limit 2 the newest two entries come back, oldest first: "id". Reading since the
        // first of them returns only the entry after it.
        var newest = Recorder.LogSince(mark, "all", source, 2);
        Assert.Equal("id", string.Concat(newest.Select(e => e.text)));
        Assert.Equal("d", Texts("all", newest[0].seq));
    }

    [Fact]
    public void ModCommandArguments_MatchByNameIgnoringCase_TakeDefaults_AndRefuseWhatDoesNotConvert()
    {
        var repeat = (string)_host.Call("mods/get_config", new { mod = "example", filter = "Repeat" })["entries"]![0]!["value"];
        // Repeat is set to 1 so each greeting appears once. The saved value is written back in
        // finally.
        _host.Call("mods/set_config", new { mod = "example", section = "General", key = "Repeat", value = "1" });
        try
        {
            string Greet(object args) => (string)_host.Call("example/greet", args)["text"];
            // Argument names match ignoring case, and a null times takes the default. Text "2"
            // converts to a number, a null name gives an empty name, and text that doesn't convert
            // is refused as bad arguments.
            Assert.Equal("Hello, Ann!", Greet(new { NAME = "Ann" }));
            Assert.Equal("Hello, Ann!", Greet(new { name = "Ann", times = (int?)null }));
            Assert.Equal("Hello, Ann! Hello, Ann!", Greet(new { name = "Ann", Times = "2" }));
            Assert.Equal("Hello, !", Greet(new { name = (string)null }));
            Assert.StartsWith("Bad arguments: ", Error(_host.Call("example/greet", new { name = "Ann", times = "x" })));
        }
        finally { _host.Call("mods/set_config", new { mod = "example", section = "General", key = "Repeat", value = repeat }); }
    }
}
