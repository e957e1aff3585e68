using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using Lib.GAB.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValAgentBridge
{
    // A mod can add its own commands by marking a static method with
    // [BridgeTool]. Anything else is ignored. The attribute is looked up by name
    // on the loaded assembly, so a mod needs no reference to this bridge and
    // works the same with or without it loaded.
    //
    // The method's parameters become the command's parameters. A parameter with
    // a default value is optional. The result comes back to the agent unchanged,
    // so anything JSON-serializable works. Every command runs on the game's main
    // thread.
    public static class ModCommands
    {
        // Everything we found while looking, for the UI and the log.
        public sealed class Found
        {
            public string name = "";
            public string mod = "";
            public string method = "";
            public string description;
            public bool registered;
            public string problem;
        }

        /// <summary>
        /// Every marked method found, registered or skipped, with its problem. Entries are only
        /// ever added.
        /// </summary>
        public static readonly List<Found> All = new List<Found>();

        // Called once every plugin has loaded.
        public static void RegisterAll(IToolRegistry registry)
        {
            // Every plugin but this one is searched, and each assembly only once,
            // under the first plugin that comes from it.
            //
            // Some of a plugin's types may fail to load when a mod they depend on
            // isn't installed. The types that did load are still searched, and
            // whatever fails is counted and skipped.
            foreach (var (plugin, assembly) in BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                         .Where(p => p.Instance != null)
                         .Select(p => (plugin: p.Metadata.Name, assembly: p.Instance.GetType().Assembly))
                         .Where(x => x.assembly != typeof(ModCommands).Assembly)
                         .GroupBy(x => x.assembly)
                         .Select(g => g.First()))
            {
                var notLoaded = 0;
                // GetTypes throws for the whole assembly when a single type can't load.
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // The array holds null where a type failed to load, so those are filtered out
                    // below.
                    types = ex.Types; // Some resolved, some didn't (missing deps).
                }
                catch
                {
                    // Any other failure skips the whole assembly without adding to the count.
                    continue;
                }

                foreach (var type in types.Where(t => t != null))
                {
                    MethodInfo[] methods;
                    try
                    {
                        // DeclaredOnly keeps a static from being found again under every type that
                        // inherits it.
                        methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                                                  | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    }
                    catch
                    {
                        notLoaded++;
                        continue; // The type is missing a dependency (often another mod).
                    }

                    foreach (var m in methods)
                    {
                        try
                        {
                            // By name rather than by type, so a mod needs no
                            // reference to this assembly.
                            var attr = m.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().Name is "BridgeToolAttribute");
                            if (attr != null)
                            {
                                Register(registry, plugin, m, attr);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure inside Register is counted the same way, and by then All
                            // may already hold its entry.
                            notLoaded++;
                        }
                    }
                }

                if (notLoaded > 0)
                {
                    ValAgentBridgePlugin.ModLogger.LogInfo($"Mod commands: skipped {notLoaded} part(s) of {plugin} that need a mod which isn't installed.");
                }
            }

            if (All.Count > 0)
            {
                ValAgentBridgePlugin.ModLogger.LogInfo($"Mod commands: {All.Count(f => f.registered)} registered, {All.Count(f => !f.registered)} skipped");
            }
        }

        private static void Register(IToolRegistry registry, string mod, MethodInfo method, object attr)
        {
            var found = new Found
            {
                mod = mod,
                method = method.DeclaringType?.FullName + "." + method.Name,
                name = ReadString(attr, "Name") ?? "",
                description = ReadString(attr, "Description"),
            };
            // Added before the checks, so a skipped command still shows up with its problem.
            All.Add(found);

            // Keep the protocol's naming rule on a friendly line instead of taking
            // the connection down.
            if (!ToolNameValidator.IsValid(found.name))
            {
                found.problem = $"name '{found.name}' must look like 'mymod/do_thing' (lowercase, at least one '/')";
                ValAgentBridgePlugin.ModLogger.LogWarning($"Mod command from {mod} skipped: {found.problem}");
                return;
            }
            // Whichever registered the name first keeps it. A later duplicate is only logged.
            if (registry.HasTool(found.name))
            {
                found.problem = "a command with this name already exists";
                ValAgentBridgePlugin.ModLogger.LogWarning($"Mod command {found.name} from {mod} skipped: {found.problem}");
                return;
            }

            // The command's parameters are read from the method itself.
            var parameters = method.GetParameters();
            // The mod name prefixes the description, so mod "MyMod" with "Heals you" gives
            // "[MyMod] Heals you". No description gives just "[MyMod] ".
            var info = new ToolInfo
            {
                Name = found.name,
                Description = $"[{mod}] {found.description}",
                Parameters = parameters.Select(p => new ToolParameterInfo
                {
                    Name = p.Name ?? "",
                    Type = p.ParameterType,
                    Required = !p.HasDefaultValue,
                    DefaultValue = p.HasDefaultValue ? p.DefaultValue : null,
                }).ToList(),
            };

            // A refusal comes back as a result with success=false, not as an exception.
            registry.RegisterTool(found.name, input =>
            {
                // Arguments that don't fit the parameters are refused before they
                // reach the mod.
                var rejected = ToolGuard.CheckArgs(info, input);
                if (rejected != null)
                    return Task.FromResult<object>(new { success = false, error = rejected });
                return Task.FromResult(Invoke(method, parameters, input));
            }, info);
            found.registered = true;
        }

        private static object Invoke(MethodInfo method, ParameterInfo[] parameters, object input)
        {
            JObject args;
            try
            {
                // Null means no arguments, and a string is read as JSON text. JSON that isn't an
                // object fails here and is answered as bad arguments.
                args = input == null
                    ? new JObject()
                    : input is string text ? JObject.Parse(text) : JObject.FromObject(input);
            }
            catch (Exception ex)
            {
                return new { success = false, error = "Bad arguments: " + ex.Message };
            }

            object[] values;
            try
            {
                values = parameters.Select(p =>
                {
                    // Keys match parameter names ignoring case, and the first match wins. Keys
                    // with no matching parameter are ignored.
                    var token = args.Properties().FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase))?.Value;
                    if (token == null || token.Type == JTokenType.Null)
                    {
                        // Optional parameters take their default; anything else
                        // that didn't come gets the type's empty value.
                        if (p.HasDefaultValue)
                            return p.DefaultValue;
                        // A missing non-optional value type gets its zero, such as 0 for int or
                        // false for bool.
                        return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
                    }
                    // A value that can't convert to the parameter's type lands in the catch below.
                    return token.ToObject(p.ParameterType);
                }).ToArray();
            }
            catch (Exception ex)
            {
                return new { success = false, error = "Bad arguments: " + ex.Message };
            }

            // Game state is touched on the game's main thread. There isn't a
            // reliable way to be sure the mod behind a command isn't writing to
            // anything.
            return MainThreadDispatcher.RunTool(() =>
            {
                var result = method.Invoke(null, values);

                // The caller expects an object, and null takes away its `success`.
                return result ?? new { success = true };
            }, 30000);
        }

        // Read by name rather than from a known type, so the attribute can come
        // from any assembly.
        private static string ReadString(object attr, string property)
        {
            // A property wins over a field of the same name. A value that isn't a string reads as
            // null.
            var t = attr.GetType();
            var p = t.GetProperty(property);
            if (p != null)
                return p.GetValue(attr) as string;
            var f = t.GetField(property);
            return f?.GetValue(attr) as string;
        }
    }
}
