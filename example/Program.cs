// dotnet run --project example [-- --no-gabs]
// Starts the game stand-in with the bridge loaded, connects to the bridge over GABP as GABS
// would, then reads tool calls from stdin: "tool/name {json args}", "tools" or "quit".
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValAgentBridge;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // PlayGabs gets false when --no-gabs is given. A null result means there is no GABP
            // port or token, and Agent then only waits for quit.
            var bridge = Host.PlayGabs(!args.Contains("--no-gabs"));
            var stop = new CancellationTokenSource();
            var client = Task.Run(() => Agent(bridge, stop));
            // The game runs on this thread with the token that Agent cancels in its finally block.
            // Quitting, the end of input and a client error all stop the game.
            Host.RunGame(stop.Token);
            // Once the game loop has returned, the agent thread gets at most two more seconds to
            // finish.
            client.Wait(2000);
        }

        // As GABS again: the agent's side, on its own thread while the game runs on the main one.
        private static async Task Agent(BridgeConfig bridge, CancellationTokenSource stop)
        {
            try
            {
                if (bridge == null)
                {
                    System.Console.Error.WriteLine("No GABP port or token: the bridge stays off. Type quit to end.");
                    // ReadLine gives null at the end of input, which also ends the wait.
                    while (System.Console.ReadLine() is string line && line.Trim() != "quit") { }
                    return;
                }
                // Events the bridge pushes go through the same locked Print as the answers, so one
                // WriteLine is never split by another.
                using var gabp = await Host.ConnectAsync(bridge, e => Print(e));
                System.Console.Error.WriteLine($"Connected to the bridge on 127.0.0.1:{bridge.Port}. Type tool calls (tool/name {{json}}), tools, or quit.");
                while (System.Console.ReadLine() is string line)
                {
                    line = line.Trim();
                    if (line == "quit") break;
                    if (line.Length == 0) continue;
                    if (line == "tools")
                    {
                        var list = await gabp.RequestAsync("tools/list");
                        // A reply without result or tools prints an empty line rather than
                        // throwing.
                        System.Console.WriteLine(string.Join("\n", list["result"]?["tools"]?.Select(t => (string)t["name"]) ?? Enumerable.Empty<string>()));
                        continue;
                    }
                    // The first space parts the name from the JSON. For example, "player/move
                    // {"heading":90}" gives the name player/move. A line with no space sends an
                    // empty arguments object.
                    var space = line.IndexOf(' ');
                    var name = space < 0 ? line : line.Substring(0, space);
                    JObject arguments;
                    try { arguments = space < 0 ? new JObject() : JObject.Parse(line.Substring(space + 1)); }
                    catch (JsonException e) { System.Console.WriteLine("Arguments are not a JSON object: " + e.Message); continue; }
                    var answer = await gabp.RequestAsync("tools/call", new JObject { ["name"] = name, ["arguments"] = arguments });
                    // The reply carries either a result or an error, and whichever is present is
                    // shown.
                    Print(answer["result"] ?? answer["error"]);
                }
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("GABP client: " + e.GetBaseException().Message);
            }
            finally
            {
                stop.Cancel();
            }
        }

        private static readonly object PrintGate = new object();

        private static void Print(JToken token)
        {
            lock (PrintGate) System.Console.WriteLine(token?.ToString(Formatting.Indented));
        }
    }
}
