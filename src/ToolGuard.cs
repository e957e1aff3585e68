/*
 * Wraps each tool found on an object in an argument check before registering it on another
 * registry. A private ToolRegistry discovers and runs the real tools. Each call first compares the
 * given argument names with that tool's ToolInfo, then either forwards the call or returns a
 * failure object carrying a message. Before forwarding, string values given for list-typed
 * parameters are turned into JSON arrays. Suggest ranks registered tool names against a mistyped
 * one by edit distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Lib.GAB.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValAgentBridge
{
    /// <summary>
    /// Registers bridge tools behind an argument check: unknown or missing
    /// arguments are rejected with a message naming what was given and what
    /// the tool takes.
    /// </summary>
    public static class ToolGuard
    {
        /// <summary>
        /// Registers every tool of <paramref name="instance"/> with a wrapper
        /// that checks the arguments first, against the tool's own parameter
        /// schema, and answers with what the tool actually takes.
        /// </summary>
        public static void RegisterChecked(IToolRegistry target, object instance)
        {
            // The inner registry owns the real tool bindings; target only sees wrappers that call
            // into it by name.
            var inner = new Lib.GAB.Tools.ToolRegistry();
            inner.RegisterToolsFromInstance(instance);

            foreach (var info in inner.GetTools())
            {
                var name = info.Name;
                target.RegisterTool(
                    name,
                    input =>
                    {
                        // A null problem means the arguments passed; otherwise the tool never
                        // runs.
                        var problem = CheckArgs(info, input);
                        return problem == null
                            ? inner.CallToolAsync(name, ListsFromStrings(info, input))
                            : System.Threading.Tasks.Task.FromResult<object>(new { success = false, error = problem });
                    },
                    info);
            }
        }

        /// <summary>
        /// Returns null when the arguments fit or the input cannot be read as JSON, and compares
        /// names ignoring case. For a tool taking required id and optional count, {"ID":1,"cnt":2}
        /// gives "name: unknown argument 'cnt'. It takes: id (required), count."
        /// </summary>
        public static string CheckArgs(Lib.GAB.Tools.ToolInfo info, object input)
        {
            JObject args;
            // Null input counts as no arguments, so only missing required ones are reported.
            try { args = input == null ? null : input as JObject ?? (input is string s ? JObject.Parse(s) : JObject.FromObject(input)); }
            catch { return null; } // not JSON at all: let the tool take what it takes

            var known = info.Parameters;
            var given = args?.Properties().Select(p => p.Name).ToList() ?? new List<string>();
            var unknown = given.Where(g => !known.Any(p => string.Equals(p.Name, g, StringComparison.OrdinalIgnoreCase))).ToList();
            var missing = known.Where(p => p.Required && !given.Any(g => string.Equals(p.Name, g, StringComparison.OrdinalIgnoreCase))).Select(p => p.Name).ToList();

            if (unknown.Count == 0 && missing.Count == 0) return null;

            var probs = new List<string>();
            if (unknown.Count > 0)
                probs.Add($"unknown argument{(unknown.Count > 1 ? "s" : "")} {string.Join(", ", unknown.Select(u => $"'{u}'"))}");
            if (missing.Count > 0) probs.Add("missing " + string.Join(", ", missing.Select(m => $"'{m}'")));
            return $"{info.Name}: {string.Join("; ", probs)}. It takes: {Describe(known)}.";
        }

        /// <summary>
        /// Text starting with "[" is parsed as JSON; anything else is split on commas and spaces,
        /// so "a, b c" becomes ["a","b","c"]. The input is cloned only at the first change, so
        /// unchanged input is passed on as given.
        /// </summary>
        private static object ListsFromStrings(Lib.GAB.Tools.ToolInfo info, object input)
        {
            JObject args;
            try { args = input == null ? null : input as JObject ?? (input is string s ? JObject.Parse(s) : JObject.FromObject(input)); }
            catch { return input; }
            if (args == null) return input;

            JObject clone = null;
            foreach (var p in info.Parameters)
            {
                // String is itself IEnumerable, so it is excluded explicitly before the collection
                // test.
                if (p.Type == typeof(string) || !typeof(System.Collections.IEnumerable).IsAssignableFrom(p.Type)) continue;
                var v = args.Properties().FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                if (v == null || v.Value.Type != JTokenType.String) continue;
                var text = v.Value.Value<string>().Trim();
                JToken list;
                try
                {
                    list = text.StartsWith("[") ? JToken.Parse(text) : (JToken)new JArray(text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception) { continue; } // keep the value; the tool reports it

                clone = clone ?? (JObject)args.DeepClone();
                clone[v.Name] = list;
            }
            return clone ?? input;
        }

        private static string Describe(List<Lib.GAB.Tools.ToolParameterInfo> parameters)
        {
            if (parameters.Count == 0) return "no arguments";
            return string.Join(", ", parameters.Select(p => p.Required ? $"{p.Name} (required)" : p.Name));
        }

        /// <summary>Nearest known tool names for a wrong guess, for "unknown tool" replies.</summary>
        public static List<string> Suggest(IToolRegistry registry, string wanted, int max = 3)
        {
            // Area is the text before the first slash and verb the text after it. A dotted guess
            // such as "player.heal" is compared as "player/heal".
            wanted = wanted.Replace('.', '/').ToLowerInvariant();
            var area = wanted.Contains('/') ? wanted.Substring(0, wanted.IndexOf('/')) : "";
            var verb = wanted.Substring(wanted.IndexOf('/') + 1);
            return registry.GetTools().Select(t => t.Name)
                .Select(n =>
                {
                    var l = n.ToLowerInvariant();
                    // For a name without a slash, IndexOf returns -1: Math.Max makes the area
                    // empty, and the verb becomes the whole name.
                    var nArea = l.Substring(0, Math.Max(0, l.IndexOf('/')));
                    var nVerb = l.Substring(l.IndexOf('/') + 1);
                    // A different area adds 6, and a shared word longer than two letters takes 3
                    // off. For "player/heal", the name "player/heal_all" scores 4 - 3 = 1, while
                    // "world/heal" scores 0 + 6 - 3 = 3.
                    var dist = Distance(verb, nVerb) + (nArea == area ? 0 : 6);
                    // Shared words count, not just shared letters.
                    if (verb.Split('_').Any(w => w.Length > 2 && nVerb.Contains(w))) dist -= 3;
                    return (name: n, dist);
                })
                .OrderBy(x => x.dist).ThenBy(x => x.name).Take(max).Select(x => x.name).ToList();
        }

        /// <summary>
        /// Levenshtein edit distance over a full table, counting insertions, deletions and
        /// substitutions; "kitten" to "sitting" is 3.
        /// </summary>
        private static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (var j = 0; j <= b.Length; j++) d[0, j] = j;
            for (var i = 1; i <= a.Length; i++)
                for (var j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }
    }
}
