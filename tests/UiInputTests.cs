using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using ValAgentBridge.Tools;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

// Menus, popups and messages (ui/*), simulated keys and mouse (input/*), screenshots.
[Collection("host")]
public class UiInputTests
{
    private readonly HostFixture _host;
    public UiInputTests(HostFixture host) => _host = host;

    /// <summary>
    /// Null when no window is open; otherwise a name such as "map" or "chat".
    /// </summary>
    private string Menu() => (string)_host.Call("world/status")["menu"];
    private static string[] Labels(JObject list) => list["controls"]!.Select(c => (string)c["label"]).ToArray();

    /// <summary>
    /// Asserts success, printing the whole answer on failure, and returns it so callers can read
    /// fields such as "pressed".
    /// </summary>
    private JObject Press(string key, string modifiers = "")
    {
        var answer = _host.Call("input/press_key", new { key, modifiers });
        Assert.True(Ok(answer), answer.ToString());
        return answer;
    }

    /// <summary>
    /// Asserts the tool refused and returns its error text so the caller can check the wording.
    /// </summary>
    private static string Refused(JObject answer)
    {
        Assert.False(Ok(answer), answer.ToString());
        return (string)answer["error"];
    }

    /// <summary>Back in the world with no window open, whatever a test left.</summary>
    private void Restore()
    {
        // Waits up to 30 s for loading to end, since a test may have just logged out or entered
        // the world.
        var status = _host.Until("world/status", null, s => (string)s["phase"] != "loading", 30);
        if ((string)status["phase"] == "main_menu")
        {
            _host.Call("ui/click", new { label = "Start" });
            status = _host.WaitPhase("in_world");
        }
        // Each Escape closes one layer. Four presses at most, so a window that won't close ends
        // the loop instead of hanging it.
        for (var i = 0; i < 4 && (string)status["menu"] != null; i++)
        {
            Press("Escape");
            status = _host.Call("world/status");
        }
    }

    [Fact]
    public void List_ShowsStartInTheMainMenu_AndClickEntersTheWorld()
    {
        _host.AtSpawn();
        try
        {
            // Escape opens the game menu, and Logout then asks for confirmation.
            Press("Escape");
            _host.Call("ui/click", new { label = "Logout" });
            Assert.True(Ok(_host.Call("ui/click", new { label = "Yes" })));
            _host.WaitPhase("main_menu");

            // Single fails unless the main menu offers exactly one control.
            var start = _host.Call("ui/list")["controls"]!.Single();
            Assert.Equal("Start", (string)start["label"]);
            // With neither a label nor an id the click is refused.
            Assert.Contains("Say which control", Refused(_host.Call("ui/click")));
            // The label matches ignoring case, and the answer gives the label as shown.
            Assert.Equal("Start", (string)_host.Call("ui/click", new { label = "start" })["clicked"]);
            _host.WaitPhase("in_world");
            // Once in the world, the main menu's id no longer refers to a visible control.
            Assert.Contains("No visible, clickable control matches",
                Refused(_host.Call("ui/click", new { id = (int)start["id"] })));
        }
        finally { Restore(); }
    }

