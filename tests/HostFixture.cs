using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Example;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

// Starts the host once through the example's own start code (GABS, BepInEx and the game on a
// thread of its own that becomes the game's main thread), enters the world once, and calls
// tools over GABP as the example does.
public sealed class HostFixture : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    public GabpClient Gabp { get; }
    public int Port { get; }
    public string Token { get; }
    public ConcurrentQueue<JObject> Events { get; } = new();

    public HostFixture()
    {
        var bridge = Host.PlayGabs(true);
        Port = bridge.Port;
        Token = bridge.Token;
        new Thread(() => Host.RunGame(_stop.Token)) { IsBackground = true, Name = "game" }.Start();
        Gabp = Host.ConnectAsync(bridge, Events.Enqueue, TimeSpan.FromSeconds(90)).GetAwaiter().GetResult();
        WaitPhase("main_menu");
        Call("ui/click", new { label = "Start" });
        WaitPhase("in_world");
    }

    public static bool Ok(JObject answer) => (bool)answer["success"];

    public void Remove(params int[] ids) => Call("world/remove_objects", new { ids });

    /// <summary>A tool's result; a GABP error answer throws.</summary>
    public JObject Call(string tool, object args = null) =>
        (JObject)Gabp.CallToolAsync(tool, args as JObject ?? (args == null ? new JObject() : JObject.FromObject(args))).GetAwaiter().GetResult();

    /// <summary>Calls the tool until check holds, for at most seconds; returns the last answer.</summary>
    public JObject Until(string tool, object args, Func<JObject, bool> check, double seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var answer = Call(tool, args);
            if (check(answer) || clock.Elapsed.TotalSeconds > seconds) return answer;
            Thread.Sleep(100);
        }
    }

    public JObject WaitPhase(string phase, double seconds = 30)
    {
        var status = Until("world/status", null, s => (string)s["phase"] == phase, seconds);
        Assert.Equal(phase, (string)status["phase"]);
        return status;
    }

    /// <summary>The first object whose prefab name contains the text, nearest the player.</summary>
    public int Nearby(string name, float radius = 60) =>
        (int)Call("player/find_nearby_prefabs", new { name, radius })["objects"]!.First()["instanceId"]!;

    /// <summary>Puts the player back at the spawn point, facing north, with no menu open.</summary>
    public void AtSpawn(float x = 0, float z = 0, float heading = 0)
    {
        WaitPhase("in_world");
        var moved = Until("player/teleport", new { x, z, force = true }, r => (bool)r["success"], 10);
        Assert.True((bool)moved["success"], moved.ToString());
        Assert.True((bool)Call("player/look_direction", new { heading, force = true })["success"]);
    }

    /// <summary>Takes every item with that token out of the player's inventory.</summary>
    public void TakeAll(string token) =>
        Call("debug/call_method", new { target = "Player.m_localPlayer.m_inventory", method = "RemoveItem", args = $"[\"{token}\", 100000]" });

    public void Dispose()
    {
        _stop.Cancel();
        Gabp.Dispose();
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
