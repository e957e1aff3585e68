/*
 * Runs JSON test scripts against the running game by calling the bridge's other tools through the
 * plugin's tool registry. Run and RunFile turn their input into a JObject and pass it to Execute.
 * Execute optionally clears hostiles, starts a repeating clear timer and switches on player
 * protection, then hands the steps to RunSteps. RunSteps recurses into repeat groups and records
 * every step in one shared RunState, using Call for tool calls, Check for expectations and
 * Substitute/Lookup for ${name.path} variables. Afterwards Execute undoes its setup, gathers the
 * log lines, messages and events recorded since the steps began, writes the full report to disk,
 * and then shrinks the reply with Group, SummariseEvents and Shorten; WaitUntil reuses Call and
 * Check for a polling loop outside any script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Lib.GAB.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValAgentBridge.Tools
{
    /// <summary>
    /// Runs short test scripts against the running game: plain JSON files listing steps
    /// that call tools, wait, wait for a condition, and check what came back. The scripts
    /// are stored in BepInEx\ValAgentBridge\tests, so steps can be repeated with a different
    /// tool, argument, expectation or amount of waiting without writing code, and the point
    /// where one goes wrong is easy to see.
    ///
    /// A script looks like this:
    /// {
    ///   "name": "place-and-break",
    ///   "clearHostiles": 50,                      // optional: remove hostiles within 50 m, 0 to skip
    ///   "keepClear": 50,                          // optional: keep removing hostiles within 50 m every 10 s until the run ends
    ///   "steps": [
    ///     { "call": "player/get_info",    "expect": [ { "path": "health", "greaterThan": 10 } ] },
    ///     { "call": "player/teleport_to", "args": { "location": "near_structure" } },
    ///     { "wait": 1 },
    ///     { "waitUntil": "in_world" },              // or a full tool call + checks, or "main_menu"
    ///     { "screenshot": true },
    ///     { "note": "free text, shows up in the report" }
    ///   ]
    /// }
    ///
    /// Steps: "call" tool name (with optional "args"), "wait" seconds, "waitUntil"
    /// ("in_world" / "main_menu" / a tool call plus "until" checks and "timeout"),
    /// "screenshot", "note", or "repeat" N with "steps" inside. Any step may also have
    /// "optional": true (a failure is reported but the run continues and still passes),
    /// "report": true (included in the report even when the step failed, e.g. a timing
    /// probe), and checks of its own:
    /// "expect": [ { "path": "health", "equals": 100, "notEquals": 0, "contains": "wood",
    ///               "greaterThan": 10, "lessThan": 200, "exists": true } ]
    /// Paths are JSON paths into the result: "health", "hits[0].id", or "" for the whole result.
    /// "saveAs": "name" stores a step's result for later steps as ${name.path}
    /// inside "args" or "expect". Strings work in args too: "${name}.123".
    ///
    /// A step result over 200,000 characters is cut in the saved report (the beginning is
    /// kept with "truncated": true); the reply cuts step results further, to 600 characters
    /// in the summary and 3000 in full detail.
    /// </summary>
    public class TestTools
    {
        /// <summary>
        /// Cap on executed steps across the whole run, nested repeats included; it is checked
        /// before every step, so 1000 rounds of a 20-step group stop with a failure once 10000
        /// steps have run.
        /// </summary>
        private const int MaxStepsPerRun = 10000;
        /// <summary>
        /// Step results whose compact JSON is longer than this are replaced by a truncated object
        /// even in the saved report file.
        /// </summary>
        private const int FileMax = 200000;

        /// <summary>
        /// Resolved on every access from the BepInEx root; ListFiles creates the folder, but
        /// RunFile only reads from it.
        /// </summary>
        private static string TestsFolder => Path.Combine(BepInEx.Paths.BepInExRootPath, "ValAgentBridge", "tests");
        /// <summary>
        /// Created only when Execute writes a report, so ListFiles checks that it exists before
        /// reading it.
        /// </summary>
        private static string ResultsFolder => Path.Combine(BepInEx.Paths.BepInExRootPath, "ValAgentBridge", "test-results");

        /// <summary>
        /// Group 1 is the variable name and group 2 an optional path that must begin with a dot and
        /// runs to the closing brace: "${hit.hits[0].id}" gives "hit" and ".hits[0].id".
        /// </summary>
        private static readonly Regex VarPattern = new Regex(@"\$\{([A-Za-z_][A-Za-z0-9_]*)((?:\.[^}]+)?)\}");

        /// <summary>
        /// Run accepts the script as a JObject, as JSON text, or as any other object that
        /// serialises to a JSON object; the actual work happens in Execute.
        /// </summary>
        [Tool("test/run", Description = "Run a test script given as JSON: {\"name\":..., \"steps\":[...]}. Steps: " +
                          "{\"call\":\"tool/name\",\"args\":{}}, {\"wait\":seconds}, " +
                          "{\"waitUntil\":{\"call\":...,\"args\":{}},\"until\":[checks],\"timeout\":60} " +
                          "(or {\"waitUntil\":\"in_world\"} / \"main_menu\"), {\"screenshot\":true}, " +
                          "{\"note\":\"text\"}, {\"repeat\":N,\"steps\":[...],\"as\":\"round\"}; any step may add " +
                          "\"optional\": true (a failure is reported but the run goes on and still passes), " +
                          "\"report\": true (shown in the summary), and " +
                          "\"expect\":[{\"path\":\"health\",\"greaterThan\":10}] and \"saveAs\":\"name\" " +
                          "(use ${name.path} in later args). " +
                          "Returns pass/fail with the failed steps (detail \"full\": every step) plus a summary of warnings, " +
                          "errors, on-screen messages and events from the run (repeats counted, full detail in reportFile); " +
                          "a failing step gets a screenshot (top-level \"screenshotOnFail\": false turns that off). " +
                          "Top-level \"clearHostiles\": 50 removes hostile creatures within 50 m first " +
                          "and \"keepClear\": 50 keeps doing so every 10 s; \"protect\": true keeps the " +
                          "player from taking damage or being noticed by creatures during the run, then restores.")]
        public object Run(
            [ToolParameter(Description = "The script: a JSON object, or the same as a JSON string")] object script,
            [ToolParameter(Description = "summary (default: failed steps, messages, events) or full (every step); the saved report always has everything")] string detail = "")
        {
            JObject parsed;
            try
            {
                // A JObject is used as is, a string is parsed, and anything else is serialised and
                // then parsed; input that is not a JSON object, such as an array, fails to parse
                // and is reported below.
                parsed = script as JObject ?? JObject.Parse(script as string ?? JToken.FromObject(script).ToString());
            }
            catch (Exception e)
            {
                return new { success = false, error = "Script is not valid JSON: " + e.Message };
            }

            // "inline" is the report name only when the script has no "name" of its own.
            return Execute(parsed, "inline", detail);
        }

        [Tool("test/run_file", Description = "Run a saved test script from BepInEx\\ValAgentBridge\\tests (name with or without .json), " +
                               "or from a full path. The scripts that come with the bridge (enter-world, quick-check, " +
                               "inventory-items-console, world-controls) work in any profile.")]
        public object RunFile([ToolParameter(Description = "File name in the tests folder, or a full path")] string name,
            [ToolParameter(Description = "summary (default: failed steps, messages, events) or full (every step); the saved report always has everything")] string detail = "")
        {
            // Appends ".json" unless it is already there, ignoring case, so "quick-check" and
            // "quick-check.JSON" both work.
            var file = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? name : name + ".json";
            // A rooted path is used exactly as given, without the ".json" added above.
            var path = Path.IsPathRooted(name) ? name : Path.Combine(TestsFolder, file);

            string text;
            // A file in the tests folder wins over a bundled copy of the same name; bundled
            // scripts are only looked up for names that are not full paths.
            if (File.Exists(path))
                text = File.ReadAllText(path);
            else if (!Path.IsPathRooted(name) && BuiltIn(file) is string bundled)
                text = bundled;
            else
                return new { success = false, error = "No test file at " + path + ". Use test/list_files." };

            JObject parsed;
            try
            {
                parsed = JObject.Parse(text);
            }
            catch (Exception e)
            {
                // Names the file that failed to parse, not the full path.
                return new { success = false, error = Path.GetFileName(path) + " is not valid JSON: " + e.Message };
            }

            // A file without a "name" field is reported under its file name without the extension.
            return Execute(parsed, Path.GetFileNameWithoutExtension(path), detail);
        }

        [Tool("test/wait_until", Description = "Wait inside the game until a tool's answer passes checks, without writing a test script: " +
                                 "calls the tool every few seconds until every check holds or the timeout runs out (e.g. call " +
                                 "perf/status, until [{\"path\":\"secondsCounted\",\"greaterThan\":60}]). Checks work as in " +
                                 "test scripts (equals / notEquals / contains / greaterThan / lessThan / exists). call " +
                                 "\"in_world\" or \"main_menu\" waits for that world/status phase. " +
                                 "Give GABS a timeout longer than this one.")]
        public object WaitUntil(
            [ToolParameter(Description = "The tool to ask (e.g. perf/status), or \"in_world\" / \"main_menu\"")] string call,
            [ToolParameter(Description = "Checks on its answer: [{\"path\":\"done\",\"equals\":true}] (one check object, or the same as a JSON string, also works); leave out for a phase")] object until = null,
            [ToolParameter(Description = "Arguments for the tool (optional)")] object args = null,
            [ToolParameter(Description = "Seconds to wait at most (default 60, up to 1800)")] double timeout = 60,
            [ToolParameter(Description = "Seconds between calls (default 2)")] double every = 2)
        {
            JToken checks;
            JToken toolArgs;
            try
            {
                // Both inputs go through AsToken, so blank strings count as missing and JSON text
                // is parsed here, before the first tool call.
                checks = AsToken(until);
                toolArgs = AsToken(args);
            }
            catch (Exception e)
            {
                return new { success = false, error = "until or args is not valid JSON: " + e.Message };
            }

            // The phase shortcuts (this one also accepts "loading") replace any given until with a
            // single check that world/status reports that phase.
            if (call == "in_world" || call == "main_menu" || call == "loading")
            {
                checks = new JArray(new JObject { ["path"] = "phase", ["equals"] = call });
                call = "world/status";
            }
            else if (checks == null)
            {
                // Without this guard, Check would see no checks, return no problems, and the first
                // answer would count as met.
                return new { success = false, error = "until needs at least one check, e.g. [{\"path\":\"done\",\"equals\":true}]." };
            }

            // timeout is kept to 1..1800 s and every to 0.2..60 s; a timeout of 5000 becomes 1800.
            timeout = Clamp(timeout, 1, 1800);
            every = Clamp(every, 0.2, 60);
            var clock = Stopwatch.StartNew();
            List<string> problems;
            JToken last;
            try
            {
                // The tool is asked at least once, and the checks run before the timeout test, so
                // a pass on the last call still counts; the total can overrun the timeout by one
                // interval plus the call's own time.
                while (true)
                {
                    last = Call(call, toolArgs);
                    problems = Check(last, checks);
                    if (problems.Count == 0)
                        break;
                    if (clock.Elapsed.TotalSeconds >= timeout)
                        break;
                    Thread.Sleep(TimeSpan.FromSeconds(every));
                }
            }
            catch (Exception e)
            {
                // Failures from Call itself (no such tool, a test/ tool, bridge not started) end
                // the wait at once with the innermost exception's message.
                return new { success = false, error = e.GetBaseException().Message };
            }

            var seconds = Math.Round(clock.Elapsed.TotalSeconds, 1);
            // The error quotes the configured timeout, while seconds carries the measured time.
            if (problems.Count > 0)
                return new { success = false, met = false, seconds,
                             error = string.Format("waited {0}s: ", timeout) + string.Join("; ", problems),
                             result = Shorten(last, 3000) };

            return new { success = true, met = true, seconds, result = Shorten(last, 3000) };
        }

        /// <summary>
        /// Converts a tool argument to JSON: null or a blank string gives null, JToken values pass
        /// through, other strings are parsed (and may throw), and other objects are serialised.
        /// </summary>
        private static JToken AsToken(object value)
        {
            if (value == null) return null;
            if (value is JToken t) return t;
            if (value is string s) return s.Trim().Length == 0 ? null : JToken.Parse(s);
            return JToken.FromObject(value);
        }

        /// <summary>A test file that ships with the bridge (BepInEx\ValAgentBridge\tests\&lt;file&gt;) is built in, so test/run_file works in any profile without them.</summary>
        private static string BuiltIn(string file)
        {
            // Looks for a manifest resource named "tests/" plus the file name; when there is none
            // the stream is null, no reader is made, and null tells RunFile that nothing is
            // bundled.
            using (var stream = typeof(TestTools).Assembly.GetManifestResourceStream("tests/" + file))
            using (var reader = stream == null ? null : new StreamReader(stream))
                return reader?.ReadToEnd();
        }

        /// <summary>
        /// Lists the bundled scripts by resource name with the "tests/" prefix removed.
        /// </summary>
        private static IEnumerable<string> BuiltInNames() =>
            typeof(TestTools).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith("tests/")).Select(n => n.Substring("tests/".Length));

        [Tool("test/list_files", Description = "List saved test scripts and the latest result files.")]
        public object ListFiles()
        {
            // Creating the folder first lets the listing work on a fresh profile; result files are
            // listed newest first, ten at most.
            Directory.CreateDirectory(TestsFolder);
            var scripts = Directory.GetFiles(TestsFolder, "*.json").Select(Path.GetFileName).OrderBy(n => n).ToList();
            var resultFiles = Directory.Exists(ResultsFolder)
                ? new DirectoryInfo(ResultsFolder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTime).Take(10).Select(f => f.Name).ToList()
                : new List<string>();
            return new { success = true, folder = TestsFolder, tests = scripts, builtIn = BuiltInNames().OrderBy(n => n).ToList(), latestResults = resultFiles };
        }

        /// <summary>
        /// State shared by every RunSteps call of one run, nested repeats included: vars holds
        /// saveAs results and repeat counters, report collects entries in execution order, and the
        /// counters feed the summary.
        /// </summary>
        private sealed class RunState
        {
            public readonly Dictionary<string, JToken> vars = new Dictionary<string, JToken>();
            public readonly JArray report = new JArray();
            /// <summary>
            /// Holds the result of the latest tool call and is never reset between steps, so a wait
            /// or note step with "expect" or "saveAs" uses the result of an earlier step.
            /// </summary>
            public JToken last;
            public bool stopOnFail;
            public bool screenshotOnFail;
            public int stepsRun, ok, failed, optionalFailed;
            public bool passed = true;
        }

        private static object Execute(JObject script, string fallbackName, string detail)
        {
            // Falls back to "inline" or the file name when the script has no name.
            var name = script.Value<string>("name") ?? fallbackName;
            if (!(script["steps"] is JArray steps) || steps.Count == 0)
                return new { success = false, error = "The script needs a non-empty \"steps\" array." };
            // A detail argument from the caller overrides the script's own "detail"; with neither,
            // it is "summary".
            if (string.IsNullOrWhiteSpace(detail))
                detail = script.Value<string>("detail") ?? "summary";
            detail = detail.Trim().ToLowerInvariant();
            if (detail != "summary" && detail != "full")
                return new { success = false, error = "detail is \"summary\" (failed steps, messages, events) or \"full\" (every step)." };

            // Unless the script says otherwise, a non-optional failure stops the run and takes a
            // screenshot.
            var run = new RunState
            {
                stopOnFail = script.Value<bool?>("stopOnFail") ?? true,
                screenshotOnFail = script.Value<bool?>("screenshotOnFail") ?? true
            };

            // Remove existing hostile creatures before the steps run, and optionally
            // keep the area clear every few seconds for the whole run (for tests where
            // a hostile could otherwise interfere).
            if (script["clearHostiles"] != null)
            {
                var clear = script["clearHostiles"];
                // true means 50 m, false or null means nothing is cleared, and a number is the
                // radius: "clearHostiles": 30 clears within 30 m once, before the first step.
                var radius = clear.Type == JTokenType.Boolean ? (clear.Value<bool>() ? 50 : 0)
                             : clear.Type == JTokenType.Null ? 0 : clear.Value<double>();
                if (radius > 0)
                    Call("world/clear_hostiles", new JObject { ["radius"] = radius });
            }

            Timer cleaner = null;
            int clearedDuringRun = 0;
            var keepClear = script["keepClear"];
            // The cleaner is started when keepClear is present and is not null or false: true, a
            // number, or an object with "radius" and "every".
            if (keepClear != null && keepClear.Type != JTokenType.Null && (keepClear.Type != JTokenType.Boolean || keepClear.Value<bool>()))
            {
                // Radius from an object defaults to 50, true gives 50, and a number is used as it
                // is.
                var radius = keepClear is JObject o ? o.Value<double?>("radius") ?? 50 : keepClear.Type == JTokenType.Boolean ? 50 : keepClear.Value<double>();
                var every = keepClear is JObject o2 ? o2.Value<double?>("every") ?? 10 : 10;
                // Only an object can set the interval; it is kept to 2..600 s, so "every": 1
                // becomes 2.
                every = Clamp(every, 2, 600);
                // The timer first fires one interval after the start, not immediately, and runs on
                // a pool thread; Interlocked keeps the tally correct for the later read, and
                // errors are dropped so that one failed clear does not stop the rest.
                cleaner = new Timer(_ =>
                {
                    try
                    {
                        var removed = Call("world/clear_hostiles", new JObject { ["radius"] = radius });
                        Interlocked.Add(ref clearedDuringRun, removed.Value<int?>("removed") ?? 0);
                    }
                    catch { }
                }, null, TimeSpan.FromSeconds(every), TimeSpan.FromSeconds(every));
            }

            // Keep the player alive and unnoticed, then restore what they had.
            JToken protectBefore = null;
            // Set when protection could not be switched on; it goes into the summary as
            // protectionProblem while the run continues without protection.
            string protectProblem = null;
            // Protection values are passed as the strings "true" and "false", and the tool's
            // "before" answer is kept so that the player's earlier state can be restored
            // afterwards.
            if (script.Value<bool?>("protect") == true)
            {
                var on = Call("player/set_protection", new JObject { ["god"] = "true", ["ghost"] = "true" });
                if (on.Value<bool?>("success") == true) protectBefore = on["before"];
                else
                {
                    protectProblem = "protect: " + (on.Value<string>("error") ?? "could not switch protection on") + " The run went on without it.";
                    ValAgentBridgePlugin.ModLogger.LogWarning("test/run '" + name + "': " + protectProblem);
                }
            }

            // Sequence marks taken before the steps, so the summary only lists warnings, messages
            // and events recorded during this run.
            var logMark = Recorder.LastLogSeq;
            var messageMark = Recorder.LastMessageSeq;
            var eventMark = Recorder.LastEventSeq;
            var clock = Stopwatch.StartNew();
            ValAgentBridgePlugin.ModLogger.LogInfo(string.Format("test/run '{0}': {1} steps", name, steps.Count));

            // The return value is not needed here; the outcome is in run.passed and the counters.
            RunSteps(steps, run, "");

            if (cleaner != null)
                using (var done = new ManualResetEvent(false))
                {
                    // Dispose with a wait handle signals once any callback still running has
                    // finished; waiting up to 5 s lets clearedDuringRun settle before the summary
                    // reads it.
                    cleaner.Dispose(done);
                    done.WaitOne(5000);
                }

            // Restores only when protection was actually switched on, using the god and ghost
            // values from before (bool.ToString gives "True" or "False").
            if (protectBefore != null)
                try
                {
                    Call("player/set_protection", new JObject { ["god"] = protectBefore.Value<bool>("god").ToString(), ["ghost"] = protectBefore.Value<bool>("ghost").ToString() });
                }
                catch (Exception e)
                {
                    ValAgentBridgePlugin.ModLogger.LogWarning("test/run '" + name + "': could not restore protection: " + e.Message);
                }

            // success only means that the run took place; passed is the test verdict.
            var summary = new JObject
            {
                ["success"] = true,
                ["name"] = name,
                ["passed"] = run.passed,
                ["stepsRun"] = run.stepsRun,
                ["stepsOk"] = run.ok,
                ["stepsFailed"] = run.failed,
                ["optionalFailed"] = run.optionalFailed,
                ["stepsInScript"] = steps.Count,
                ["hostilesClearedDuringRun"] = cleaner != null ? (int?)clearedDuringRun : null,
                ["protectionProblem"] = protectProblem,
                ["seconds"] = Math.Round(clock.Elapsed.TotalSeconds, 1),
                ["steps"] = run.report,
                ["warningsAndErrors"] = JToken.FromObject(Recorder.LogSince(logMark, "warning", "", 200)),
                ["messages"] = JToken.FromObject(Recorder.MessagesSince(messageMark, 200)),
                ["events"] = JToken.FromObject(Recorder.EventsSince(eventMark, "", 200))
            };
            string reportPath;
            try
            {
                Directory.CreateDirectory(ResultsFolder);
                // The file is named after the script with unsafe characters replaced, plus the
                // local time to the second, so two runs of the same script within one second write
                // to the same file.
                reportPath = Path.Combine(ResultsFolder, string.Format("{0}-{1:yyyyMMdd-HHmmss}.json", Safe(name), DateTime.Now));
                // Written before the reply is shrunk, so the file keeps the ungrouped lists and
                // step results cut only at FileMax.
                File.WriteAllText(reportPath, summary.ToString(Formatting.Indented));
            }
            catch (Exception e)
            {
                reportPath = "not saved: " + e.Message;
            }
            // From here on only the reply changes: log lines and messages are grouped to at most
            // 15 entries each, and events are condensed.
            summary["warningsAndErrors"] = Group((JArray)summary["warningsAndErrors"], "level", 15);
            summary["messages"] = Group((JArray)summary["messages"], "type", 15);
            summary["events"] = SummariseEvents((JArray)summary["events"]);
            summary["detail"] = detail;
            if (detail == "summary")
            {
                // The summary keeps entries that failed or carry "report": true; repeat header
                // entries are ok and have no report flag, so they are left out. Each entry is
                // cloned before its result is cut to 600 characters, so run.report is not changed.
                var shortSteps = new JArray(run.report.OfType<JObject>()
                    .Where(e => e.Value<bool?>("ok") == false || e.Value<bool?>("report") == true)
                    .Select(e => { var c = (JObject)e.DeepClone(); if (c["result"] != null) c["result"] = Shorten(c["result"], 600); return c; }));
                summary["steps"] = shortSteps;
                summary["stepsNote"] = string.Format("summary: {0} of {1} steps shown (failed, or marked \"report\": true); every step is in reportFile, or run with detail \"full\"", shortSteps.Count, run.report.Count);
            }
            else
            {
                // Full detail keeps every entry, repeat headers included, with results cut to 3000
                // characters.
                summary["steps"] = new JArray(run.report.OfType<JObject>()
                    .Select(e => { var c = (JObject)e.DeepClone(); if (c["result"] != null) c["result"] = Shorten(c["result"], 3000); return c; }));
                summary["stepsNote"] = "step results over 3000 characters are cut here; reportFile has them in full";
            }
            summary["reportFile"] = reportPath;

            ValAgentBridgePlugin.ModLogger.LogInfo(string.Format("test/run '{0}': {1} after {2} step(s), {3} failed, {4} optional failed",
                name, run.passed ? "PASSED" : "FAILED", run.stepsRun, run.failed, run.optionalFailed));
            return summary;
        }

        /// <summary>
        /// Runs one list of steps; returning false unwinds every level of repeats at once. The
        /// prefix builds step ids: step 1 inside round 2 of a repeat at step 3 is "3.2.1".
        /// </summary>
        private static bool RunSteps(JArray steps, RunState run, string prefix)
        {
            for (var i = 0; i < steps.Count; i++)
            {
                // The cap is also checked before repeat steps, although only executed steps raise
                // stepsRun.
                if (run.stepsRun >= MaxStepsPerRun)
                {
                    run.report.Add(new JObject { ["step"] = prefix + (i + 1), ["ok"] = false, ["failures"] = new JArray("stopped: more than " + MaxStepsPerRun + " steps in one run") });
                    run.failed++;
                    run.passed = false;
                    return false;
                }

                // A step that is not a JSON object becomes an empty object and fails below as an
                // unknown step.
                var step = steps[i] as JObject ?? new JObject();
                var id = prefix + (i + 1);

                // repeat: N runs a group of steps N times
                if (step["repeat"] != null)
                {
                    // Fractions are cut toward zero after clamping to 0..1000, so 2.7 gives 2
                    // rounds; 0 runs nothing but still records the header.
                    var times = (int)Clamp(step.Value<double?>("repeat") ?? 0, 0, 1000);
                    var group = step["steps"] as JArray;
                    if (group == null || group.Count == 0)
                    {
                        run.report.Add(new JObject { ["step"] = id, ["ok"] = false, ["failures"] = new JArray("repeat needs a non-empty \"steps\" array") });
                        run.failed++;
                        run.passed = false;
                        if (run.stopOnFail) return false;
                        continue;
                    }

                    var asName = step.Value<string>("as");
                    // The header entry is added before the rounds and counts toward neither
                    // stepsRun nor ok.
                    run.report.Add(new JObject { ["step"] = id, ["repeat"] = times, ["ok"] = true });
                    for (var r = 1; r <= times; r++)
                    {
                        // With "as", the 1-based round number is stored as a variable, so
                        // "${round}" gives 1, 2, 3 in later args.
                        if (!string.IsNullOrEmpty(asName)) run.vars[asName] = r;
                        // A stop inside any round also stops the loop that holds this repeat.
                        if (!RunSteps(group, run, string.Format("{0}.{1}.", id, r))) return false;
                    }
                    continue;
                }

                run.stepsRun++;
                // Top-level steps are numbered with integers, nested ones with string ids such as
                // "3.2.1".
                var entry = new JObject { ["step"] = prefix.Length == 0 ? (JToken)(i + 1) : id };
                if (step["note"] != null) entry["note"] = step["note"];
                if (step.Value<bool?>("report") == true) entry["report"] = true;
                // "continueOnFail" is treated the same as "optional".
                var optional = step.Value<bool?>("optional") == true || step.Value<bool?>("continueOnFail") == true;
                var problems = new List<string>();
                var clock = Stopwatch.StartNew();

                try
                {
                    if (step["call"] != null)
                    {
                        // Args are substituted anew on each run of the step, so every round sees
                        // the current variables.
                        run.last = Call(step.Value<string>("call"), Substitute(step["args"], run.vars));
                        entry["call"] = step["call"];
                        entry["result"] = Shorten(run.last, FileMax);
                        // A tool answer with "success": false is a failure unless "allowFail" is
                        // true; answers that are not objects or have no success field are not
                        // judged here.
                        if (run.last.Type == JTokenType.Object && run.last.Value<bool?>("success") == false
                            && step.Value<bool?>("allowFail") != true)
                            problems.Add("tool failed: " + (run.last.Value<string>("error") ?? "no reason given"));
                    }
                    else if (step["wait"] != null)
                    {
                        // Blocks the calling thread for 0..600 s; larger values are cut to 600.
                        Thread.Sleep(TimeSpan.FromSeconds(Clamp(step.Value<double>("wait"), 0, 600)));
                    }
                    else if (step["waitUntil"] is JObject || step["waitUntil"]?.Type is JTokenType.String)
                    {
                        JObject asked;
                        JToken wanted;
                        if (step["waitUntil"] is JObject spec)
                        {
                            asked = spec;
                            // An "until" on the step itself takes precedence over one inside the
                            // waitUntil object.
                            wanted = Substitute(step["until"] ?? spec["until"], run.vars);
                        }
                        else
                        {
                            asked = new JObject { ["call"] = "world/status" };
                            // Any string works as the phase to wait for, e.g. "loading".
                            wanted = new JArray(new JObject { ["path"] = "phase", ["equals"] = step["waitUntil"] });
                        }

                        // Defaults differ from the WaitUntil tool: polling every 1 s here against
                        // 2 s there, both with a 60 s timeout.
                        var timeout = Clamp(step.Value<double?>("timeout") ?? 60, 1, 1800);
                        var every = Clamp(step.Value<double?>("every") ?? 1, 0.2, 60);
                        var wait = Stopwatch.StartNew();
                        while (true)
                        {
                            run.last = Call(asked.Value<string>("call"), Substitute(asked["args"], run.vars));
                            if (Check(run.last, wanted).Count == 0) break;
                            if (wait.Elapsed.TotalSeconds >= timeout)
                            {
                                // Check runs again only to build the message for the last answer.
                                problems.Add(string.Format("waited {0}s: ", timeout) + string.Join("; ", Check(run.last, wanted)));
                                break;
                            }
                            Thread.Sleep(TimeSpan.FromSeconds(every));
                        }
                        entry["waitedFor"] = asked["call"];
                        entry["result"] = Shorten(run.last, FileMax);
                    }
                    else if (step["screenshot"] != null)
                    {
                        // The capture width defaults to 1280, and the entry records the image path
                        // that the tool returns.
                        var snap = new JObject { ["maxWidth"] = step.Value<int?>("maxWidth") ?? 1280 };
                        run.last = Call("screen/capture", snap);
                        entry["screenshot"] = run.last.Value<string>("path");
                    }
                    else if (step["note"] == null)
                    {
                        problems.Add("unknown step: needs call, wait, waitUntil (an object, or \"in_world\" / \"main_menu\"), repeat, screenshot or note");
                    }

                    // Expectations are checked after any kind of step, against run.last, which may
                    // come from an earlier step; with no result at all, every path counts as
                    // missing.
                    if (step["expect"] != null)
                        problems.AddRange(Check(run.last, Substitute(step["expect"], run.vars)));

                    // saveAs stores whatever run.last holds, and a later step with the same name
                    // overwrites it.
                    if (step["saveAs"] != null && run.last != null)
                        run.vars[step.Value<string>("saveAs")] = run.last;
                }
                catch (Exception e)
                {
                    // Any exception in the step (an unknown tool, an invalid path) becomes a
                    // single failure; fields already written to the entry are kept.
                    problems.Add("error: " + e.GetBaseException().Message);
                }

                entry["ok"] = problems.Count == 0;
                if (problems.Count > 0)
                {
                    entry["failures"] = new JArray(problems);
                    if (optional) entry["optional"] = true;
                    // A screenshot is taken only for failures that count against the run; if the
                    // capture itself fails, that goes into the entry and does not add a failure.
                    if (run.screenshotOnFail && !optional)
                    {
                        try
                        {
                            entry["failScreenshot"] = Call("screen/capture", new JObject { ["maxWidth"] = 1280 }).Value<string>("path");
                        }
                        catch (Exception e)
                        {
                            entry["failScreenshot"] = "not taken: " + e.GetBaseException().Message;
                        }
                    }
                }

                // The time includes any failure screenshot.
                entry["seconds"] = Math.Round(clock.Elapsed.TotalSeconds, 2);
                run.report.Add(entry);

                // Each executed step raises exactly one of ok, optionalFailed or failed; only the
                // last one clears passed and may stop the run.
                if (problems.Count == 0)
                    run.ok++;
                else if (optional)
                    run.optionalFailed++;
                else
                {
                    run.failed++;
                    run.passed = false;
                    if (run.stopOnFail) return false;
                }
            }

            return true;
        }

        private static JToken Call(string tool, JToken args)
        {
            // Dots become slashes, so "player.get_info" works; this also means that "test.run" is
            // refused like "test/run", which stops a script from starting itself.
            tool = tool.Replace('.', '/');
            if (tool.StartsWith("test/")) throw new InvalidOperationException("a test can't run another test");
            var registry = ValAgentBridgePlugin.Tools ?? throw new InvalidOperationException("bridge not started");
            if (!registry.HasTool(tool))
                throw new InvalidOperationException("no tool '" + tool + "'. Closest: " + string.Join(", ", ToolGuard.Suggest(registry, tool, 3)));
            // Blocks until the tool's task finishes; args that are not an object become an empty
            // object, and a null result becomes a JSON null so that later checks have a token to
            // read.
            var result = registry.CallToolAsync(tool, args as JObject ?? new JObject()).GetAwaiter().GetResult();
            return result is null ? (JToken)JValue.CreateNull() : JToken.FromObject(result);
        }

        // --- checks -------------------------------------------------------

        private static List<string> Check(JToken result, JToken checks)
        {
            // Returns one text per failed condition, and an empty list means everything held; null
            // checks always pass, a single object counts as one check, and entries that are not
            // objects are skipped.
            var problems = new List<string>();
            if (checks == null) return problems;
            var list = checks is JArray array ? array.OfType<JObject>()
                       : checks is JObject one ? new[] { one } : Enumerable.Empty<JObject>();

            foreach (var check in list.OfType<JObject>())
            {
                var path = check.Value<string>("path") ?? "";
                // An empty path checks the whole result; SelectToken returns null when the path is
                // missing, and a null result makes every path missing.
                var actual = (result == null ? null : path.Length == 0 ? result : result.SelectToken(path));
                var shown = actual == null ? "missing" : actual.ToString(Formatting.None);

                // Only a missing path counts as not existing; a property whose value is JSON null
                // is a token and so exists.
                if (check["exists"] != null && (actual != null) != check.Value<bool>("exists"))
                    problems.Add(path + ": expected " + (check.Value<bool>("exists") ? "to exist" : "to be missing") + ", was " + shown);
                if (check["equals"] != null && !Same(actual, check["equals"]))
                    problems.Add(path + ": expected " + check["equals"].ToString(Formatting.None) + ", was " + shown);
                if (check["notEquals"] != null && Same(actual, check["notEquals"]))
                    problems.Add(path + ": expected anything but " + check["notEquals"].ToString(Formatting.None));
                // Matches a case-insensitive substring of the value's compact JSON, so "wood"
                // matches the string "Oak Wood" and also any array or object whose text contains
                // it.
                if (check["contains"] != null && (actual == null || actual.ToString(Formatting.None).IndexOf(check.Value<string>("contains"), StringComparison.OrdinalIgnoreCase) < 0))
                    problems.Add(path + ": expected to contain '" + check.Value<string>("contains") + "', was " + shown);
                // Number gives NaN for missing or non-numeric values, and every comparison with
                // NaN is false, so the negated form makes such values fail both greaterThan and
                // lessThan.
                if (check["greaterThan"] != null && !(Number(actual) > check.Value<double>("greaterThan")))
                    problems.Add(string.Format("{0}: expected more than {1}, was {2}", path, check["greaterThan"], shown));
                if (check["lessThan"] != null && !(Number(actual) < check.Value<double>("lessThan")))
                    problems.Add(string.Format("{0}: expected less than {1}, was {2}", path, check["lessThan"], shown));
            }

            return problems;
        }

        /// <summary>
        /// Equality used by equals and notEquals: a missing value equals only an explicit null,
        /// then JSON equality is tried, then numbers within 1e-6 (so "100" equals 100), and last a
        /// case-insensitive text comparison (so true equals "TRUE" and "In_World" equals
        /// "in_world").
        /// </summary>
        private static bool Same(JToken actual, JToken expected)
        {
            if (actual == null) return expected.Type == JTokenType.Null;
            if (JToken.DeepEquals(actual, expected)) return true;

            double a = Number(actual), b = Number(expected);
            if (!double.IsNaN(a) && !double.IsNaN(b)) return Math.Abs(a - b) < 1e-6;

            return string.Equals(actual.ToString(), expected.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// JSON numbers convert directly; other tokens are parsed from their text with invariant
        /// culture, so "3.5" gives 3.5, while "3,5", booleans and objects give NaN.
        /// </summary>
        private static double Number(JToken t)
        {
            if (t == null) return double.NaN;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return t.Value<double>();
            return double.TryParse(t.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
        }

        // --- variables ----------------------------------------------------

        private static JToken Substitute(JToken args, Dictionary<string, JToken> vars)
        {
            // Works on a deep copy so that the script keeps its ${...} text for later rounds and
            // later steps.
            if (args == null) return null;
            var clone = args.DeepClone();

            // Collects every string value at any depth into a list first, because the loop
            // replaces tokens inside the tree it walks.
            foreach (var value in clone.SelectTokens("..*").OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            {
                var text = value.Value<string>();
                var whole = VarPattern.Match(text);
                // When the whole string is one variable, the token itself replaces it and keeps
                // its type ("${pos.x}" can become the number 12.5), and an unknown name becomes
                // null; otherwise each reference is replaced by its text and unknown ones stay as
                // written, so "id-${n}" with n = 3 gives "id-3".
                if (whole.Success && whole.Length == text.Length)
                {
                    value.Replace(Lookup(whole, vars) ?? JValue.CreateNull());
                }
                else
                {
                    value.Value = VarPattern.Replace(text, m => Lookup(m, vars)?.ToString() ?? m.Value);
                }
            }

            return clone;
        }

        private static JToken Lookup(Match m, Dictionary<string, JToken> vars)
        {
            // Unknown names give null; the path after the dot goes to SelectToken, which also
            // gives null when nothing is there.
            if (!vars.TryGetValue(m.Groups[1].Value, out var value)) return null;
            var path = m.Groups[2].Value.TrimStart('.');
            return path.Length == 0 ? value : value.SelectToken(path);
        }

        // --- output -------------------------------------------------------

        private static JToken Shorten(JToken t, int max)
        {
            // Length is measured on compact JSON; over the limit, the result becomes an object
            // holding the first max characters, so a 5000-character result with max 600 becomes
            // {"truncated": true, "start": <first 600 characters>}.
            if (t == null) return JValue.CreateNull();
            var text = t.ToString(Formatting.None);
            if (text.Length <= max) return t;
            return new JObject { ["truncated"] = true, ["start"] = text.Substring(0, max) };
        }

        /// <summary>Group recorded lines (texts, log lines) by kind, source and text, so a run with 200 lines of the same event takes a handful of entries in the summary.</summary>
        private static JToken Group(JArray lines, string kindField, int max)
        {
            // Fields that came out null (no source, a single occurrence) are left out of the entry.
            var grouped = lines.OfType<JObject>()
                .GroupBy(l => (l.Value<string>(kindField) ?? "", l.Value<string>("source") ?? "", (l.Value<string>("text") ?? "").Trim()))
                .Select(g => new JObject
                {
                    [kindField] = g.Key.Item1,
                    ["source"] = g.Key.Item2.Length > 0 ? g.Key.Item2 : null,
                    ["text"] = g.Key.Item3.Length > 300 ? g.Key.Item3.Substring(0, 300) + "..." : g.Key.Item3,
                    ["count"] = g.Count(),
                    ["first"] = g.First().Value<string>("time"),
                    ["last"] = g.Count() > 1 ? g.Last().Value<string>("time") : null
                })
                .ToList();
            // Removes properties that came out null, such as an empty source or the last time of a
            // group seen once.
            foreach (var g in grouped)
                foreach (var p in g.Properties().Where(p => p.Value is JValue v && v.Value == null).ToList())
                    p.Remove();
            // Groups keep the order in which they first appear; with 40 groups and max 15, the
            // output has 15 groups and then {"more": 25}.
            var output = new JArray(grouped.Take(max));
            if (grouped.Count > max)
                output.Add(new JObject { ["more"] = grouped.Count - max, ["note"] = "see reportFile" });
            return output;
        }

        /// <summary>
        /// Five events or fewer are returned unchanged; more become per-channel counts, every
        /// "player/death" event, and the last five events.
        /// </summary>
        private static JToken SummariseEvents(JArray events)
        {
            var all = events.OfType<JObject>().ToList();
            if (all.Count <= 5) return events;

            return new JObject
            {
                ["counts"] = new JObject(all.GroupBy(e => e.Value<string>("channel") ?? "")
                    .Select(g => new JProperty(g.Key, g.Count()))),
                ["deaths"] = new JArray(all.Where(e => e.Value<string>("channel") == "player/death")),
                ["last"] = new JArray(all.Skip(Math.Max(0, all.Count - 5)))
            };
        }

        /// <summary>
        /// Keeps v between lo and hi, e.g. Clamp(5000, 1, 1800) gives 1800.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));

        /// <summary>
        /// Replaces every character except letters, digits, '-' and '_' with '_', so "my test/1"
        /// becomes "my_test_1" in the report file name.
        /// </summary>
        private static string Safe(string name)
            => new string(name.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());
    }
}
