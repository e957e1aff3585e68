/*
 * Exposes the game console as two tools: one runs a single command and returns the lines captured
 * while it ran, the other sets devcommands to a requested state. Both hand their work to
 * MainThreadDispatcher.RunTool and do every game read and write inside that delegate. RunCommand
 * looks up the command's first word in the game's private command table to find out whether it is
 * a cheat. When it is a cheat and devcommands is off, it sets Terminal.m_cheat for that one call
 * and restores it afterwards. SetDevcommands compares Terminal.m_cheat with the request and sends
 * the toggling devcommands command only when they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Lib.GAB.Tools;
using Newtonsoft.Json;

namespace ValAgentBridge.Tools
{
    /// <summary>
    /// The game console as tools: running a command and switching devcommands.
    /// Cheat commands only run while devcommands is on, or for a single command
    /// when allowCheats is set.
    /// </summary>
    public class TerminalTools
    {
        /// <summary>
        /// Reference to Terminal's private static commands dictionary. It is read through
        /// Commands() on each call, so lookups see whatever is registered at that moment.
        /// </summary>
        private static readonly AccessTools.FieldRef<Dictionary<string, Terminal.ConsoleCommand>> Commands =
            AccessTools.StaticFieldRefAccess<Dictionary<string, Terminal.ConsoleCommand>>(
                AccessTools.Field(typeof(Terminal), "commands"));

        [Tool("console/run_command", Description =
            "Run a Valheim console command (e.g. 'spawn Boar 1 1', 'tod 0.5') and return what the " +
            "console printed. Cheat commands (spawn, heal, god...) only run with allowCheats=true, " +
            "which turns devcommands on just for that command; the game then marks the character as " +
            "having used cheats (no achievements). If devcommands is already on (e.g. turned on by a " +
            "mod), cheat commands run like any other; the answer's cheatsOn says so.")]
        public object RunCommand(
            [ToolParameter(Description = "The console command to execute")] string command,
            [ToolParameter(Description = "Allow a cheat command to run even though devcommands is off (marks the character as cheated)")] bool allowCheats = false)
        {
            // Blank input is refused before any dispatch, with the same success/error/output shape
            // as the other failures.
            if (string.IsNullOrWhiteSpace(command))
            {
                return new { success = false, error = "command is required", output = new List<string>() };
            }

            return MainThreadDispatcher.RunTool(() =>
            {
                if (Console.instance == null)
                {
                    return new { success = false, error = "The console isn't available (still loading?)", output = new List<string>() };
                }

                // Only the first space-separated word is looked up. For example, "  Spawn Boar 1
                // 1" trims to "Spawn Boar 1 1", splits to "Spawn" and becomes "spawn". Any other
                // whitespace, such as a tab, stays part of the word.
                string name = command.Trim().Split(' ')[0].ToLowerInvariant();
                // devcommands toggles, so running it here would flip the state blindly; setting it
                // goes through SetDevcommands, which compares first.
                if (name == "devcommands")
                {
                    return new
                    {
                        success = false,
                        error = "devcommands switches cheats on or off depending on how they are now. " +
                                "Use console/set_devcommands with on=true or on=false instead.",
                        output = new List<string>()
                    };
                }

                if (!Commands().TryGetValue(name, out Terminal.ConsoleCommand consoleCommand))
                {
                    return new { success = false, error = $"'{name}' is not a console command", output = new List<string>() };
                }
                bool isCheat = consoleCommand.IsCheat;
                bool cheatsAlready = Console.instance.IsCheatsEnabled();
                // The switch is touched only when the command is a cheat and cheats are not
                // already enabled. With devcommands on, a cheat runs like any other command.
                bool usingCheatPath = isCheat && !cheatsAlready;
                if (usingCheatPath && !allowCheats)
                {
                    return new
                    {
                        success = false,
                        error = $"'{name}' is a cheat command and devcommands is off. Run it with " +
                                "allowCheats=true (marks this character as having used cheats), or " +
                                "use player/give_item for items.",
                        output = new List<string>()
                    };
                }

                // The old value is saved before it changes so the finally block can restore
                // exactly that value, not simply false.
                bool cheatWas = Terminal.m_cheat;
                if (usingCheatPath)
                {
                    // Cheats are switched on only for this one command. The finally block below
                    // puts the switch back as it was even if the command throws.
                    Terminal.m_cheat = true;
                }
                List<string> output;
                try
                {
                    output = Recorder.CaptureConsole(() =>
                    {
                        // The whole command string is passed, not just the looked-up name, so the
                        // arguments reach the game.
                        Console.instance.TryRunCommand(command, false, true);
                    });
                }
                finally
                {
                    if (usingCheatPath)
                    {
                        Terminal.m_cheat = cheatWas;
                    }
                }

                // Success is judged from the captured text: any line containing either refusal
                // phrase, in any case, marks the command as refused. Empty output counts as ran.
                bool ran = !output.Any(l =>
                    l.IndexOf("is not valid in the current context", StringComparison.OrdinalIgnoreCase) >= 0
                    || l.IndexOf("is not a recognized command", StringComparison.OrdinalIgnoreCase) >= 0);
                string note = usingCheatPath ? " (cheats on for this command)" :
                              isCheat ? " (cheat; devcommands already on)" : "";
                ValAgentBridgePlugin.ModLogger.LogInfo($"console/run_command: {command}{note} -> {(ran ? "ran" : "refused")}");
                // cheatsOn holds the state from before the run, so on the cheat path it is false
                // even though cheats were on during the command. The error message is the first
                // captured line, or a generic message when nothing was captured.
                return new {
                    success = ran, command, cheat = isCheat,
                    cheatsOn = cheatsAlready,
                    error = ran ? null : (output.FirstOrDefault() ?? $"'{name}' is not valid in the current context."),
                    output
                };
            }, 15000);
        }

        [Tool("console/set_devcommands", Description =
            "Switch devcommands (the game's cheat commands) to on or off. Unlike typing 'devcommands', " +
            "which flips it, this leaves it alone when it is already as asked. Turning it on lets cheat " +
            "commands run and the game marks the character as having used cheats: only when the owner " +
            "asks. Returns before/after.")]
        public object SetDevcommands(
            [ToolParameter(Description = "true = on, false = off")] bool on)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                if (Console.instance == null)
                {
                    return new { success = false, error = "The console isn't available (still loading?)", before = false, after = false, output = new List<string>() };
                }

                bool before = Terminal.m_cheat;
                List<string> output = new List<string>();
                // devcommands flips the state, so it is sent only on a mismatch. For example,
                // before=false with on=true sends it once, while before=true with on=true sends
                // nothing and output stays empty.
                if (before != on)
                {
                    output = Recorder.CaptureConsole(() =>
                    {
                        Console.instance.TryRunCommand("devcommands", false, true);
                    });
                }

                // The flag is read again rather than assumed, so success is false if the toggle
                // did not take.
                bool after = Terminal.m_cheat;
                ValAgentBridgePlugin.ModLogger.LogInfo($"console/set_devcommands: {before} -> {after}{(before == on ? " (already so)" : "")}");
                return new
                {
                    success = after == on, before, after,
                    cheatsWork = Console.instance.IsCheatsEnabled(),
                    error = after == on ? null : "devcommands did not change (a mod or the server may control it).",
                    output
                };
            }, 15000);
        }
    }
}
