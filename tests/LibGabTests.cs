using System;
using System.Linq;
using System.Threading.Tasks;
using Example;
using Lib.GAB;
using Lib.GAB.Server;
using Lib.GAB.Tools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

// The GABP server replacement (stubs/Lib.GAB): argument binding and the protocol rules.
public class LibGabTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    public class Sample
    {
        [Tool("t/add", Description = "a + b")]
        public object Add(int a, [ToolParameter(Description = "second")] int b = 10) => a + b;

        [Tool("t/kind")]
        public object Kind(object value) => value.GetType().Name + ":" + value;

        [Tool("t/sum")]
        public async Task<int> Sum(int[] xs) { await Task.Yield(); return xs.Sum(); }
    }

    private static ToolRegistry Registry()
    {
        var registry = new ToolRegistry();
        registry.RegisterToolsFromInstance(new Sample());
        return registry;
    }

    [Fact]
    public async Task Binding_MatchesNamesIgnoringCaseAndFillsDefaults()
    {
        var r = Registry();
        Assert.Equal(3, await r.CallToolAsync("t/add", new JObject { ["A"] = 1, ["b"] = 2 }));
        Assert.Equal(11, await r.CallToolAsync("t/add", new JObject { ["a"] = 1 }));
        Assert.Equal(15, await r.CallToolAsync("t/add", "{\"a\":5}"));
        var b = r.GetTools().Single(t => t.Name == "t/add").Parameters[1];
        Assert.False(b.Required);
        Assert.Equal(10, b.DefaultValue);
        Assert.Equal("second", b.Description);
    }

    [Fact]
    public async Task Binding_MissingRequiredArgumentIsAnError()
    {
        var e = await Assert.ThrowsAnyAsync<ArgumentException>(() => Registry().CallToolAsync("t/add", null));
        Assert.Contains("'a'", e.Message);
    }

    [Fact]
    public async Task Binding_ConvertsObjectStringAndArrayArguments()
    {
        var r = Registry();
        Assert.StartsWith("JObject:", (string)await r.CallToolAsync("t/kind", JObject.Parse("{\"value\":{\"x\":1}}")));
        Assert.StartsWith("JArray:", (string)await r.CallToolAsync("t/kind", JObject.Parse("{\"value\":[1]}")));
        Assert.Equal("String:hi", await r.CallToolAsync("t/kind", new JObject { ["value"] = "hi" }));
        Assert.Equal(6, await r.CallToolAsync("t/sum", JObject.Parse("{\"xs\":[1,2,3]}")));
    }

    private static GabpServer StartServer()
    {
        var server = Gabp.CreateServerWithExternalConfig("Game", "1.0", Host.FreePort(), "secret", "game-1");
        ((ToolRegistry)server.Tools).RegisterToolsFromInstance(new Sample());
        server.Events.RegisterChannel("player/death", "deaths");
        server.StartAsync().Wait(Wait);
        return server;
    }

    [Fact]
    public async Task Hello_WithTheTokenIsWelcomedAndToolsAnswer()
    {
        using var server = StartServer();
        using var client = await GabpClient.ConnectAsync(server.Port, timeout: Wait);
        var hello = await client.RequestAsync("session/hello", new JObject { ["token"] = "secret" });
        Assert.Equal("response", (string)hello["type"]);
        Assert.Equal("Game", (string)hello["result"]["name"]);
        Assert.Contains("tools/call", hello["result"]["methods"].Values<string>());
        Assert.Equal("player/death", (string)hello["result"]["channels"][0]["name"]);
        Assert.Equal(7, (int)await client.CallToolAsync("t/add", new JObject { ["a"] = 5, ["b"] = 2 }));
        var list = await client.RequestAsync("tools/list");
        Assert.Equal("integer", (string)list["result"]["tools"].Single(t => (string)t["name"] == "t/add")["parameters"][0]["type"]);
    }

    [Theory]
    [InlineData("session/hello", "wrong")]
    [InlineData("tools/list", "secret")]
    public async Task Hello_WrongTokenOrRequestFirstIsRefusedAndClosed(string method, string token)
    {
        using var server = StartServer();
        using var client = await GabpClient.ConnectAsync(server.Port, timeout: Wait);
        var answer = await client.RequestAsync(method, new JObject { ["token"] = token });
        Assert.NotNull(answer["error"]?["message"]);
        Assert.Null(answer["result"]);
        await client.Closed.WaitAsync(Wait);
        await Assert.ThrowsAsync<System.IO.IOException>(() => client.RequestAsync("tools/list"));
    }

    [Fact]
    public async Task ToolsCall_UnknownToolOrFailingArgumentsIsAnErrorResponse()
    {
        using var server = StartServer();
        using var client = await GabpClient.ConnectAsync(server.Port, "secret", Wait);
        var unknown = await client.RequestAsync("tools/call", new JObject { ["name"] = "t/nope" });
        Assert.Contains("t/nope", (string)unknown["error"]["message"]);
        var missing = await client.RequestAsync("tools/call", new JObject { ["name"] = "t/add", ["arguments"] = new JObject() });
        Assert.Contains("'a'", (string)missing["error"]["message"]);
    }

    [Fact]
    public async Task Events_SubscribedChannelArrivesWithPayload()
    {
        using var server = StartServer();
        using var client = await GabpClient.ConnectAsync(server.Port, "secret", Wait);
        var got = new TaskCompletionSource<JObject>();
        client.EventReceived += e => got.TrySetResult(e);
        await client.RequestAsync("events/subscribe", new JObject { ["channels"] = new JArray("player/death") });
        await server.Events.EmitEventAsync("player/other", new { hp = 5 });
        await server.Events.EmitEventAsync("player/death", new { hp = 0 });
        var ev = await got.Task.WaitAsync(Wait);
        Assert.Equal("player/death", (string)ev["channel"]);
        Assert.Equal(0, (int)ev["payload"]["hp"]);
        Assert.True((long)ev["seq"] > 0);
    }
}
