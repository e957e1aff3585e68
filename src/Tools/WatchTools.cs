/*
 * Attaches Harmony patches to methods chosen at runtime and records the calls they receive. Start
 * resolves a type and its matching overloads, registers a Watch for each in the shared ByMethod
 * map, and then patches it with a postfix and a finalizer. Both of those route into Record, which
 * looks the method up in ByMethod, updates the counters and stores details until the keep limit is
 * reached. List and Read report from the map while holding each Watch's lock, and Stop unpatches
 * methods and removes their entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Lib.GAB.Tools;

namespace ValAgentBridge.Tools
{
    /// <summary>
    /// Watch a method and record what it is called with and what it returns, without a
    /// recompile. A postfix on each overload counts calls and keeps the first N in detail.
    /// </summary>
    public class WatchTools
    {
        /// <summary>
        /// A single Harmony instance owns every watch patch. Stop unpatches by this instance's id,
        /// which removes only these patches and leaves other patches on the same method in place.
        /// </summary>
        static readonly Harmony WatchHarmony = new Harmony("TeldeNor.ValAgentBridge.watch");
        /// <summary>
        /// Keyed by the MethodBase that Harmony passes to the patches as __originalMethod. Start
        /// and Stop write it, and Record reads it on whatever thread a watched method runs on.
        /// </summary>
        static readonly ConcurrentDictionary<MethodBase, Watch> ByMethod = new ConcurrentDictionary<MethodBase, Watch>();

        /// <summary>One recorded call.</summary>
        sealed class Call
        {
            /// <summary>
            /// The position of this call among all completed calls of the watch, counting normal
            /// returns and exceptions together. Read's since parameter filters on this number.
            /// </summary>
            public long n;
            public double atSeconds;
            /// <summary>
            /// The owner description from DescribeOwner. It is null for static methods and for
            /// exception records, which receive no instance.
            /// </summary>
            public string on;
            /// <summary>
            /// A list of name/value pairs, one per declared parameter. It is null for exception
            /// records.
            /// </summary>
            public object args;
            public object returned;
            public string threw;
        }

        /// <summary>Everything about one watched overload.</summary>
        sealed class Watch
        {
            public int id;
            public MethodBase method;
            public string label = "";
            /// <summary>
            /// The detail cap, from 0 to 500. At 0, calls are only counted.
            /// </summary>
            public int keep;
            public int argDepth;
            /// <summary>
            /// calls counts normal returns and exceptions counts throws, so a call that throws is
            /// counted once, in exceptions only.
            /// </summary>
            public long calls;
            public long exceptions;
            /// <summary>
            /// Guarded by locking the Watch object itself; Record, List and ReadOne all take that
            /// lock.
            /// </summary>
            public readonly List<Call> recorded = new List<Call>();
            /// <summary>
            /// Started when the Watch is created, just before patching, so each atSeconds is
            /// measured from that point.
            /// </summary>
            public readonly Stopwatch clock = Stopwatch.StartNew();
        }

        [Tool("debug/watch_start", Description =
            "Start watching a method: every call is counted, the first N are recorded " +
            "with arguments, return value and exceptions. Overloads are all watched unless argCount is given.")]
        public object Start(
            [ToolParameter(Description = "Type name, full or short (see debug/find_types)")] string type,
            [ToolParameter(Description = "Method name; property getters are 'get_Name'")] string method,
            [ToolParameter(Description = "Only the overload with this many parameters (-1 = all)")] int argCount = -1,
            [ToolParameter(Description = "How many calls to record in detail (default 50, max 500); all calls are still counted")] int keep = 50,
            [ToolParameter(Description = "Levels of fields shown for arguments and results (default 1, max 3)")] int depth = 1)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                // ambiguous names the candidates when several types match, which produces a
                // different error from "no such type".
                Type t = Inspector.ResolveType(type, out var ambiguous);
                if (t == null)
                    return new { success = false, error = ambiguous != null ? $"'{type}' matches several types: {ambiguous}" : $"No type '{type}'. Try debug/find_types." };

                // DeclaredOnly restricts methods to those this type declares itself. Constructors
                // are added only when the name is ".ctor", so a static constructor (.cctor) never
                // matches.
                BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
                List<MethodBase> overloads = t.GetMethods(all).Cast<MethodBase>()
                    .Concat(method == ".ctor" ? t.GetConstructors(all & ~BindingFlags.DeclaredOnly).Cast<MethodBase>() : new MethodBase[0])
                    .Where(m => m.Name == method && (argCount < 0 || m.GetParameters().Length == argCount))
                    .ToList();
                if (overloads.Count == 0)
                    return new { success = false, error = $"{t.Name} declares no method '{method}'" + (argCount >= 0 ? $" with {argCount} parameter(s)" : "") };

                var started = new List<object>();
                foreach (var m in overloads)
                {
                    string label = $"{t.FullName}.{m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name))})";
                    // Abstract and open generic methods are reported as not watched, and the loop
                    // continues with the other overloads.
                    if (m.IsAbstract || m.ContainsGenericParameters)
                    {
                        started.Add(new { method = label, watching = false, note = "abstract or generic; can't be patched" });
                        continue;
                    }
                    // An overload that is already watched keeps its existing Watch and settings;
                    // the keep and depth given in this call are ignored for it.
                    if (ByMethod.ContainsKey(m))
                    {
                        started.Add(new { method = label, watching = true, note = "already watched", id = ByMethod[m].id });
                        continue;
                    }

                    // keep and depth are clamped: keep 1000 becomes 500, depth 5 becomes 3, and
                    // negatives become 0. Ids come from an atomic increment starting at 1.
                    var watch = new Watch
                    {
                        id = Interlocked.Increment(ref _nextId),
                        method = m,
                        label = label,
                        keep = UnityEngine.Mathf.Clamp(keep, 0, 500),
                        argDepth = UnityEngine.Mathf.Clamp(depth, 0, 3)
                    };
                    // The Watch is registered before patching because Record ignores methods that
                    // are not in ByMethod. If patching fails, the entry is removed again so no
                    // inactive watch is listed.
                    ByMethod[m] = watch;

                    try
                    {
                        // Harmony skips postfixes when the original throws, while the finalizer
                        // runs either way and records only when there is an exception. Together
                        // they route each call to Record once.
                        WatchHarmony.Patch(m,
                            postfix: new HarmonyMethod(PostfixFor(m)),
                            finalizer: new HarmonyMethod(typeof(WatchTools), nameof(Finalizer)));
                    }
                    catch (Exception ex)
                    {
                        ByMethod.TryRemove(m, out _);
                        started.Add(new { method = label, watching = false, note = "patch failed: " + ex.GetBaseException().Message });
                        continue;
                    }

                    // Very small methods may be inlined by Mono, so some calls can bypass the patch.
                    int ilSize = SafeIlSize(m);
                    // An unreadable size of -1 gives no note; a size under 20 bytes adds the
                    // inlining warning.
                    started.Add(new
                    {
                        method = label,
                        watching = true,
                        id = watch.id,
                        note = ilSize >= 0 && ilSize < 20
                            ? $"tiny method ({ilSize} bytes of IL): Mono may inline it, so calls from other code may not be seen"
                            : null
                    });
                    ValAgentBridgePlugin.ModLogger.LogInfo($"debug/watch_start #{watch.id}: {label}");
                }

                return new { success = true, watches = started };
            });
        }

        /// <summary>
        /// The last id handed out. Ids are never reused after Stop.
        /// </summary>
        private static int _nextId;

        [Tool("debug/watch_list", Description = "The active watches with their call counts.")]
        public object List()
        {
            // Runs on the calling thread without RunTool. Each row is built under its watch's
            // lock, so the counts and the recorded size agree with each other.
            var rows = ByMethod.Values.OrderBy(w => w.id).Select(w =>
            {
                lock (w) return new { id = w.id, method = w.label, calls = w.calls, exceptions = w.exceptions,
                    recorded = w.recorded.Count, keep = w.keep, seconds = Math.Round(w.clock.Elapsed.TotalSeconds, 1) };
            }).ToList();
            return new { success = true, count = rows.Count, watches = rows };
        }

        [Tool("debug/watch_read", Description =
            "The recorded calls of a watch (arguments, return value, exceptions, seconds since the watch started), " +
            "or of every watch with id 0 (as debug/watch_stop).")]
        public object Read(
            [ToolParameter(Description = "Watch id from debug/watch_start or debug/watch_list, or 0 for all (default)")] int id = 0,
            [ToolParameter(Description = "Only calls after this call number (default 0)")] long since = 0,
            [ToolParameter(Description = "true = clear the recording afterwards so the next N calls get recorded")] bool clear = false)
        {
            // With id 0, since and clear apply to every watch, and the per-watch entries carry no
            // success flag of their own.
            if (id == 0)
            {
                var watches = ByMethod.Values.OrderBy(x => x.id).ToList();
                if (watches.Count == 0)
                    return new { success = false, error = "No watches running. Start one with debug/watch_start." };
                return new { success = true, count = watches.Count, watches = watches.Select(x => ReadOne(x, false, since, clear)).ToList() };
            }
            var watch = ByMethod.Values.FirstOrDefault(x => x.id == id);
            if (watch == null)
                return new { success = false, error = $"No watch #{id}. Use debug/watch_list (or id 0 for all)." };

            return ReadOne(watch, true, since, clear);
        }

        /// <summary>One watch's recording; withSuccess is false when used inside the all-watches list.</summary>
        private static object ReadOne(Watch w, bool withSuccess, long since, bool clear)
        {
            lock (w)
            {
                // The matching calls are copied before any clearing; for example, since=10 with
                // calls 1–50 recorded returns 11–50. Clearing empties the list but not the
                // counters, so recording resumes and new entries are numbered from the running
                // totals.
                var calls = w.recorded.Where(c => c.n > since).ToList();
                if (clear)
                    w.recorded.Clear();
                if (!withSuccess)
                    return new { id = w.id, method = w.label, totalCalls = w.calls, exceptions = w.exceptions, calls = calls };
                return new { success = true, id = w.id, method = w.label, totalCalls = w.calls, exceptions = w.exceptions, calls = calls };
            }
        }

        [Tool("debug/watch_stop", Description = "Stop a watch (removes its patch), or all watches with id 0.")]
        public object Stop(
            [ToolParameter(Description = "Watch id, or 0 for all")] int id = 0)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                // The selection is copied into a list first, so removing entries from ByMethod
                // inside the loop does not disturb the iteration.
                var picked = ByMethod.Values.Where(w => id == 0 || w.id == id).ToList();
                if (picked.Count == 0)
                    return new { success = false, error = id == 0 ? "No watches running." : $"No watch #{id}." };
                foreach (var w in picked)
                {
                    // The patch is removed before the map entry. Calls arriving in between still
                    // find their Watch, and once the entry is removed Record ignores the method.
                    WatchHarmony.Unpatch(w.method, HarmonyPatchType.All, WatchHarmony.Id);
                    ByMethod.TryRemove(w.method, out _);
                }
                // calls in the reply counts normal returns only; exceptions are not added to it.
                return new { success = true, stopped = picked.Select(w => new { id = w.id, method = w.label, calls = w.calls }).ToList() };
            });
        }

        /// <summary>Pick the postfix variant that matches the method's return type.</summary>
        static MethodInfo PostfixFor(MethodBase m)
        {
            // Constructors are not MethodInfo, so they always map to a Void variant. For example,
            // a static method returning int maps to "StaticResult", and an instance constructor
            // maps to "InstanceVoid".
            bool hasResult = m is MethodInfo mi && mi.ReturnType != typeof(void);
            string name = (m.IsStatic ? "Static" : "Instance") + (hasResult ? "Result" : "Void");
            return AccessTools.Method(typeof(WatchTools), name);
        }

        /// <summary>Postfix for an instance method that returns a value.</summary>
        static void InstanceResult(object __instance, object[] __args, object __result, MethodBase __originalMethod)
            => Record(__originalMethod, __instance, __args, __result, null);

        /// <summary>Postfix for an instance void method.</summary>
        static void InstanceVoid(object __instance, object[] __args, MethodBase __originalMethod)
            => Record(__originalMethod, __instance, __args, null, null);

        /// <summary>Postfix for a static method that returns a value.</summary>
        static void StaticResult(object[] __args, object __result, MethodBase __originalMethod)
            => Record(__originalMethod, null, __args, __result, null);

        /// <summary>Postfix for a static void method.</summary>
        static void StaticVoid(object[] __args, MethodBase __originalMethod)
            => Record(__originalMethod, null, __args, null, null);

        /// <summary>Records exceptions thrown by a watched method.</summary>
        static void Finalizer(Exception __exception, MethodBase __originalMethod)
        {
            // Runs after every watched call, but records only when an exception was thrown, with
            // no instance or arguments.
            if (__exception != null) Record(__originalMethod, null, null, null, __exception);
        }

        static void Record(MethodBase method, object instance, object[] args, object result, Exception ex)
        {
            // Calls to a method that is no longer in ByMethod are ignored.
            if (!ByMethod.TryGetValue(method, out var w)) return;
            // Any failure while building the record is swallowed, so the watched method's caller
            // never sees an exception from recording. The counters for that call may already have
            // been incremented.
            try
            {
                lock (w)
                {
                    // The counters are updated before the keep check, so calls beyond the keep
                    // limit are still counted.
                    if (ex == null) w.calls++; else w.exceptions++;
                    if (w.recorded.Count >= w.keep) return;
                    // n is the sum after incrementing. For example, after 3 returns and 1 throw,
                    // the next return brings calls to 4 and gets number 5.
                    w.recorded.Add(new Call
                    {
                        n = w.calls + w.exceptions,
                        atSeconds = Math.Round(w.clock.Elapsed.TotalSeconds, 3),
                        on = instance == null ? null : DescribeOwner(instance),
                        args = args == null ? null : method.GetParameters().Select((p, i) => new
                        {
                            name = p.Name,
                            value = i < args.Length ? Inspector.Describe(args[i], w.argDepth, 300) : null
                        }).ToList(),
                        returned = ex == null ? Inspector.Describe(result, w.argDepth, 300) : null,
                        threw = ex == null ? null : ex.GetType().Name + ": " + ex.Message
                    });
                }
            }
            catch { }
        }

        /// <summary>What the method was called on; Unity objects show their name.</summary>
        static string DescribeOwner(object instance)
        {
            // Unity's null overload reports a destroyed object as "(destroyed)" instead of reading
            // its name.
            if (instance is UnityEngine.Object uo)
                return uo == null ? "(destroyed)" : uo.name + " (" + instance.GetType().Name + ")";
            return instance.GetType().Name;
        }

        /// <summary>IL size of the method body, or -1 when there is none or it can't be read.</summary>
        static int SafeIlSize(MethodBase m)
        {
            // Any reflection failure becomes -1, which Start treats as an unknown size, and then
            // it gives no inlining note.
            try { return m.GetMethodBody()?.GetILAsByteArray()?.Length ?? -1; }
            catch { return -1; }
        }
    }
}
