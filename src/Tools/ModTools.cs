/*
 * Exposes bridge tools that report on loaded BepInEx plugins, read and change their settings, and
 * look into live game objects and static fields through reflection. Plugin lookups go through
 * FindPlugin, which the config tools share, and Matches, which both FindPlugin and List use for
 * case-insensitive substring tests on GUID or name. The config, inspect and object tools pass
 * their work as a lambda to MainThreadDispatcher.RunTool, while List, ListCommands and FindTypes
 * build their answer directly. Every tool returns an anonymous object with a success flag, and
 * failures carry an error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Lib.GAB.Tools;
using UnityEngine;

namespace ValAgentBridge.Tools
{
    /// <summary>
    /// Inspection of the running modding environment: which BepInEx mods are loaded and their settings (live in memory),
    /// what fields the game and mod objects hold, and what other mods expose to the bridge. Settings are read and written
    /// through the ConfigEntry API, so the game sees changes immediately and the .cfg file is updated like the config
    /// manager does.
    /// </summary>
    public class ModTools
    {
        [Tool("mods/list", Description = "List loaded BepInEx mods (GUID, name, version, DLL).")]
        public object List([ToolParameter(Description = "Only mods whose GUID or name contains this (optional)")] string filter = "")
        {
            // Results are ordered by display name, and only the file name of the plugin's location
            // is kept, not its folder.
            var mods = Chainloader.PluginInfos.Values
                .Where(p => Matches(p, filter))
                .OrderBy(p => p.Metadata.Name)
                .Select(p => new
                {
                    guid = p.Metadata.GUID,
                    name = p.Metadata.Name,
                    version = p.Metadata.Version.ToString(),
                    dll = Path.GetFileName(p.Location)
                }).ToList();
            return new { success = true, count = mods.Count, mods };
        }

        [Tool("mods/get_config", Description = "Show a mod's BepInEx settings: section, key, current value, default and description.")]
        public object GetConfig(
            [ToolParameter(Description = "Mod GUID or (part of) its name")] string mod,
            [ToolParameter(Description = "Only settings whose section or key contains this (optional)")] string filter = "")
        {
            // FindPlugin runs inside the lambda, so a failed lookup comes back through RunTool
            // like any other result.
            return MainThreadDispatcher.RunTool(() =>
            {
                var plugin = FindPlugin(mod, out string error);
                if (plugin == null) return new { success = false, error };

                ConfigFile config = plugin.Instance.Config;
                // An empty filter keeps every key; otherwise a key stays if its section or its key
                // contains the filter, ignoring case.
                var settings = config.Keys.Where(k => filter.Length == 0
                        || k.Section.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                        || k.Key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(k => config[k])
                    .Select(e => new
                    {
                        section = e.Definition.Section,
                        key = e.Definition.Key,
                        value = e.GetSerializedValue(),
                        defaultValue = e.DefaultValue?.ToString(),
                        type = e.SettingType.Name,
                        description = e.Description?.Description
                    }).ToList();
                return new { success = true, mod = plugin.Metadata.Name, file = config.ConfigFilePath, count = settings.Count, entries = settings };
            }, 15000);
        }

        [Tool("mods/set_config", Description = "Change one of a mod's BepInEx settings while the game runs (saved to its .cfg like the config manager does). Server-synced settings may be overridden by the server.")]
        public object SetConfig(
            [ToolParameter(Description = "Mod GUID or (part of) its name")] string mod,
            [ToolParameter(Description = "Section name")] string section,
            [ToolParameter(Description = "Key name")] string key,
            [ToolParameter(Description = "New value as it would be written in the .cfg file")] string value)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                var plugin = FindPlugin(mod, out string error);
                if (plugin == null) return new { success = false, error };

                ConfigFile config = plugin.Instance.Config;
                // Section and key are matched exactly but case-insensitively, unlike the mod name,
                // which may be partial; the first match wins.
                ConfigDefinition def = config.Keys.FirstOrDefault(k =>
                    string.Equals(k.Section, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));
                if (def == null) return new { success = false, error = $"{plugin.Metadata.Name} has no setting [{section}] {key}" };

                ConfigEntryBase entry = config[def];
                // The value is read back after the write, so the reply and log show what the entry
                // actually holds and not just what was sent.
                string before = entry.GetSerializedValue();
                entry.SetSerializedValue(value);
                string after = entry.GetSerializedValue();

                ValAgentBridgePlugin.ModLogger.LogInfo($"mods/set_config: {plugin.Metadata.Name} [{def.Section}] {def.Key}: {before} -> {after}");
                // Accepted is true when the stored text changed, or when it already equals the
                // sent text. Example: an entry at "10" set to "10" reads back "10", which equals
                // value, so true; set to text the entry does not take, it may still read "10", and
                // then both tests fail and accepted is false.
                return new { success = true, mod = plugin.Metadata.Name, section = def.Section, key = def.Key, before, after, accepted = after != before || after == value };
            }, 15000);
        }

        [Tool("mods/list_commands", Description = "Bridge commands added by other mods (via their own [BridgeTool] attribute), including ones skipped and why.")]
        public object ListCommands()
        {
            var commands = ModCommands.All.Select(f => new
            {
                name = f.name,
                mod = f.mod,
                method = f.method,
                description = f.description,
                registered = f.registered,
                problem = f.problem
            }).ToList();
            // The count comes from ModCommands.All itself, which matches the list length, since
            // each entry is projected once.
            return new { success = true, count = ModCommands.All.Count, commands };
        }

        [Tool("debug/find_types", Description = "Find loaded types (game or mods) whose full name contains the text. Use it to find what to pass to debug/inspect.")]
        public object FindTypes(
            [ToolParameter(Description = "Text to look for, e.g. 'Backpack' or 'Config'")] string query,
            [ToolParameter(Description = "Max results (default 40)")] int limit = 40)
        {
            // Names beginning with '<' are left out; a type whose FullName is null counts as an
            // empty name and matches only an empty query. Take runs before the projection, so at
            // most limit types are described, and a limit of zero or less gives an empty list.
            var types = Inspector.AllTypes()
                .Where(t => (t.FullName ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    && !t.Name.StartsWith("<"))
                .Take(limit)
                .Select(t => new { type = t.FullName, assembly = t.Assembly.GetName().Name })
                .ToList();
            return new { success = true, count = types.Count, types };
        }

        [Tool("debug/inspect", Description = "Read live values by path: a type, then static fields/properties, then fields of those, e.g. 'Player.m_localPlayer.m_inventory' or 'ZoneSystem.instance.m_globalKeys'. Reads fields only below the path; never changes anything.")]
        public object Inspect(
            [ToolParameter(Description = "Dotted path starting with a type name (full or short), e.g. 'ZoneSystem.instance.m_globalKeys'. A number segment indexes a list.")] string path,
            [ToolParameter(Description = "How many levels of fields to show under the result (default 2, max 5)")] int depth = 2)
        {
            // Depth is clamped before dispatch, so 9 becomes 5 and -1 becomes 0.
            depth = Mathf.Clamp(depth, 0, 5);
            return MainThreadDispatcher.RunTool(() =>
            {
                Inspector.PathEnd end = Inspector.ResolvePath(path, out string error);
                if (end == null) return new { success = false, error };

                // A path that names only a type has no value to read, so that type's own static
                // fields are listed instead.
                if (end.IsTypeOnly)
                    return new { success = true, path, type = end.OwnerType.FullName, value = DescribeStatics(end.OwnerType, depth) };

                if (!Inspector.Read(end, out object value, out error)) return new { success = false, error };
                return new
                {
                    success = true,
                    path,
                    type = value == null ? null : Inspector.TypeName(value.GetType()),
                    value = Inspector.Describe(value, depth, 3000)
                };
            }, 15000);
        }

        [Tool("debug/inspect_object", Description = "List the components on a world object (instanceId from player/get_visible_objects or player/find_nearby_prefabs) and the fields of the game/mod ones.")]
        public object InspectObject(
            [ToolParameter(Description = "Instance ID of the object")] int instanceId,
            [ToolParameter(Description = "Only components whose type name contains this (optional)")] string component = "",
            [ToolParameter(Description = "Levels of fields to show per component (default 1, max 4)")] int depth = 1)
        {
            depth = Mathf.Clamp(depth, 0, 4);
            return MainThreadDispatcher.RunTool(() =>
            {
                // The ID may belong to a GameObject or to one of its components; in the second
                // case the component's object is used.
                UnityEngine.Object obj = Resources.InstanceIDToObject(instanceId);
                GameObject go = obj as GameObject;
                // The bare comp test uses Unity's bool conversion, which is false for a destroyed
                // component, so a stale ID reaches the error below.
                if (go == null && obj is Component comp && comp) go = comp.gameObject;
                if (go == null) return new { success = false, error = $"No live object with instanceId {instanceId}" };

                // Passing true includes inactive children, and the Where(x => x) step drops
                // entries that Unity treats as destroyed or missing. Components on the root get an
                // empty path, so they are shown without a prefix.
                var all = go.GetComponentsInChildren<Component>(true)
                    .Where(x => x)
                    .Select(x => new { component = x, path = x.transform == go.transform ? "" : RelativePath(go.transform, x.transform), type = x.GetType() })
                    .ToList();

                // Unity's own component types are listed by name in allComponents but get no field
                // dump; the optional filter tests only the short type name.
                var components = all.Where(x => !Inspector.IsUnityType(x.type))
                    .Where(x => component.Length == 0 || x.type.Name.IndexOf(component, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(x => new { type = x.type.FullName, child = x.path, fields = Inspector.Describe(x.component, depth, 3000) })
                    .ToList();

                return new
                {
                    success = true,
                    name = go.name,
                    position = new { x = go.transform.position.x, y = go.transform.position.y, z = go.transform.position.z },
                    allComponents = all.Select(x => (x.path.Length > 0 ? x.path + ": " : "") + x.type.Name).ToList(),
                    components = components
                };
            }, 15000);
        }

        // ---------------------------------------------------------------- helpers

        private static object DescribeStatics(Type type, int depth)
        {
            var result = new Dictionary<string, object> { ["$type"] = type.FullName };
            // DeclaredOnly leaves out inherited statics, and IsStatic with !IsLiteral keeps static
            // fields that are not constants.
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                                           .Where(f => f.IsStatic && !f.IsLiteral))
            {
                object fieldValue;
                // A getter that throws, such as a failing static initialiser, is recorded as text
                // naming the exception type, so one bad field does not abort the whole listing.
                try { fieldValue = field.GetValue(null); }
                catch (Exception ex) { fieldValue = "(error: " + ex.GetType().Name + ")"; }
                result[Inspector.CleanName(field.Name)] = Inspector.Describe(fieldValue, depth, 3000);
            }
            return result;
        }

        /// <summary>
        /// Builds a slash-separated path from root down to t. Example: root Player and t at
        /// Player/Visual/Armature gives "Visual/Armature". If t is not under root, the walk stops
        /// at the top of its hierarchy.
        /// </summary>
        private static string RelativePath(Transform root, Transform t)
        {
            var parts = new List<string>();
            for (Transform p = t; p != null && p != root; p = p.parent) parts.Add(p.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// An empty filter matches every plugin, which FindPlugin also relies on when given an
        /// empty mod text.
        /// </summary>
        private static bool Matches(PluginInfo p, string filter) => filter.Length == 0
            || p.Metadata.GUID.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
            || p.Metadata.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Resolves a user-supplied mod text to one plugin, or returns null with a message in
        /// error.
        /// </summary>
        private static PluginInfo FindPlugin(string mod, out string error)
        {
            error = null;
            var plugins = Chainloader.PluginInfos.Values.ToList();
            // An exact GUID or name match wins even when the same text is also a substring of
            // other plugins, so a mod called "Map" is chosen over "MapTweaks".
            var exact = plugins.FirstOrDefault(p => string.Equals(p.Metadata.GUID, mod, StringComparison.OrdinalIgnoreCase)
                                                 || string.Equals(p.Metadata.Name, mod, StringComparison.OrdinalIgnoreCase));
            var matches = plugins.Where(p => Matches(p, mod)).ToList();
            // Without an exact match, only a single substring match is accepted; two or more count
            // as ambiguous.
            var chosen = exact ?? (matches.Count == 1 ? matches[0] : null);
            if (chosen != null)
            {
                // A found plugin with no instance is refused, because both config tools read
                // plugin.Instance.Config next.
                if (chosen.Instance == null) { error = $"{chosen.Metadata.Name} has no loaded instance"; return null; }
                return chosen;
            }
            // Zero matches points the caller to mods/list; several matches list their names so the
            // caller can narrow the text.
            error = matches.Count == 0 ? $"No mod matches '{mod}'. Use mods/list." : $"'{mod}' matches several mods: " + string.Join(", ", matches.Select(p => p.Metadata.Name));
            return null;
        }
    }
}