    [Fact]
    public void Menu_ListsItsButtons_PopupAsksAndNoClosesIt()
    {
        _host.AtSpawn();
        try
        {
            // HUD controls (the hotbar under "hudroot") only with includeHud.
            Assert.DoesNotContain("hudroot", _host.Call("ui/list").ToString());
            // The "slot" filter narrows the HUD to the eight hotbar slots, each labelled with its
            // key number.
            var hud = _host.Call("ui/list", new { includeHud = true, filter = "slot" });
            Assert.Equal(8, (int)hud["count"]);
            Assert.Contains(hud["controls"]!, c => (string)c["path"] == "GUI/hudroot/Slot1" && (string)c["label"] == "1");

            Press("Escape");
            var menu = _host.Call("ui/list");
            // With only the game menu open, popup is present as JSON null rather than missing.
            Assert.Equal(JTokenType.Null, menu["popup"]!.Type);
            Assert.Equal(new[] { "Continue", "Logout" }, Labels(menu).OrderBy(l => l));
            var ids = menu["controls"]!.Select(c => (string)c["id"]).ToList();
            // "o" occurs in both Continue and Logout, so the click is refused and every matching
            // id is listed for the caller to choose.
            var several = Refused(_host.Call("ui/click", new { label = "o" }));
            Assert.StartsWith("Several controls match", several);
            Assert.All(ids, id => Assert.Contains(id, several));

            _host.Call("ui/click", new { label = "Logout" });
            var asking = _host.Call("ui/list");
            Assert.Equal("Logout", (string)asking["popup"]!["header"]);
            Assert.Equal("Are you sure you want to log out?", (string)asking["popup"]!["body"]);
            Assert.Equal(new[] { "No", "Yes" }, Labels(asking).OrderBy(l => l));

            // The hidden popup keeps its text; ui/list must not show it.
            Assert.True(Ok(_host.Call("ui/click", new { label = "No" })));
            var back = _host.Call("ui/list");
            Assert.Equal(JTokenType.Null, back["popup"]!.Type);
            Assert.Equal(new[] { "Continue", "Logout" }, Labels(back).OrderBy(l => l));
            // Closing the popup leaves the game menu open underneath.
            Assert.Equal("game menu", Menu());
            _host.Call("ui/click", new { label = "Continue" });
            Assert.Null(Menu());
        }
        finally { Restore(); }
    }

    [Fact]
    public void Messages_GiveTheShownTextNewestLast_AndSinceOnlyNewerOnes()
    {
        _host.WaitPhase("in_world");
        // Remembers the newest seq so only messages from this save are read.
        var mark = (long)_host.Call("ui/messages")["last"];
        _host.Call("world/save");
        var first = _host.Call("ui/messages", new { since = mark });
        // Messages come oldest first, so the save's message is the last one.
        var saved = first["messages"]!.Last!;
        Assert.Equal("World saved", (string)saved["text"]);
        _host.Call("world/save");
        // since excludes the given seq itself, so only the second save's message and later ones
        // come back.
        var newer = _host.Call("ui/messages", new { since = (long)saved["seq"] });
        Assert.All(newer["messages"]!, m => Assert.True((long)m["seq"] > (long)saved["seq"]));
        Assert.Equal("World saved", (string)newer["messages"]!.Last!["text"]);
        Assert.Equal((long)newer["last"], (long)newer["messages"]!.Last!["seq"]);
        // Without since, the whole list must also be in ascending seq.
        var seqs = _host.Call("ui/messages")["messages"]!.Select(m => (long)m["seq"]).ToList();
        Assert.Equal(seqs.OrderBy(s => s), seqs);
    }

    [Fact]
    public void PressKey_OpensWindowsAndReachesModHotkeys()
    {
        _host.AtSpawn();
        try
        {
            // Tab toggles the inventory window and M the map; the second press closes each.
            Press("Tab");
            Assert.Equal("inventory or crafting", Menu());
            Press("Tab");
            Assert.Null(Menu());
            Press("M");
            Assert.Equal("map", Menu());
            Press("M");
            Assert.Null(Menu());

            // Marks the newest log seq so only the F8 line logged after it counts.
            var mark = (long)_host.Call("logs/read", new { limit = 1 })["last"];
            // The answer says the press also reached mod hotkeys, and the example mod's log line
            // shows it arrived.
            Assert.True((bool)Press("F8")["modHotkeys"]);
            // Polls for up to five seconds until the mod's line appears.
            var log = _host.Until("logs/read", new { since = mark, filter = "Hotkey F8 pressed" }, r => (int)r["count"] > 0, 5);
            Assert.Equal("ExampleMod", (string)log["entries"]![0]!["source"]);

            // Simulated keys are the bridge's own, not the owner's: acting tools still go ahead.
            Assert.True(Ok(_host.Call("player/look_direction", new { heading = 0 })));
        }
        finally { Restore(); }
    }

