/*
 * Resolves a dotted path through Inspector, then either writes a text value to the field or
 * property it ends at, or finds and invokes a method on the type or object it names. Both tools
 * run their body through MainThreadDispatcher.RunTool with a 15000 limit. They report problems as
 * a result with success = false and an error, not by throwing. CallMethod parses its arguments as
 * one JSON array, keeps the overloads whose name and parameter count match, and converts the
 * arguments with ConvertArg. It invokes the first overload whose arguments convert.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Lib.GAB.Tools;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValAgentBridge.Tools
{
  /// <summary>
  /// Change and call game code while the game is running. Both tools work through the same path
  /// language as debug/inspect, so anything that can be looked up can be changed.
  ///
  /// Nothing here survives a game restart or a mod overwriting the value.
  /// </summary>
  public class EditTools
  {
    [Tool("debug/set_value", Description =
      "Change a live field or property by path (same paths as debug/inspect), e.g. " +
      "'Player.m_localPlayer.m_maxCarryWeight' = 600. Lasts until the game or mod changes it back " +
      "or the game restarts.")]
    public object SetValue(
        [ToolParameter(Description = "Dotted path to the field or property")] string path,
        [ToolParameter(Description = "New value as text: number, true/false, enum name, 'x,y,z' for a Vector3, JSON for anything else")] string value)
    {
      return MainThreadDispatcher.RunTool(() =>
      {
        // On failure ResolvePath returns null and puts the reason in why, which is passed back
        // unchanged.
        Inspector.PathEnd end = Inspector.ResolvePath(path, out string why);
        if (end == null) return new { success = false, error = why };

        // Write reports both the value it replaced and the value it stored after conversion, so
        // the answer shows what the text actually became.
        if (!Inspector.Write(end, value, out object oldValue, out object newValue, out why))
          return new { success = false, error = why };

        ValAgentBridgePlugin.ModLogger.LogInfo($"debug/set_value: {path}: {oldValue} -> {newValue}");
        return new { success = true, path, before = Inspector.Describe(oldValue, 1, 3000), after = Inspector.Describe(newValue, 1, 3000) };
      }, 15000);
    }

    [Tool("debug/call_method", Description =
      "Run a method on a type (static) or on the object at a path, e.g. target 'Player.m_localPlayer', " +
      "method 'GetHealth', args '[]'. A Vector3 argument can be [x, y, z] or \"x,y,z\". " +
      "Returns what it returned.")]
    public object CallMethod(
        [ToolParameter(Description = "A type (for static methods) or a path to an object")] string target,
        [ToolParameter(Description = "Method name")] string method,
        [ToolParameter(Description = "Arguments as a JSON array, e.g. '[5, \"Wood\"]' (default none)")] string args = "[]",
        [ToolParameter(Description = "Levels of fields to show in the result (default 1)")] int depth = 1)
    {
      return MainThreadDispatcher.RunTool(() =>
      {
        JArray argList;
        // Blank or whitespace args count as no arguments; JSON that is not an array, such as an
        // object, makes Parse throw and ends up in the error.
        try { argList = JArray.Parse(string.IsNullOrWhiteSpace(args) ? "[]" : args); }
        catch (Exception ex) { return new { success = false, error = "args is not a JSON array: " + ex.Message }; }

        Inspector.PathEnd end = Inspector.ResolvePath(target, out string why);
        if (end == null) return new { success = false, error = why };

        object instance = null;
        Type type = end.OwnerType;
        // A path that names only a type leaves instance null, so only static methods on OwnerType
        // can match.
        if (!end.IsTypeOnly)
        {
          if (!Inspector.Read(end, out instance, out why)) return new { success = false, error = why };
          // A destroyed Unity object is not a null reference but compares equal to null through
          // Unity's == operator, so both cases are checked.
          if (instance == null || (instance is UnityEngine.Object uo && uo == null))
            return new { success = false, error = $"'{target}' is null" };
          // The runtime type is used rather than the declared one, so overrides and methods only a
          // subclass has are found.
          type = instance.GetType();
        }

        // FlattenHierarchy adds inherited static methods; open generic methods are dropped because
        // they cannot be invoked without type arguments.
        var candidates = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static |
                                         BindingFlags.FlattenHierarchy)
            .Where(m => m.Name == method && m.GetParameters().Length == argList.Count && !m.ContainsGenericParameters)
            .Where(m => instance != null || m.IsStatic)
            .ToList();

        if (candidates.Count == 0)
        {
          // Lists every overload with that name, whatever its count, for the error, e.g. "No
          // overload takes 2 argument(s). Have: GetHealth()".
          var names = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static |
                                      BindingFlags.FlattenHierarchy)
              .Where(m => m.Name == method)
              .Select(m => m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")")
              .Distinct().ToList();
          return new
          {
            success = false,
            error = names.Count == 0
                ? $"{type.Name} has no method '{method}'"
                : $"No overload takes {argList.Count} argument(s). Have: " + string.Join("; ", names)
          };
        }

        // Overloads are tried in the order GetMethods returns them; a conversion failure skips to
        // the next one.
        foreach (MethodInfo candidate in candidates)
        {
          object[] parameters;
          try
          {
            parameters = candidate.GetParameters()
                .Select((p, i) => ConvertArg(argList[i], p.ParameterType))
                .ToArray();
          }
          catch { continue; }

          try
          {
            // Once an overload is invoked, its result or exception ends the search; other
            // overloads are not tried.
            object result = candidate.Invoke(candidate.IsStatic ? null : instance, parameters);
            ValAgentBridgePlugin.ModLogger.LogInfo($"debug/call_method: {type.Name}.{candidate.Name}({args})");
            return new
            {
              success = true,
              method = type.Name + "." + candidate.Name,
              returned = candidate.ReturnType == typeof(void)
                  ? null
                  : Inspector.Describe(result, Mathf.Clamp(depth, 0, 4), 3000),
            };
          }
          catch (Exception ex)
          {
            // Invoke wraps the method's exception in a TargetInvocationException; GetBaseException
            // unwraps it to the innermost one, which is what the method threw.
            Exception root = ex.GetBaseException();
            return new { success = false, error = $"{type.Name}.{candidate.Name} threw {root.GetType().Name}: {root.Message}" };
          }
        }

        // Reached only when every candidate's argument conversion threw.
        return new { success = false, error = "The arguments don't fit any overload's parameter types." };
      }, 15000);
    }

    /// <summary>
    /// JSON value into an argument type, with the same friendliness as set_value: a Vector3 can
    /// come as [x, y, z], and "x,y,z" still works too.
    /// </summary>
    private static object ConvertArg(JToken token, Type type)
    {
      if (token.Type == JTokenType.Null) return null;

      // A string for a non-string parameter goes through the same text conversion as set_value, so
      // "1,2,3" works for a Vector3.
      if (token.Type == JTokenType.String && type != typeof(string))
        return Inspector.ConvertText(token.Value<string>(), type);

      // [1, 2.5, 3] becomes "1,2.5,3"; the invariant culture keeps "." as the decimal mark
      // whatever the machine's locale.
      if (token is JArray array && (type == typeof(Vector3) || type == typeof(Vector2)))
        return Inspector.ConvertText(string.Join(",", array.Select(n => Convert.ToString(n, CultureInfo.InvariantCulture))), type);

      // Anything else uses Newtonsoft's ToObject, which throws on a mismatch; the caller's catch
      // turns that into trying the next overload.
      return token.ToObject(type);
    }
  }
}
