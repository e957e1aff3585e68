/*
 * Checks the bridge end to end: the start log and tool list, refusal of bad handshakes, start-up
 * from a bridge file or not at all, argument checking on tools, and the log and mod listings. Most
 * tests call tools on the one running host shared by the "host" collection, so they run one after
 * another and see each other's log entries. The start-up tests instead launch a fresh process
 * through RunExample, with the GABS environment variables cleared, so only the given bridge file
 * or arguments decide whether the server starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Example;
using Lib.GAB.Tools;
using Newtonsoft.Json.Linq;
using ValAgentBridge;
using Xunit;

namespace Tests;

// The start, the GABP server behind it, the argument check on every tool, logs and mods.
[Collection("host")]
public class StartTests
{
    private readonly HostFixture _host;
    public StartTests(HostFixture host) => _host = host;

    [Fact]
    public void StartedByGabs_ListensAndListsEveryTool()
    {
        // The high limit keeps the early start lines among the returned entries.
        var log = _host.Call("logs/read", new { filter = "ValAgentBridge", limit = 1000 }).ToString();
        Assert.Contains($"GABP server listening on 127.0.0.1:{_host.Port}", log);
        Assert.Contains("loaded successfully", log);
        var tools = _host.Gabp.RequestAsync("tools/list").Result["result"]!["tools"]!.Select(t => (string)t["name"]).ToList();
        // The count must match exactly, so adding or removing any tool, the example mod's
        // included, breaks this assertion.
        Assert.Equal(51 + 12 + 1, tools.Count);
        Assert.Contains("player/place_piece", tools);
        Assert.Contains("example/greet", tools);
    }

    [Theory]
    [InlineData("session/hello")]
    [InlineData("tools/list")]
    public void WrongTokenOrNoHello_IsRefusedAndClosed(string method)
    {
        // A separate connection, so the server closing it leaves the fixture's shared client
        // usable.
        using var client = GabpClient.ConnectAsync(_host.Port).Result;
        var answer = client.RequestAsync(method, new JObject { ["token"] = "wrong" }).Result;
        Assert.NotNull(answer["error"]);
        // After the error the server must also drop the connection within five seconds.
        Assert.True(client.Closed.Wait(5000));
    }

    [Fact]
    public void BridgeFile_StartsTheServerOnItsPort_AndANullFileFails()
    {
        // GetTempFileName creates the empty file. A free port is taken so the new process can't
        // clash with the shared host.
        var file = Path.GetTempFileName();
        var port = Host.FreePort();
        File.WriteAllText(file, $"{{\"port\":{port},\"token\":\"t\",\"gameId\":\"g\"}}");
        Assert.Contains($"GABP server listening on 127.0.0.1:{port}", RunExample("", file, "listening on"));
        // JSON null parses but yields no settings, so the start must log a failure instead of
        // listening.
        File.WriteAllText(file, "null");
        Assert.Contains("Failed to initialize GABP server", RunExample("", file, "Failed to initialize"));
        File.Delete(file);
    }

    [Fact]
    public void NotLaunchedByGabs_StaysOff()
    {
        var log = RunExample("--no-gabs", null, "Not started by GABS");
        Assert.Contains("Not started by GABS, so the bridge stays off.", log);
        Assert.DoesNotContain("listening", log);
    }

    [Fact]
    public void EveryTool_ChecksItsArguments()
    {
        // The misspelt name must be refused by name, followed by the full list of accepted
        // parameters.
        var unknown = _host.Call("world/find_locations", new { nmae = "x" });
        Assert.False((bool)unknown["success"]);
        Assert.Equal("world/find_locations: unknown argument 'nmae'. It takes: name, max.", (string)unknown["error"]);
        // Upper-case X is accepted as x, so the error still names only what is actually missing.
        var missing = _host.Call("player/teleport", new { X = 1 });
        Assert.Contains("missing 'z'", (string)missing["error"]);
    }

    [Fact]
    public void CheckArgs_MatchesNamesIgnoringCase_AndCountsNullAsNoArguments()
    {
        var info = new ToolInfo
        {
            Name = "a/b",
            Parameters = new List<ToolParameterInfo> { new() { Name = "x", Type = typeof(int), Required = true }, new() { Name = "y", Type = typeof(int) } }
        };
        // Names match ignoring case, so X and Y satisfy x and y and null means no complaint.
        Assert.Null(ToolGuard.CheckArgs(info, JObject.Parse("{\"X\":1,\"Y\":2}")));
        // A null argument object counts as empty, so the required x is reported missing.
        Assert.Equal("a/b: missing 'x'. It takes: x (required), y.", ToolGuard.CheckArgs(info, null));
        // Unknown names come first, in the order given, then the missing ones, all in one message
        // ending with the parameter list.
        Assert.Equal("a/b: unknown arguments 'z', 'w'; missing 'x'. It takes: x (required), y.", ToolGuard.CheckArgs(info, "{\"z\":1,\"w\":2}"));
    }

    [Fact]
    public void LogsAndMods_AreListed()
    {
        var log = _host.Call("logs/read", new { limit = 5 });
        // Entries come oldest first, and 'last' is the newest seq, which callers later pass as
        // 'since'.
        var seqs = log["entries"]!.Select(e => (long)e["seq"]).ToList();
        Assert.Equal(seqs.OrderBy(s => s), seqs);
        Assert.Equal((long)log["last"], seqs.Last());
        var mods = _host.Call("mods/list")["mods"]!.Select(m => (string)m["name"]).ToList();
        // The order is exact, so another mod or a different sort order breaks this.
        Assert.Equal(new[] { "ExampleMod", "ValAgentBridge" }, mods);
    }

    /// <summary>Runs the example as its own process until its log says <paramref name="until"/>; returns the log.</summary>
    private static string RunExample(string args, string bridgeFile, string until)
    {
        // Each run gets its own working folder, deleted afterwards.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = folder,
        };
        // Variables inherited from the test runner could point at the shared host; removing them
        // leaves only bridgeFile to decide.
        foreach (var name in new[] { "GABP_SERVER_PORT", "GABP_TOKEN", "GABS_GAME_ID", "GABS_BRIDGE_PATH" }) start.Environment.Remove(name);
        if (bridgeFile != null) start.Environment["GABS_BRIDGE_PATH"] = bridgeFile;
        var log = new StringBuilder();
        using var process = Process.Start(start)!;
        // Only standard error is kept because the log goes there. Standard output is still drained
        // so a full pipe can't stall the child.
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.OutputDataReceived += (_, e) => { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 30 && !Text(log).Contains(until)) Thread.Sleep(100);
        // A short extra wait keeps lines logged just after the awaited one.
        Thread.Sleep(300);
        process.StandardInput.Close();
        // If the process hasn't exited ten seconds after its input closes, it and its children are
        // killed so the test can't hang.
        if (!process.WaitForExit(10000)) process.Kill(true);
        Directory.Delete(folder, true);
        return Text(log);
    }

    /// <summary>
    /// Locked because the error handler appends from another thread.
    /// </summary>
    private static string Text(StringBuilder log) { lock (log) return log.ToString(); }
}
