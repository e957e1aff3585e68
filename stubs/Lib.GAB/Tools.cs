// Working replacement for the Lib.GAB library (the GABP server library), written for this
// project: the tool registry, the [Tool]/[ToolParameter] attributes, tool descriptions and the
// tool-name rule. Arguments are bound to tool methods by name with Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Lib.GAB.Tools;

/// <summary>Marks a public instance method as a tool named like "area/verb".</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ToolAttribute : Attribute
{
    public ToolAttribute(string name) => Name = name;
    public string Name { get; }
    public string Description { get; set; }
}

/// <summary>Describes one parameter of a tool method.</summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class ToolParameterAttribute : Attribute
{
    public string Description { get; set; }
}

public sealed class ToolParameterInfo
{
    public string Name { get; set; }
    public Type Type { get; set; }
    public bool Required { get; set; }
    public object DefaultValue { get; set; }
    public string Description { get; set; }
}

public sealed class ToolInfo
{
    public string Name { get; set; }
    public string Description { get; set; }
    public List<ToolParameterInfo> Parameters { get; set; } = new List<ToolParameterInfo>();
}

public static class ToolNameValidator
{
    /// <summary>True for names like "player/get_info": lowercase segments (a-z, 0-9, '_', '-')
    /// joined by '/', at least two of them, none empty.</summary>
    public static bool IsValid(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var parts = name.Split('/');
        return parts.Length >= 2 && parts.All(p => p.Length > 0 &&
            p.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-'));
    }
}

public interface IToolRegistry
{
    void RegisterTool(string name, Func<object, Task<object>> handler, ToolInfo info);
    IReadOnlyList<ToolInfo> GetTools();
    bool HasTool(string name);
    Task<object> CallToolAsync(string name, object args);
}

public class ToolRegistry : IToolRegistry
{
    private readonly object _lock = new object();
    private readonly Dictionary<string, (Func<object, Task<object>> handler, ToolInfo info)> _tools =
        new Dictionary<string, (Func<object, Task<object>>, ToolInfo)>();

    /// <summary>Adds a tool; registering a name again replaces the earlier tool.</summary>
    public void RegisterTool(string name, Func<object, Task<object>> handler, ToolInfo info)
    {
        if (!ToolNameValidator.IsValid(name))
            throw new ArgumentException($"Invalid tool name '{name}': lowercase, at least one '/'", nameof(name));
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        lock (_lock) _tools[name] = (handler, info ?? new ToolInfo { Name = name });
    }

    public IReadOnlyList<ToolInfo> GetTools()
    {
        lock (_lock) return _tools.Values.Select(t => t.info).ToList();
    }

    public bool HasTool(string name)
    {
        lock (_lock) return name != null && _tools.ContainsKey(name);
    }

    public async Task<object> CallToolAsync(string name, object args)
    {
        Func<object, Task<object>> handler;
        lock (_lock)
            handler = name != null && _tools.TryGetValue(name, out var tool) ? tool.handler : null;
        if (handler == null) throw new InvalidOperationException($"Unknown tool '{name}'");
        return await handler(args);
    }

    /// <summary>Registers every public instance method of <paramref name="instance"/> that
    /// carries [Tool]; each of its parameters becomes a tool parameter.</summary>
    public void RegisterToolsFromInstance(object instance)
    {
        foreach (var method in instance.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            var tool = method.GetCustomAttribute<ToolAttribute>();
            if (tool == null) continue;
            var parameters = method.GetParameters();
            var info = new ToolInfo
            {
                Name = tool.Name,
                Description = tool.Description ?? "",
                Parameters = parameters.Select(p => new ToolParameterInfo
                {
                    Name = p.Name,
                    Type = p.ParameterType,
                    Required = !p.HasDefaultValue,
                    DefaultValue = p.HasDefaultValue ? p.DefaultValue : null,
                    Description = p.GetCustomAttribute<ToolParameterAttribute>()?.Description ?? "",
                }).ToList(),
            };
            RegisterTool(tool.Name, args => InvokeAsync(instance, method, parameters, args), info);
        }
    }

    private static async Task<object> InvokeAsync(object instance, MethodInfo method, ParameterInfo[] parameters, object input)
    {
        var args = input switch
        {
            null => new JObject(),
            JObject o => o,
            JToken t when t.Type == JTokenType.Null => new JObject(),
            string s => string.IsNullOrWhiteSpace(s) ? new JObject() : JObject.Parse(s),
            _ => JObject.FromObject(input),
        };
        var values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            var token = args.GetValue(p.Name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
            {
                if (!p.HasDefaultValue) throw new ArgumentException($"Missing required argument '{p.Name}'");
                values[i] = p.DefaultValue;
            }
            else
            {
                values[i] = Convert(token, p);
            }
        }

        var result = method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, values, null);
        if (result is Task task)
        {
            await task;
            var type = method.ReturnType;
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)
                ? type.GetProperty("Result").GetValue(task)
                : null;
        }
        return result;
    }

    // An object parameter gets objects and arrays as JToken, strings as string, other
    // values as their plain value; any other type goes through Newtonsoft's conversion.
    private static object Convert(JToken token, ParameterInfo p)
    {
        if (p.ParameterType == typeof(object))
            return token is JValue value ? value.Value : token;
        try
        {
            return token.ToObject(p.ParameterType);
        }
        catch (Exception e)
        {
            throw new ArgumentException($"Argument '{p.Name}': cannot read {token.ToString(Newtonsoft.Json.Formatting.None)} as {p.ParameterType.Name} ({e.Message})");
        }
    }
}