    [Fact]
    public void PressKey_KnowsKeyNamesAndRefusesTheRest()
    {
        // Each of these must be refused, whether given by name or by number.
        foreach (var key in new[] { "NotAKey", "None", "Mouse0", "mouse1", "323", "joystickbutton0" })
            Assert.StartsWith($"Unknown key '{key}'", Refused(_host.Call("input/press_key", new { key })));
        Assert.StartsWith("Unknown modifier 'hyper'",
            Refused(_host.Call("input/press_key", new { key = "A", modifiers = "hyper" })));

        _host.AtSpawn();
        try
        {
            // Enter gives the chat the keys, Escape takes them back.
            Assert.Equal("Return", (string)Press("enter")["pressed"]);
            Assert.Equal("chat", Menu());
            // Modifiers split on '+', spaces and commas. ctrl and control both become LeftControl
            // and both appear, modifiers come before the key, and "1" becomes Alpha1.
            Assert.Equal("LeftControl+LeftControl+LeftShift+LeftAlt+Alpha1", (string)Press("1", "ctrl+control shift, alt")["pressed"]);
            Assert.Equal("Escape", (string)Press("esc")["pressed"]);
            Assert.Null(Menu());
            // A plain number is taken as a key code, here giving F1.
            Assert.Equal("F1", (string)Press("282")["pressed"]);
        }
        finally { Restore(); }
    }

