// The start: in one process it does what GABS, the game and BepInEx do for the bridge. The
// example's Program and the tests both start the bridge through here.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValAgentBridge;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// As GABS: puts a free loopback port, a token and the game id in the environment, unless
        /// the environment already has them or names a bridge file. Returns where the client
        /// connects (from the environment or the bridge file), or null when nothing says so.
        /// </summary>
        public static BridgeConfig PlayGabs(bool launchedByGabs)
        {
            if (launchedByGabs && string.IsNullOrEmpty(Env("GABS_BRIDGE_PATH")))
            {
                SetIfMissing("GABP_SERVER_PORT", FreePort().ToString());
                SetIfMissing("GABP_TOKEN", Guid.NewGuid().ToString("N"));
                SetIfMissing("GABS_GAME_ID", "valheim");
            }
            if (int.TryParse(Env("GABP_SERVER_PORT"), out var port) && !string.IsNullOrEmpty(Env("GABP_TOKEN")))
                return new BridgeConfig { Port = port, Token = Env("GABP_TOKEN") };
            var path = Env("GABS_BRIDGE_PATH");
            return !string.IsNullOrEmpty(path) && File.Exists(path)
                ? JsonConvert.DeserializeObject<BridgeConfig>(File.ReadAllText(path))
                : null;
        }

        /// <summary>
        /// As BepInEx and the game, on the calling thread, which becomes the game's main thread:
        /// boots the game to its main menu, loads the plug-ins of the bridge and of the example,
        /// and runs the frame loop until stop is cancelled. Log lines go to stderr.
        /// </summary>
        public static void RunGame(CancellationToken stop)
        {
            Paths.BepInExRootPath = Path.GetFullPath("BepInEx");
            BepInEx.Logging.Logger.Listeners.Add(new StderrLog());
            GameBoot.Boot();
            Chainloader.Start(typeof(ValAgentBridgePlugin).Assembly, typeof(ExampleMod).Assembly);
            FrameLoop.Run(stop);
        }

        /// <summary>
        /// As GABS again: connects to the bridge with its token (the port opens on the game's first
        /// frames, so the first tries may be refused) and subscribes to the player/* events.
        /// </summary>
        public static async Task<GabpClient> ConnectAsync(BridgeConfig bridge, Action<JObject> onEvent, TimeSpan? timeout = null)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var gabp = await GabpClient.ConnectAsync(bridge.Port, bridge.Token, timeout);
                    gabp.EventReceived += onEvent;
                    await gabp.RequestAsync("events/subscribe", new JObject { ["channels"] = new JArray("player/*") });
                    return gabp;
                }
                catch (SocketException) when (attempt < 100) { await Task.Delay(200); }
            }
        }

        private static string Env(string name) => Environment.GetEnvironmentVariable(name);

        private static void SetIfMissing(string name, string value)
        {
            if (string.IsNullOrEmpty(Env(name))) Environment.SetEnvironmentVariable(name, value);
        }

        /// <summary>A loopback port that nothing listens on right now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private sealed class StderrLog : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) =>
                System.Console.Error.WriteLine($"[{e.Level}: {e.Source?.SourceName}] {e.Data}");

            public void Dispose() { }
        }
    }
}
