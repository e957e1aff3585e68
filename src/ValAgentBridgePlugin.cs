/*
 * A BepInEx plugin that starts a GABP server only when the game was launched by GABS, and exposes
 * Valheim tool sets and player event channels to the connected client. Start reads the port, token
 * and game id from environment variables or a bridge file. It then creates the server, registers
 * every tool set and event channel, installs the optional Harmony patches, and starts listening
 * without waiting. Update forwards each frame to PlayerEvents only once that setup has finished,
 * and OnDestroy stops and disposes the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Lib.GAB;
using Lib.GAB.Server;
using Lib.GAB.Tools;
using HarmonyLib;
using Newtonsoft.Json;
using ValAgentBridge.Tools;

namespace ValAgentBridge
{
    [BepInPlugin("TeldeNor.ValAgentBridge", "ValAgentBridge", "1.8.2")]
    public class ValAgentBridgePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static, so the static Optional helper can log through it; it is created when the class
        /// is first used, before Start runs.
        /// </summary>
        public static readonly BepInEx.Logging.ManualLogSource ModLogger = BepInEx.Logging.Logger.CreateLogSource("ValAgentBridge");
        private const string ModName = "ValAgentBridge";
        private const string ModVersion = "1.8.2";
        private const string Author = "TeldeNor";
        private const string ModGUID = "TeldeNor.ValAgentBridge";

        /// <summary>
        /// Assigned only after all tool sets and mod commands are registered, so it stays null if
        /// Start returned early or setup threw before that point.
        /// </summary>
        public static IToolRegistry Tools { get; private set; }

        private GabpServer _server;
        private Harmony _harmony;
        /// <summary>
        /// Set only after tools, channels and event patches are in place, so Update never ticks
        /// PlayerEvents when the bridge is off or setup threw earlier.
        /// </summary>
        private bool _bridgeUp;

        public void Start()
        {
            ModLogger.LogInfo($"{ModName} v{ModVersion} is loading...");
            // Either variable alone is enough to pass this check. ReadBridgeConfig decides which
            // source actually supplies the config, so a port without a token falls through to the
            // bridge file and throws if there is none.
            var envPort = Environment.GetEnvironmentVariable("GABP_SERVER_PORT");
            var bridgePath = Environment.GetEnvironmentVariable("GABS_BRIDGE_PATH");
            if (string.IsNullOrEmpty(envPort) && string.IsNullOrEmpty(bridgePath))
            {
                // Not launched by GABS: stay inert rather than opening a port
                // nobody was told about.
                ModLogger.LogInfo("Not started by GABS, so the bridge stays off.");
                return;
            }

            try
            {
                // Created before anything else because both Recorder and PlayerEvents patch
                // through this one instance.
                _harmony = new Harmony(ModGUID);
                // Runs before the config is read, so these patches stay installed even when
                // reading the config later throws.
                Optional("Log and message recording", () => Recorder.Install(_harmony));

                // Throws when neither source is usable; the outer catch then logs it, no server
                // exists and _bridgeUp stays false.
                BridgeConfig bridgeConfig = ReadBridgeConfig();
                ModLogger.LogInfo($"GABP config loaded - GameId: {bridgeConfig.GameId}, Port: {bridgeConfig.Port}");

                _server = Gabp.CreateServerWithExternalConfig(
                    "Valheim",
                    ModVersion,
                    bridgeConfig.Port,
                    bridgeConfig.Token,
                    bridgeConfig.GameId);

                // Every tool is registered through ToolGuard, which checks the
                // arguments of each call before the tool runs.
                ToolGuard.RegisterChecked(_server.Tools, new PlayerTools());
                ToolGuard.RegisterChecked(_server.Tools, new ZNetSceneTools());
                ToolGuard.RegisterChecked(_server.Tools, new TerminalTools());
                ToolGuard.RegisterChecked(_server.Tools, new WorldTools());
                ToolGuard.RegisterChecked(_server.Tools, new ModTools());
                ToolGuard.RegisterChecked(_server.Tools, new SceneTools());
                ToolGuard.RegisterChecked(_server.Tools, new ScreenTools());
                ToolGuard.RegisterChecked(_server.Tools, new LogTools());
                ToolGuard.RegisterChecked(_server.Tools, new UiTools());
                ToolGuard.RegisterChecked(_server.Tools, new TimeTools());
                ToolGuard.RegisterChecked(_server.Tools, new EditTools());
                ToolGuard.RegisterChecked(_server.Tools, new WatchTools());
                ToolGuard.RegisterChecked(_server.Tools, new TestTools());
                ToolGuard.RegisterChecked(_server.Tools, new ItemTools());
                ToolGuard.RegisterChecked(_server.Tools, new ControlTools());
                ToolGuard.RegisterChecked(_server.Tools, new InputTools());
                ToolGuard.RegisterChecked(_server.Tools, new ObjectTools());

                // A failure here is only a warning, and the built-in tool sets registered above
                // stay available.
                Optional("Commands from other mods", () => ModCommands.RegisterAll(_server.Tools));

                Tools = _server.Tools;

                // Registered before PlayerEvents.Install, which receives the same Events object.
                _server.Events.RegisterChannel("player/death", "Player death events");
                _server.Events.RegisterChannel("player/health_changed", "Player health change events");
                Optional("Player events", () => PlayerEvents.Install(_harmony, _server.Events));

                _bridgeUp = true;

                MainThreadDispatcher.Init();
                // The discards exist only to run the Instance getters, so both managers are
                // created now during Start.
                _ = NavigationManager.Instance;
                _ = MovementManager.Instance;

                // Not awaited, so Start returns at once and the continuation logs the outcome
                // later. _bridgeUp is already true even if the server then fails to start.
                _server.StartAsync().ContinueWith(task =>
                {
                    if (task.IsFaulted)
                        ModLogger.LogError($"GABP server failed to start: {task.Exception?.InnerException?.Message}");
                    else
                    {
                        ModLogger.LogInfo($"GABP server listening on 127.0.0.1:{_server.Port}");
                        ModLogger.LogInfo($"{ModName} loaded successfully!");
                    }
                });
            }
            catch (Exception ex)
            {
                // Steps that finished before the throw, such as installed patches, are not undone.
                ModLogger.LogError($"Failed to initialize GABP server: {ex.Message}");
                ModLogger.LogError($"Stack trace: {ex.StackTrace}");
            }
        }

        // Runs a step the bridge can do without: a failure is logged as a
        // warning and the bridge goes on.
        private static void Optional(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                // Unwraps nested exceptions to the root one, so the warning names the real cause
                // rather than a wrapper.
                var inner = e.GetBaseException();
                ModLogger.LogWarning(what + " unavailable (" + inner.GetType().Name + ": " + inner.Message + "); the bridge runs without it.");
            }
        }

        private BridgeConfig ReadBridgeConfig()
        {
            var gameId = Environment.GetEnvironmentVariable("GABS_GAME_ID");

            // Try environment variables first (highest priority)
            var envPort = Environment.GetEnvironmentVariable("GABP_SERVER_PORT");
            var envToken = Environment.GetEnvironmentVariable("GABP_TOKEN");
            // The environment wins only if the port and token are both set and the port parses; a
            // port of "abc" falls back to the bridge file.
            if (!string.IsNullOrEmpty(envPort) && !string.IsNullOrEmpty(envToken) && int.TryParse(envPort, out int port))
            {
                ModLogger.LogInfo("Config loaded from environment variables");
                // The "valheim" default applies only on this path; the file path takes GameId from
                // the JSON as written.
                return new BridgeConfig { Port = port, Token = envToken, GameId = gameId ?? "valheim" };
            }

            // Fall back to the bridge file
            var bridgePath = Environment.GetEnvironmentVariable("GABS_BRIDGE_PATH");
            if (!string.IsNullOrEmpty(bridgePath) && File.Exists(bridgePath))
            {
                ModLogger.LogInfo($"Config loaded from bridge file: {bridgePath}");
                var json = File.ReadAllText(bridgePath);
                // DeserializeObject yields null for JSON text "null", which becomes this
                // exception; fields absent from the file keep their defaults.
                return JsonConvert.DeserializeObject<BridgeConfig>(json)
                     ?? throw new Exception("Failed to parse bridge.json");
            }

            throw new Exception("GABP server config not found. Start the game through GABS. Expected: GABP_SERVER_PORT and GABP_TOKEN environment variables, or GABS_BRIDGE_PATH.");
        }

        private void Update()
        {
            if (_bridgeUp)
                PlayerEvents.Tick();
        }

        private void OnDestroy()
        {
            ModLogger.LogInfo($"{ModName} is unloading...");
            // Null when the bridge was never started or the config could not be read.
            if (_server != null)
            {
                try
                {
                    // The stop is started and its result logged by the continuation, while Dispose
                    // follows at once without waiting for it.
                    _server.StopAsync().ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            ModLogger.LogError($"Error stopping GABP server: {task.Exception?.InnerException?.Message}");
                        else
                            ModLogger.LogInfo("GABP server stopped");
                    });
                    _server.Dispose();
                }
                catch (Exception ex)
                {
                    ModLogger.LogError($"Error disposing GABP server: {ex.Message}");
                }
            }
        }
    }
}