    [Fact]
    public void ToInputSystem_RenamesWhatTheInputSystemNamesOtherwise()
    {
        // The rule is read directly: most of these keys reach no game control.
        var rename = typeof(InputTools).GetMethod("ToInputSystem", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Invoke returns object, which is unboxed to Key.
        Key To(KeyCode code) => (Key)rename.Invoke(null, new object[] { code })!;
        Assert.Equal(Key.Enter, To(KeyCode.Return));
        Assert.Equal(Key.NumpadEnter, To(KeyCode.KeypadEnter));
        Assert.Equal(Key.Digit1, To(KeyCode.Alpha1));
        Assert.Equal(Key.LeftCtrl, To(KeyCode.LeftControl));
        Assert.Equal(Key.RightCtrl, To(KeyCode.RightControl));
        Assert.Equal(Key.Backquote, To(KeyCode.BackQuote));
        Assert.Equal(Key.Numpad5, To(KeyCode.Keypad5));
        Assert.Equal(Key.F8, To(KeyCode.F8));
        // Only keypad digits get the Numpad name; what has no match is dropped.
        Assert.Equal(Key.None, To(KeyCode.KeypadPlus));
        Assert.Equal(Key.None, To(KeyCode.Print));
    }

    /// <summary>
    /// Zoom comes back as the after-to-before ratio and the offsets as after minus before, using
    /// the map state the tool reports on both sides of the gesture.
    /// </summary>
    private (double zoom, double dx, double dz) OnMap(string tool, object args)
    {
        var answer = _host.Call(tool, args);
        Assert.True(Ok(answer), answer.ToString());
        JToken before = answer["mapBefore"]!, after = answer["mapAfter"]!;
        return ((double)after["zoom"] / (double)before["zoom"],
            (double)after["offsetX"] - (double)before["offsetX"], (double)after["offsetZ"] - (double)before["offsetZ"]);
    }

    /// <summary>
    /// Opens the map from the spawn point and always restores, so a map test never leaves the map
    /// open.
    /// </summary>
    private void WithMapOpen(Action run)
    {
        _host.AtSpawn();
        try
        {
            Press("M");
            Assert.Equal("map", Menu());
            run();
        }
        finally { Restore(); }
    }

    [Fact]
    public void ScrollAndDrag_ZoomAndPanTheMap() => WithMapOpen(() =>
    {
        // Three notches in: 0.8 × 0.8 × 0.8 = 0.512.
        var zoomIn = OnMap("input/scroll", new { notches = 3 });
        Assert.InRange(zoomIn.zoom, 0.5, 0.52);   // 0.8 a notch: the map shows less of the world
        // Three notches out undo that: 1 / 0.512 ≈ 1.95.
        Assert.InRange(OnMap("input/scroll", new { notches = -3 }).zoom, 1.9, 2.0);
        Assert.Contains("must not be 0", Refused(_host.Call("input/scroll", new { notches = 0 })));

        // A rightward drag lowers offset x, like pulling the map along. A purely horizontal drag
        // must leave z unchanged.
        var pan = OnMap("input/drag", new { fromX = 0.5, fromY = 0.5, toX = 0.7, toY = 0.5 });
        Assert.True(pan.dx < 0, pan.ToString());
        Assert.Equal(0, pan.dz);
        Assert.Contains("left, right or middle",
            Refused(_host.Call("input/drag", new { fromX = 0.5, fromY = 0.5, toX = 0.7, toY = 0.5, button = "side" })));
    });

    [Fact]
    public void Drag_FlipsYAndClampsToTheScreen() => WithMapOpen(() =>
    {
        // 384 pixels right gives the metres per pixel.
        var right = OnMap("input/drag", new { fromX = 0.5, fromY = 0.5, toX = 0.7, toY = 0.5 });
        // 0.2 of the 1920-pixel width is 384 pixels. dx is negative, so perPixel comes out
        // positive.
        double perPixel = -right.dx / 384;
        // (5, -3) lands on the top right corner, 960 pixels right and 540 up (y counts up from the bottom).
        var corner = OnMap("input/drag", new { fromX = 0.5, fromY = 0.5, toX = 5, toY = -3 });
        // toX 5 clamps to the right edge, 0.5 × 1920 = 960 pixels from the centre, so dx ≈ −960 ×
        // perPixel within 4 m.
        Assert.InRange(corner.dx, -960 * perPixel - 4, -960 * perPixel + 4);
        // toY −3 clamps to the top edge, 0.5 × 1080 = 540 pixels from the centre, and dz falls the
        // same way dx does.
        Assert.InRange(corner.dz, -540 * perPixel - 4, -540 * perPixel + 4);
    });

    private static (int width, int height) JpegSize(string path)
    {
        var b = File.ReadAllBytes(path);
        // The file must begin with the start-of-image marker and end with the end-of-image marker.
        Assert.True(b[0] == 0xFF && b[1] == 0xD8 && b[^2] == 0xFF && b[^1] == 0xD9, "not a JPEG");
        // Each segment is a two-byte marker followed by a big-endian length that counts its own
        // two bytes, so i jumps 2 + length to the next marker.
        for (var i = 2; i + 8 < b.Length; i += 2 + (b[i + 2] << 8 | b[i + 3]))
            if (b[i + 1] == 0xC0) return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        throw new Xunit.Sdk.XunitException("no frame header");
    }

    [Fact]
    public void Capture_SavesScaledOrFullJpegs_KeepingTheNewest30()
    {
        // By default the shot is scaled to 1280×720 from the 1920×1080 screen.
        var shot = _host.Call("screen/capture");
        Assert.True(Ok(shot), shot.ToString());
        var folder = Path.GetDirectoryName((string)shot["path"])!;
        Assert.EndsWith(Path.Combine("BepInEx", "ValAgentBridge", "screenshots"), folder);
        Assert.Equal((1280, 720), JpegSize((string)shot["path"]));
        Assert.Equal((1920, 1080), ((int)shot["screenWidth"], (int)shot["screenHeight"]));

        // 31 fake shots push the total past 30 even with no real ones. After one capture only the
        // newest 30 remain, so old[0] must be gone and the new shot kept.
        var old = Enumerable.Range(1, 31).Select(i => Path.Combine(folder, $"shot-19990101-000000-{i:000}.jpg")).ToList();
        try
        {
            old.ForEach(f => File.WriteAllText(f, "old"));
            // maxWidth 0 turns scaling off and gives the full screen size.
            var full = _host.Call("screen/capture", new { maxWidth = 0 });
            Assert.Equal((1920, 1080), ((int)full["width"], (int)full["height"]));
            Assert.Equal((1920, 1080), JpegSize((string)full["path"]));
            var kept = Directory.GetFiles(folder, "shot-*.jpg");
            Assert.Equal(30, kept.Length);
            Assert.Contains((string)full["path"], kept);
            Assert.False(File.Exists(old[0]));
        }
        finally { old.ForEach(File.Delete); }
    }
}
