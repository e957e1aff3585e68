/*
 * Holds the reflection and main-thread helpers that the bridge's tools call. Inspector resolves a
 * dotted path whose longest leading part names a type, steps through fields, properties and list
 * indexes to an owner and a final member or index, then reads or writes it; it also turns objects
 * into dictionaries and lists under depth and node limits. BackpackCompat looks up backpack mods'
 * static API methods by type name once and invokes them for the worn inventory. BlockHold patches
 * Player.SetControls so a held block is set again after each call. MainThreadDispatcher queues
 * work from other threads, drains the queue in its Update, and keeps frame timing that other
 * threads can read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace ValAgentBridge;

/// <summary>
/// Reads the backpack that each installed backpack mod's API says is worn, and nothing else.
/// </summary>
public static class BackpackCompat
{
    /// <summary>
    /// One backpack API found by reflection; takesPlayer decides whether the method is invoked with
    /// the player as its single argument or with none.
    /// </summary>
    private sealed class Source
    {
        public string mod = "";
        public System.Reflection.MethodInfo method = null!;
        public bool takesPlayer;
    }

    /// <summary>
    /// Null until Sources first runs; after that the list is reused as is, so types that only
    /// appear later are never looked up.
    /// </summary>
    private static List<Source>? _sources;

    /// <summary>
    /// Returns one entry per API whose call produced an Inventory, and an empty list for a null
    /// player. A call that returns null or another type, or throws, is skipped, so one failing mod
    /// does not hide the others.
    /// </summary>
    public static List<(string Mod, Inventory Inventory)> EquippedBackpacks(Player? player)
    {
        var result = new List<(string, Inventory)>();
        if (player == null) { return result; }
        foreach (var source in Sources())
        {
            try
            {
                if (source.method.Invoke(null, source.takesPlayer ? new object[] { player } : Array.Empty<object>()) is Inventory inventory)
                {
                    result.Add((source.mod, inventory));
                }
            }
            catch (Exception)
            {
            }
        }
        return result;
    }

    private static List<Source> Sources()
    {
        // Built on the first call and kept for every later call.
        if (_sources != null) { return _sources; }
        _sources = new List<Source>();
        // The two known APIs differ in shape: one method takes the Player, the other takes
        // nothing. The example mod's Backpacks.API matches the second.
        Add("Adventure Backpacks", "AdventureBackpacks.API.ABAPI", new[] { typeof(Player) });
        Add("Backpacks", "Backpacks.API", Type.EmptyTypes);
        return _sources;
    }

    private static void Add(string mod, string typeName, Type[] args)
    {
        var type = HarmonyLib.AccessTools.TypeByName(typeName);
        // A missing type means the mod is not installed, which is silent; the warning below is
        // only for a type that exists with an unexpected method.
        if (type == null) { return; }
        var method = HarmonyLib.AccessTools.Method(type, "GetEquippedBackpackInventory", args);
        // Invoke passes a null target and the result is tested with "is Inventory", so only a
        // static method returning exactly Inventory is accepted.
        if (method == null || !method.IsStatic || method.ReturnType != typeof(Inventory))
        {
            ValAgentBridgePlugin.ModLogger.LogWarning($"{mod} API changed (GetEquippedBackpackInventory); its backpack contents won't be shown.");
            return;
        }
        _sources!.Add(new Source { mod = mod, method = method, takesPlayer = args.Length == 1 });
    }
}

/// <summary>
/// Reflection helpers: describes objects as plain dictionaries and lists, and finds, reads and
/// writes members by a dotted path that starts with a type name.
/// </summary>
public static class Inspector
{
    /// <summary>
    /// Every binding kind, public and non-public, instance and static.
    /// </summary>
    public const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Per-collection cap: a dictionary of 120 entries gives "$count" 120, its first 50 keys, and
    /// "$more" 70.
    /// </summary>
    private const int MaxItems = 50;

    /// <param name="nodeBudget">max objects described in the whole result.</param>
    public static object? Describe(object? value, int depth, int nodeBudget = 3000)
    {
        // The budget is passed by ref so every nested Walk call draws from one shared counter for
        // the whole result.
        var budget = nodeBudget;
        return Walk(value, depth, ref budget);
    }

    private static object? Walk(object? value, int depth, ref int budget)
    {
        // Decremented before anything else, so nulls count too; with the default 3000, the 3001st
        // value visited and every one after it becomes this marker.
        if (--budget < 0) { return "(output limit reached)"; }
        if (value == null) { return null; }

        switch (value)
        {
            // UnityEngine.Object overloads ==, so a destroyed object compares equal to null
            // although the reference is set; it must be caught before any member is read.
            case UnityEngine.Object obj when obj == null:
                return "(destroyed)";
        }

        var type = value.GetType();
        // Leaf values are returned unchanged for the serializer; strings stop here and are never
        // walked as character lists below.
        if (type.IsPrimitive || value is string or decimal) { return value; }
        if (type.IsEnum) { return value.ToString(); }
        if (value is Type t) { return t.FullName; }
        if (value is Delegate d) { return $"(delegate {d.Method.DeclaringType?.Name}.{d.Method.Name})"; }

        switch (value)
        {
            case UnityEngine.Vector2: case UnityEngine.Vector3: case UnityEngine.Vector4:
            case UnityEngine.Quaternion: case UnityEngine.Color: case UnityEngine.Vector2Int: case UnityEngine.Vector3Int:
                return value.ToString();
            // Depth 0 ends the walk: Unity objects become "name (Type)", anything else just its
            // type name in parentheses.
            case UnityEngine.Object when depth <= 0:
                return $"{((UnityEngine.Object)value).name} ({type.Name})";
        }
        if (depth <= 0) { return $"({TypeName(type)})"; }

        // Tested before IEnumerable because a dictionary is also enumerable; keys become their
        // text, with a null key written as "null".
        if (value is IDictionary dict)
        {
            var map = new Dictionary<string, object?> { ["$count"] = dict.Count };
            var index = 0;
            foreach (DictionaryEntry entry in dict)
            {
                if (index++ >= MaxItems) { map["$more"] = dict.Count - MaxItems; break; }
                map[entry.Key?.ToString() ?? "null"] = Walk(entry.Value, depth - 1, ref budget);
            }
            return map;
        }
        if (value is IEnumerable enumerable)
        {
            var list = new List<object?>();
            var index = 0;
            foreach (var item in enumerable)
            {
                // Plain sequences get a marker instead of a count, since an IEnumerable need not
                // know its length.
                if (index++ >= MaxItems) { list.Add("(more items not shown)"); break; }
                list.Add(Walk(item, depth - 1, ref budget));
            }
            return list;
        }

        // Any other object becomes "$type" (and "$name" for Unity objects) plus one entry per
        // instance field, with auto-property backing fields shown under the property name.
        var members = new Dictionary<string, object?> { ["$type"] = TypeName(type) };
        if (value is UnityEngine.Object unityObject) { members["$name"] = unityObject.name; }
        List<System.Reflection.FieldInfo> fields;
        try
        {
            // InstanceFields is lazy, so type-loading errors only surface while it is enumerated;
            // ToList brings them inside this try.
            fields = InstanceFields(type).ToList();
        }
        catch (Exception e)
        {
            members["$fields"] = $"(unreadable: {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message})";
            return members;
        }
        foreach (var field in fields)
        {
            object? fieldValue;
            // A failing field becomes an error string so the remaining fields are still described.
            try { fieldValue = field.GetValue(value); }
            catch (Exception e) { fieldValue = $"(error: {e.GetType().Name})"; }
            members[CleanName(field.Name)] = Walk(fieldValue, depth - 1, ref budget);
        }
        return members;
    }

    public static IEnumerable<System.Reflection.FieldInfo> InstanceFields(Type type)
    {
        // DeclaredOnly per class up the base chain picks up private fields of base classes, which
        // a single GetFields call on the derived type would leave out.
        for (var current = type; current != null && current != typeof(object); current = current.BaseType!)
        {
            // Stops at the first Unity base type, so a MonoBehaviour subclass shows its own fields
            // and those of non-Unity bases, but not Unity's internals.
            if (IsUnityType(current)) { yield break; }
            foreach (var field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                yield return field;
            }
        }
    }

    public static bool IsUnityType(Type t) => (t.Namespace ?? "").StartsWith("UnityEngine") || t.Assembly.GetName().Name.StartsWith("UnityEngine");

    /// <summary>
    /// "&lt;Health&gt;k__BackingField" becomes "Health"; any other name is returned unchanged.
    /// </summary>
    public static string CleanName(string name) => !name.StartsWith("<") || !name.Contains(">k__BackingField") ? name : name.Substring(1, name.IndexOf('>') - 1);

    /// <summary>
    /// Generic names are rebuilt recursively, e.g. Dictionary&lt;string, List&lt;int&gt;&gt; gives
    /// "Dictionary&lt;String,List&lt;Int32&gt;&gt;".
    /// </summary>
    public static string TypeName(Type t)
    {
        if (!t.IsGenericType) { return t.Name; }
        var args = string.Join(",", t.GetGenericArguments().Select(TypeName));
        return t.Name.Split('`')[0] + "<" + args + ">";
    }

    /// <summary>
    /// The three lookup tables are rebuilt together and swapped in under this lock, so readers
    /// never see a mix of old and new tables.
    /// </summary>
    private static readonly object IndexLock = new();
    /// <summary>
    /// The cache is keyed on the number of loaded assemblies only; -1 forces the first build, and
    /// any change in count rebuilds everything.
    /// </summary>
    private static int _indexedAssemblies = -1;
    private static List<Type> _allTypes = new();
    private static Dictionary<string, Type> _byFullName = new();
    private static Dictionary<string, List<Type>> _byShortName = new();

    public static IReadOnlyList<Type> AllTypes()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        lock (IndexLock)
        {
            if (assemblies.Length == _indexedAssemblies) { return _allTypes; }
            var all = new List<Type>();
            var byFull = new Dictionary<string, Type>();
            var byShort = new Dictionary<string, List<Type>>();
            foreach (var assembly in assemblies)
            {
                if (assembly.IsDynamic) { continue; }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                foreach (var t in types)
                {
                    if (t == null) { continue; }
                    all.Add(t);
                    // '+' is replaced so a nested type "Outer+Inner" is found as "Outer.Inner";
                    // when two assemblies share a full name, the first one seen is kept.
                    var full = (t.FullName ?? t.Name).Replace('+', '.');
                    if (!byFull.ContainsKey(full)) { byFull[full] = t; }
                    // Only top-level types go into the short-name table, so a nested type can be
                    // found by full name only.
                    if (!t.IsNested)
                    {
                        if (!byShort.TryGetValue(t.Name, out var list)) { byShort[t.Name] = list = new(); }
                        list.Add(t);
                    }
                }
            }
            _allTypes = all;
            _byFullName = byFull;
            _byShortName = byShort;
            _indexedAssemblies = assemblies.Length;
            return _allTypes;
        }
    }

    /// <param name="ambiguous">set when a short name matches several types.</param>
    public static Type? ResolveType(string name, out string? ambiguous)
    {
        ambiguous = null;
        AllTypes();
        lock (IndexLock) { if (_byFullName.TryGetValue(name.Replace('+', '.'), out var type)) { return type; } }
        // A dotted name that is not an exact full name is never retried as a short name.
        if (name.Contains('.')) { return null; }
        List<Type> candidates;
        lock (IndexLock) { candidates = _byShortName.TryGetValue(name, out var list) ? list : new(); }
        if (candidates.Count == 1) { return candidates[0]; }
        if (candidates.Count > 1)
        {
            // Several types share the short name: one from assembly_valheim is preferred,
            // otherwise up to six full names are reported and null returned.
            var game = candidates.Where(t => t.Assembly.GetName().Name == "assembly_valheim").ToList();
            if (game.Count == 1) { return game[0]; }
            ambiguous = string.Join(", ", candidates.Select(t => t.FullName).Take(6));
        }
        return null;
    }

    /// <summary>Where a path ends: the type alone, or an owner and the member or list index on it.</summary>
    public sealed class PathEnd
    {
        /// <summary>
        /// Owner stays null when the member is static on OwnerType; Index stays -1 unless the last
        /// segment indexes a list.
        /// </summary>
        public Type OwnerType = typeof(object);
        public object? Owner;
        public string? Member;
        public int Index = -1;
        public bool IsTypeOnly => Member == null && Index < 0;
    }

    public static PathEnd? ResolvePath(string path, out string? error)
    {
        error = null;
        var segments = path.Split('.');
        Type? type = null;
        var tailStart = 0;
        // Longest prefix first: for "Player.m_localPlayer.m_health" it tries all three segments,
        // then two, then "Player", and stops at the first that resolves. An ambiguous prefix
        // aborts at once.
        for (var take = segments.Length; take >= 1 && type == null; take--)
        {
            var candidate = string.Join(".", segments.Take(take));
            var resolved = ResolveType(candidate, out var ambiguous);
            if (ambiguous != null) { error = $"'{candidate}' matches several types: {ambiguous}. Use the full name."; return null; }
            if (resolved != null) { type = resolved; tailStart = take; }
        }
        if (type == null) { error = $"No type found at the start of '{path}'. Try debug/find_types."; return null; }
        if (tailStart == segments.Length) { return new PathEnd { OwnerType = type }; }
        object? owner = null;
        var current = type;
        // Every segment but the last is read, starting with a null owner so the first read must
        // hit a static member; each step has to yield a live value, and a destroyed Unity object
        // counts as null.
        for (var i = tailStart; i < segments.Length - 1; i++)
        {
            if (!Step(current, owner, segments[i], out owner, out error)) { return null; }
            if (owner == null || owner is UnityEngine.Object u && u == null) { error = $"'{string.Join(".", segments.Take(i + 1))}' is null"; return null; }
            // The runtime type is used, so members declared only on a derived class are reachable
            // from the next segment on.
            current = owner.GetType();
        }
        var last = segments[segments.Length - 1];
        // A numeric last segment of 0 or more is an index only when the owner is a list; otherwise
        // it is used as a member name.
        if (int.TryParse(last, out var index) && index >= 0 && owner is IList)
        {
            return new PathEnd { OwnerType = current, Owner = owner, Index = index };
        }
        return new PathEnd { OwnerType = current, Owner = owner, Member = last };
    }

    /// <summary>
    /// ResolvePath already rejects negative indexes for lists, so only the upper bound is checked
    /// here. Member reads report the base exception, which unwraps reflection's invocation wrapper.
    /// </summary>
    public static bool Read(PathEnd end, out object? value, out string? error)
    {
        value = null; error = null;
        if (end.Index >= 0)
        {
            var list = (IList)end.Owner!;
            if (end.Index >= list.Count) { error = $"Index {end.Index} is outside 0..{list.Count - 1}"; return false; }
            value = list[end.Index]; return true;
        }
        try { return TryGetMember(end.OwnerType, end.Owner, end.Member!, out value, out error); }
        catch (Exception e) { error = $"Reading '{end.Member}' threw {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}"; return false; }
    }

    public static bool Write(PathEnd end, string text, out object? before, out object? after, out string? error)
    {
        before = after = null; error = null;
        if (end.IsTypeOnly) { error = "The path names a type, not a value."; return false; }
        if (end.Owner != null && end.OwnerType.IsValueType)
        {
            error = $"'{end.Member}' belongs to a struct copy ({end.OwnerType.Name}); writing it would change nothing. Set the whole struct one level up.";
            return false;
        }
        try
        {
            if (end.Index >= 0)
            {
                var list = (IList)end.Owner!;
                // Element type used to convert the text: an array's element, the first generic
                // argument (as for List<T>), or object, which makes ConvertText deserialize JSON.
                var type = end.OwnerType.IsArray ? end.OwnerType.GetElementType()! : end.OwnerType.IsGenericType ? end.OwnerType.GetGenericArguments()[0] : typeof(object);
                // The value is read back after setting, so the caller sees what was actually
                // stored.
                before = list[end.Index];
                list[end.Index] = ConvertText(text, type);
                after = list[end.Index];
                return true;
            }
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            // Same lookup order as TryGetMember: from the most derived class up, field, then
            // auto-property backing field, then property; a field therefore wins over a same-named
            // property.
            for (var current = end.OwnerType; current != null; current = current.BaseType!)
            {
                var field = current.GetField(end.Member!, flags | BindingFlags.DeclaredOnly)
                            ?? current.GetField("<" + end.Member + ">k__BackingField", flags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    if (field.IsLiteral) { error = $"'{end.Member}' is a constant"; return false; }
                    if (!field.IsStatic && end.Owner == null) { error = $"'{end.Member}' needs an instance"; return false; }
                    var target = field.IsStatic ? null : end.Owner;
                    before = field.GetValue(target);
                    field.SetValue(target, ConvertText(text, field.FieldType));
                    after = field.GetValue(target);
                    return true;
                }
                var property = current.GetProperty(end.Member!, flags | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    // Non-public setters are accepted, so a property with a private set can still
                    // be written.
                    var setter = property.GetSetMethod(true);
                    if (setter == null) { error = $"'{end.Member}' is read-only"; return false; }
                    if (!setter.IsStatic && end.Owner == null) { error = $"'{end.Member}' needs an instance"; return false; }
                    var target = setter.IsStatic ? null : end.Owner;
                    before = property.GetGetMethod(true)?.Invoke(target, null);
                    setter.Invoke(target, new[] { ConvertText(text, property.PropertyType) });
                    after = property.GetGetMethod(true)?.Invoke(target, null);
                    return true;
                }
            }
            error = $"{end.OwnerType.Name} has no field or property '{end.Member}'";
            return false;
        }
        catch (Exception e)
        {
            error = $"Could not set '{end.Member}': {e.GetBaseException().Message}";
            return false;
        }
    }

    /// <summary>
    /// Converts tool text to the target type: "null" gives null for reference types, enums parse
    /// case-insensitively ("idle" matches Idle), numbers use the invariant culture, and anything
    /// not handled here is parsed as JSON.
    /// </summary>
    public static object? ConvertText(string text, Type type)
    {
        if (type == typeof(string)) { return text; }
        if (text == "null" && !type.IsValueType) { return null; }
        var bare = Nullable.GetUnderlyingType(type) ?? type;
        if (bare.IsEnum) { return Enum.Parse(bare, text, true); }
        if (bare.IsPrimitive || bare == typeof(decimal)) { return Convert.ChangeType(text, bare, CultureInfo.InvariantCulture); }
        if (bare == typeof(Vector3) || bare == typeof(Vector2))
        {
            // Brackets and spaces are trimmed first, so "(1, 2)" as a Vector3 gives (1, 2, 0); a
            // Vector2 needs both parts.
            var parts = text.Trim('(', ')', '[', ']', ' ').Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return bare == typeof(Vector2)
                ? (object)new Vector2(parts[0], parts[1])
                : new Vector3(parts[0], parts.Length > 1 ? parts[1] : 0, parts.Length > 2 ? parts[2] : 0);
        }
        return Newtonsoft.Json.JsonConvert.DeserializeObject(text, bare);
    }

    private static bool Step(Type type, object? instance, string seg, out object? next, out string? error)
    {
        next = null; error = null;
        // A numeric segment is an index only when the current value is a list; unlike the last
        // segment in ResolvePath, a negative number on a list is rejected here rather than used as
        // a member name.
        if (int.TryParse(seg, out var index) && instance is IList list)
        {
            if (index < 0 || index >= list.Count) { error = $"Index {index} is outside 0..{list.Count - 1}"; return false; }
            next = list[index];
            return true;
        }
        try { return TryGetMember(type, instance, seg, out next, out error); }
        catch (Exception e) { error = $"Reading '{seg}' threw {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}"; return false; }
    }

    /// <summary>
    /// Climbs the base chain one declared level at a time, trying the field, then the compiler's
    /// "&lt;name&gt;k__BackingField", then a parameterless property that has a getter; indexers are
    /// skipped. A null instance works only for static members.
    /// </summary>
    public static bool TryGetMember(Type type, object? instance, string name, out object? value, out string? error)
    {
        value = null; error = null;
        var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        for (var current = type; current != null; current = current.BaseType!)
        {
            var field = current.GetField(name, flags | BindingFlags.DeclaredOnly)
                        ?? current.GetField("<" + name + ">k__BackingField", flags | BindingFlags.DeclaredOnly);
            if (field != null)
            {
                if (!field.IsStatic && instance == null) { error = $"'{name}' needs an instance"; return false; }
                value = field.GetValue(field.IsStatic ? null : instance);
                return true;
            }
            var property = current.GetProperty(name, flags | BindingFlags.DeclaredOnly);
            if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null)
            {
                var getter = property.GetGetMethod(true)!;
                if (!getter.IsStatic && instance == null) { error = $"'{name}' needs an instance"; return false; }
                value = getter.Invoke(getter.IsStatic ? null : instance, null);
                return true;
            }
        }
        error = $"{type.Name} has no field or property '{name}'";
        return false;
    }
}

/// <summary>Keeps the local player's block raised until it is released.</summary>
public static class BlockHold
{
    /// <summary>
    /// The player whose block is being kept raised; null when nothing is held.
    /// </summary>
    private static Player? _held;
    /// <summary>
    /// The Harmony patch is applied only once, on the first request to hold.
    /// </summary>
    private static bool _patched;
    private static HarmonyLib.AccessTools.FieldRef<Character, bool> _blocking = null!;

    /// <param name="active">false releases the hold.</param>
    public static string? Set(Player player, bool active)
    {
        if (!active)
        {
            // Releasing clears m_blocking only when the same player is held; otherwise it just
            // forgets the hold.
            if (_held != null && _held == player && _blocking != null) { _blocking(player) = false; }
            _held = null;
            return null;
        }
        if (!_patched)
        {
            try
            {
                // By-ref access to Character.m_blocking, so the assignments below write the field
                // directly.
                _blocking = HarmonyLib.AccessTools.FieldRefAccess<Character, bool>("m_blocking");
                var setControls = HarmonyLib.AccessTools.DeclaredMethod(typeof(Player), "SetControls");
                if (setControls == null) { return "Player.SetControls not found; blocking can't be held."; }
                new HarmonyLib.Harmony("TeldeNor.ValAgentBridge.block")
                    .Patch(setControls, postfix: new HarmonyLib.HarmonyMethod(typeof(BlockHold), nameof(SetControlsPostfix)));
                _patched = true;
            }
            catch (Exception e) { return "Blocking can't be held: " + e.GetBaseException().Message; }
        }
        _held = player;
        // Raised now, and the postfix raises it again after every later SetControls call until
        // released.
        _blocking(player) = true;
        return null;
    }

    private static void SetControlsPostfix(Player __instance)
    {
        if (_held == null) { return; }
        // If the held player is no longer the local player, the hold is dropped for good.
        if (_held != Player.m_localPlayer) { _held = null; return; }
        if (__instance == _held) { _blocking(__instance) = true; }
    }
}

/// <summary>
/// Moves work onto the Unity main thread. Unity may only be touched there so every game object
/// access from a request goes through this queue instead of running on the socket thread.
/// </summary>
public class MainThreadDispatcher : MonoBehaviour
{
    private static MainThreadDispatcher? _instance;
    private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> ExecutionQueue = new();
    /// <summary>
    /// -1 until Init runs, so until then every Run call goes through the queue.
    /// </summary>
    private static int _mainThreadId = -1;

    public static MainThreadDispatcher Instance
    {
        get
        {
            // Unity's null check also catches a destroyed dispatcher, which is then recreated;
            // DontDestroyOnLoad keeps it across scene loads.
            if (_instance == null)
            {
                var go = new GameObject("ValAgentBridge_MainThreadDispatcher");
                _instance = go.AddComponent<MainThreadDispatcher>();
                DontDestroyOnLoad(go);
            }
            return _instance;
        }
    }

    /// <summary>
    /// Records the calling thread as the main thread and creates the dispatcher; call it from the main thread.
    /// </summary>
    public static void Init()
    {
        _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        _ = Instance;
    }

    public void Enqueue(Action action) => ExecutionQueue.Enqueue(action);

    /// <summary>
    /// Runs <paramref name="work"/> on the main thread and returns its result to the calling thread,
    /// which is what lets a tool call read or write game objects safely.
    /// </summary>
    public static T Run<T>(Func<T> work, int timeoutMs = 10000)
    {
        // On the main thread the work runs inline; queueing it and waiting would block the very
        // Update that has to drain the queue.
        if (Thread.CurrentThread.ManagedThreadId == _mainThreadId) { return work(); }
        var tcs = new System.Threading.Tasks.TaskCompletionSource<T>();
        Instance.Enqueue(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        // On timeout the action stays queued and may still run later; its result is then
        // discarded.
        if (!tcs.Task.Wait(timeoutMs))
        {
            throw new TimeoutException("The game's main thread did not answer in time (loading screen or paused?)");
        }
        // A failure in the work is rethrown here wrapped by the task, which is why RunTool uses
        // GetBaseException.
        return tcs.Task.Result;
    }

    /// <summary>
    /// Runs <paramref name="work"/> on the main thread and returns its result, or a (success, error)
    /// object with success=false when it times out or throws.
    /// </summary>
    public static object RunTool(Func<object> work, int timeoutMs = 15000)
    {
        // Both failures become a success=false object, so tool callers get an answer instead of an
        // exception.
        try { return Run(work, timeoutMs); }
        catch (TimeoutException) { return new { success = false, error = "The game's main thread did not answer in time (loading screen or paused?). The action may still happen when the game catches up." }; }
        catch (Exception e) { var x = e.GetBaseException(); return new { success = false, error = x.GetType().Name + ": " + x.Message }; }
    }

    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    private static long _lastFrameMs = -1;
    /// <summary>
    /// Slot frame &amp; 255 stores frame + 1 so the zeroed slots never match. Frame 300 writes 301
    /// into slot 44; WorkedInFrame(44) then expects 45 and returns false.
    /// </summary>
    private static readonly int[] WorkRing = new int[256];       // frame index + 1, per slot (never 0)
    private static float _smoothedFrameMs;
    public static double LastWorkMs;
    public static int LastWorkFrame = -1;
    public static long WorkFrames;

    /// <summary>How long ago Update last ran, in ms; -1 before the first Update.</summary>
    public static long FrameAgeMs => Interlocked.Read(ref _lastFrameMs) < 0 ? -1 : Clock.ElapsedMilliseconds - Interlocked.Read(ref _lastFrameMs);

    /// <summary>Smoothed main-thread frame time in ms (EMA); ~1000/fps.</summary>
    public static float FrameMs => _smoothedFrameMs;

    /// <summary>Whether queued work ran during that frame's Update (remembered for the last 256 frames).</summary>
    public static bool WorkedInFrame(int frame) => frame >= 0 && WorkRing[frame & 255] == frame + 1;

    private void Update()
    {
        Interlocked.Exchange(ref _lastFrameMs, Clock.ElapsedMilliseconds);
        var now = Time.unscaledDeltaTime * 1000f;
        // Exponential average, seeded by the first frame: smoothed 16 and this frame 33 gives 16 ×
        // 0.9 + 33 × 0.1 = 17.7.
        _smoothedFrameMs = _smoothedFrameMs <= 0 ? now : _smoothedFrameMs * 0.9f + now * 0.1f;
        // Runs every frame, before the queue check, and its exceptions are swallowed so they
        // cannot stop the queued work.
        try { OwnerControl.Watch(); } catch (Exception) { }
        // Frames with nothing queued return here, so the work statistics below change only on
        // frames that ran work.
        if (ExecutionQueue.IsEmpty) { return; }
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        // Drains everything, including actions queued while draining; a failing action is logged
        // and the rest still run.
        while (ExecutionQueue.TryDequeue(out var action))
        {
            try { action.Invoke(); }
            catch (Exception e) { ValAgentBridgePlugin.ModLogger.LogError($"Queued bridge work failed: {e}"); }
        }
        var frame = Time.frameCount;
        WorkRing[frame & 0xFF] = frame + 1;
        LastWorkMs = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        LastWorkFrame = frame;
        WorkFrames++;
    }
}
