/*
 * Browses and searches the Unity object tree and can switch one object on or off, each as a bridge
 * tool. The work runs on the main thread through MainThreadDispatcher.RunTool with a 15000 ms
 * limit. All three tools find their starting object through FindStart, which takes an instanceId
 * before a path of names. They list roots through LoadedScenes, which adds the DontDestroyOnLoad
 * scene, found once with a probe object and cached in a static field. SceneTree builds nested
 * Node/Children results that share one size budget passed by ref, while FindObjects walks the tree
 * with an explicit stack bounded by MaxVisited. PathOf writes paths in the same names-from-a-root
 * form that FindStart parses, so answers can be passed back as starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ValAgentBridge.Tools
{
    /// <summary>
    /// Debug tools for looking at the Unity object tree.
    /// </summary>
    public class SceneTools
    {
        // Upper bound on how many objects one search walks, so a deep or huge tree cannot hold
        // the game's main thread for long.
        private const int MaxVisited = 300000;

        // Objects moved by DontDestroyOnLoad live in a scene of their own, which
        // SceneManager.GetSceneAt() does not list, so it is located once through a probe
        // object that DontDestroyOnLoad keeps.
        private static Scene? _keptScene;

        [Lib.GAB.Tools.Tool("debug/scene_tree", Description =
            "Browse the tree of Unity objects: without a start, the root objects of every loaded " +
            "scene (and the ones kept across scenes, where mods and the game keep managers). Each " +
            "object has its name, instanceId, active state, component types and children. Many " +
            "same-named children (e.g. thousands of trees) are counted by name instead of listed. " +
            "Reads only.")]
        public object SceneTree(
            [Lib.GAB.Tools.ToolParameter(Description =
                "Start at this object: its path of names from a root, e.g. '_GameMain/GUI/PixelFix' (optional)")]
            string path = "",
            [Lib.GAB.Tools.ToolParameter(Description =
                "Or start at this instanceId (from this tool, debug/find_objects or player/get_visible_objects)")]
            int instanceId = 0,
            [Lib.GAB.Tools.ToolParameter(Description = "Levels of children to show (default 2, max 6)")]
            int depth = 2,
            [Lib.GAB.Tools.ToolParameter(Description =
                "Most children listed per object; above this they are counted by name (default 40)")]
            int maxChildren = 40,
            [Lib.GAB.Tools.ToolParameter(Description =
                "Show inactive (hidden) objects too (default true)")]
            bool includeInactive = true)
        {
            // Inputs are clamped before the work goes to the main thread: depth 9 becomes 6 and
            // maxChildren 0 becomes 1, so Children always has room to list or summarise at least
            // one entry.
            depth = Mathf.Clamp(depth, 0, 6);
            maxChildren = Mathf.Clamp(maxChildren, 1, 500);
            return MainThreadDispatcher.RunTool(() =>
            {
                // One node budget for the whole answer, passed by ref through every Node and
                // Children call. Each listed node costs one and each summary costs its singles
                // plus maxChildren. A value below zero at the end is reported as truncated.
                var budget = 2000;
                // With no start given, every scene from LoadedScenes is listed with its filtered
                // roots. Scenes are visited in order, so a large early scene can spend the budget
                // and later scenes come out summarised.
                if (path.Length == 0 && instanceId == 0)
                {
                    var roots = LoadedScenes()
                        .Select(s =>
                        {
                            // rootCount counts roots after the inactive filter, not every root of
                            // the scene.
                            var objects = s.GetRootGameObjects()
                                .Where(g => includeInactive || g.activeSelf)
                                .ToList();
                            return (object)new
                            {
                                scene = s.name,
                                rootCount = objects.Count,
                                roots = Children(objects.Select(g => g.transform).ToList(),
                                    depth, maxChildren, includeInactive, ref budget),
                            };
                        })
                        .ToList();
                    return new { success = true, scenes = roots, truncated = budget < 0 };
                }

                string warning;
                // A warning from an ambiguous path is passed through instead of refusing the call,
                // since this tool does not change anything.
                var t = FindStart(path, instanceId, out var error, out warning);
                if (t == null) return new { success = false, error = error };

                // The start node itself is always built, even at depth 0; only its children depend
                // on depth and budget.
                var node = Node(t, depth, maxChildren, includeInactive, ref budget);
                return new
                {
                    success = true,
                    path = PathOf(t),
                    scene = t.gameObject.scene.name,
                    warning = warning,
                    node = node,
                    truncated = budget < 0,
                };
            }, 15000);
        }

        [Lib.GAB.Tools.Tool("debug/find_objects", Description =
            "Search the Unity object tree (all loaded scenes, or below one object) for objects whose name " +
            "contains a text and/or that have a component whose type name contains a text, e.g. component " +
            "'Canvas' or 'Light'. Returns path, instanceId, position and components of each. Reads only.")]
        public object FindObjects(
            [Lib.GAB.Tools.ToolParameter(Description = "Text the object's name contains (optional if component is given)")]
            string name = "",
            [Lib.GAB.Tools.ToolParameter(Description = "Text a component's type name contains, e.g. 'Canvas', 'ParticleSystem', 'Smelter' (optional)")]
            string component = "",
            [Lib.GAB.Tools.ToolParameter(Description = "Only below this object: path of names from a root (optional)")]
            string under = "",
            [Lib.GAB.Tools.ToolParameter(Description = "Or only below this instanceId (optional)")]
            int underId = 0,
            [Lib.GAB.Tools.ToolParameter(Description = "Include inactive (hidden) objects (default true)")]
            bool includeInactive = true,
            [Lib.GAB.Tools.ToolParameter(Description = "Max results (default 50)")]
            int limit = 50)
        {
            // At least one filter is required. This is checked before dispatch, so an empty query
            // never reaches the main thread.
            if (name.Length == 0 && component.Length == 0)
                return new { success = false, error = "Give name and/or component." };
            limit = Mathf.Clamp(limit, 1, 500);

            return MainThreadDispatcher.RunTool(() =>
            {
                string warning;
                var roots = new List<Transform>();
                // A scoped search includes the start object itself, because it is the first thing
                // popped from the stack.
                if (under.Length > 0 || underId != 0)
                {
                    var start = FindStart(under, underId, out var error, out warning);
                    if (start == null) return new { success = false, error = error };
                    roots.Add(start);
                }
                else
                {
                    roots.AddRange(LoadedScenes().SelectMany(s => s.GetRootGameObjects())
                        .Select(g => g.transform));
                    warning = null;
                }

                var results = new List<object>();
                var found = 0;
                var visited = 0;
                // The cast makes Reverse the LINQ copy rather than List.Reverse, which reorders in
                // place and returns nothing. Pushing in reverse lets the first root pop first, and
                // children are pushed last to first below for the same reason, giving a
                // depth-first walk in hierarchy order.
                var stack = new Stack<Transform>(((IEnumerable<Transform>)roots).Reverse());
                // The walk stops after MaxVisited counted objects even if objects are still
                // stacked; stoppedEarly then tells the caller the results may be incomplete.
                while (stack.Count > 0 && visited < MaxVisited)
                {
                    var t = stack.Pop();
                    if (t == null) continue;
                    var go = t.gameObject;
                    // Skipping an inactive object before its children are pushed drops its whole
                    // subtree. With includeInactive false, nothing below a hidden object is
                    // searched, and skipped objects do not count toward visited.
                    if (!includeInactive && !go.activeSelf) continue;
                    visited++;

                    if (Matches(go, name, component))
                    {
                        // found keeps counting past limit, so matched reports the true total: with
                        // limit 50 and 120 matches, matched is 120 and shown is 50.
                        found++;
                        if (found <= limit)
                        {
                            var p = t.position;
                            results.Add(new
                            {
                                path = PathOf(t),
                                scene = go.scene.name,
                                instanceId = go.GetInstanceID(),
                                active = go.activeInHierarchy,
                                position = new { x = p.x, y = p.y, z = p.z },
                                components = ComponentNames(go),
                            });
                        }
                    }

                    for (var i = t.childCount - 1; i >= 0; i--)
                        stack.Push(t.GetChild(i));
                }

                return new
                {
                    success = true,
                    warning = warning,
                    matched = found,
                    shown = results.Count,
                    visited = visited,
                    stoppedEarly = visited >= MaxVisited,
                    objects = results,
                };
            }, 15000);
        }

        [Lib.GAB.Tools.Tool("debug/set_active", Description =
            "(cheat) Switch a Unity object on or off, like hiding it, e.g. a mod's object, a menu part or an " +
            "effect, to see whether a problem or a frame-time cost goes with it. Its children go with it. Not " +
            "saved: a world object switched off comes back when it is reloaded. Switch it back afterwards " +
            "(the answer gives before). Logged.")]
        public object SetActive(
            [Lib.GAB.Tools.ToolParameter(Description = "true = on, false = off")]
            bool active,
            [Lib.GAB.Tools.ToolParameter(Description = "The object's instanceId (from debug/scene_tree or debug/find_objects)")]
            int instanceId = 0,
            [Lib.GAB.Tools.ToolParameter(Description = "Or its path of names from a root, e.g. '_GameMain/LoadingGUI'")]
            string path = "")
        {
            // Either identifier is required. When both are given, FindStart uses the instanceId
            // and ignores the path.
            if (instanceId == 0 && path.Length == 0)
                return new { success = false, error = "Give instanceId or path." };

            return MainThreadDispatcher.RunTool(() =>
            {
                var t = FindStart(path, instanceId, out var error, out var warning);
                if (t == null) return new { success = false, error = error };
                // Unlike the read tools, this one refuses an ambiguous path so that a change never
                // lands on an object picked by guess; the caller has to pass an instanceId
                // instead.
                if (warning != null) return new { success = false, error = warning };

                var go = t.gameObject;
                // The local player object is refused whether the call would switch it on or off.
                if (Player.m_localPlayer != null && go == Player.m_localPlayer.gameObject)
                    return new { success = false, error = "That is the player character; switching it off breaks the game." };
                // Switching off an object of the bridge would cut its own connection.
                var ours = typeof(SceneTools).Assembly;
                // Only switching off is checked. The search includes inactive descendants (the
                // true argument), so a bridge component anywhere below the object blocks the call,
                // because switching off a parent also stops its children.
                if (!active && go.GetComponentsInChildren<Component>(true)
                        .Any(c => c != null && c.GetType().Assembly == ours))
                    return new { success = false, error = "That object holds part of ValAgentBridge; switching it off would cut the connection." };

                // activeSelf is read before the change so the answer and the log give the value
                // needed to switch the object back.
                var before = go.activeSelf;
                go.SetActive(active);
                ValAgentBridgePlugin.ModLogger.LogInfo(
                    $"debug/set_active: {PathOf(t)} (instanceId {go.GetInstanceID()}): {before} -> {go.activeSelf}");
                // activeInHierarchy is returned because an object switched on under an inactive
                // parent still does not show.
                return new
                {
                    success = true,
                    path = PathOf(t),
                    instanceId = go.GetInstanceID(),
                    before = before,
                    after = go.activeSelf,
                    activeInHierarchy = go.activeInHierarchy,
                    note = go.activeSelf && !go.activeInHierarchy
                        ? "On, but a parent is off, so it still doesn't show." : null,
                };
            }, 15000);
        }

        // One node of the tree, with its children when depth allows and the budget is not spent.
        private static object Node(Transform t, int depth, int maxChildren, bool includeInactive, ref int budget)
        {
            // Each node costs one unit of budget whether or not its children are expanded.
            budget--;
            var go = t.gameObject;
            var node = new Dictionary<string, object>
            {
                { "name", go.name },
                { "instanceId", go.GetInstanceID() },
                { "active", go.activeSelf },
                { "components", ComponentNames(go) },
                { "childCount", t.childCount },
            };
            // hiddenByParent marks objects that are on themselves but off through an ancestor.
            if (go.activeSelf && !go.activeInHierarchy)
                node["hiddenByParent"] = true;

            // childCount above is the raw count including inactive children, while the list below
            // applies the filter, so the two can differ. At depth 0 a node shows childCount but
            // has no children entry.
            if (t.childCount > 0 && depth > 0)
            {
                var kids = new List<Transform>(t.childCount);
                for (var i = 0; i < t.childCount; i++)
                {
                    var c = t.GetChild(i);
                    if (includeInactive || c.gameObject.activeSelf) kids.Add(c);
                }
                node["children"] = Children(kids, depth - 1, maxChildren, includeInactive, ref budget);
            }
            return node;
        }

        // Lists children when there are few and the budget holds; otherwise counts them by name,
        // listing the ones that occur once (instanceIds can be passed as a start to go in).
        private static object Children(List<Transform> kids, int depth, int maxChildren,
            bool includeInactive, ref int budget)
        {
            // Listing needs both few enough kids and a budget strictly above their count. With
            // budget 30 and 25 kids, all are listed; with budget 20 the same 25 fall to the
            // summary even though 25 is within maxChildren, which is the case the size-limit
            // wording in the note covers.
            if (kids.Count <= maxChildren && budget > kids.Count)
            {
                var listed = new List<object>(kids.Count);
                foreach (var k in kids) listed.Add(Node(k, depth, maxChildren, includeInactive, ref budget));
                return listed;
            }

            // Grouping is by exact name. Names that occur once are shown one by one; repeated
            // names appear only as a count with the first object's id.
            var groups = kids.GroupBy(k => k.name).ToList();
            // Singles are ordered so that names ending in (Clone) come last; OrderBy is stable, so
            // the others keep their hierarchy order. At most maxChildren are taken.
            var single = groups.Where(g => g.Count() == 1).Select(g => g.First())
                .OrderBy(k => k.name.EndsWith("(Clone)") ? 1 : 0).Take(maxChildren).ToList();
            // The summary charges its singles plus maxChildren no matter how many name groups are
            // actually shown, which can push budget below zero and mark the answer truncated.
            budget -= single.Count + maxChildren;
            // Repeated names are sorted by count, largest first, so the biggest groups survive the
            // cut to maxChildren.
            var byName = groups.Where(g => g.Count() > 1)
                .Select(g => new { name = g.Key, count = g.Count(),
                    firstInstanceId = g.First().gameObject.GetInstanceID() })
                .OrderByDescending(g => g.count).ToList();
            // moreSingle and moreNames report how many singles and groups were cut. For example,
            // 60 unique names with maxChildren 40 give 40 listed and moreSingle 20.
            return new
            {
                note = (kids.Count <= maxChildren
                    ? $"{kids.Count} objects, shown in short because the answer reached its size limit " +
                      "(ask for less depth or start lower down)"
                    : $"{kids.Count} objects") +
                    "; names that occur once are listed, the rest counted by name. Use debug/find_objects " +
                    "or a firstInstanceId to look at one",
                single = single.Select(k => (object)new
                {
                    name = k.name,
                    instanceId = k.gameObject.GetInstanceID(),
                    active = k.gameObject.activeSelf,
                    childCount = k.childCount,
                    components = ComponentNames(k.gameObject),
                }).ToList(),
                moreSingle = Math.Max(0, groups.Count(g => g.Count() == 1) - single.Count),
                byName = byName.Take(maxChildren).ToList<object>(),
                moreNames = Math.Max(0, byName.Count - maxChildren),
            };
        }

        /// <summary>
        /// Case-insensitive substring tests, and an empty text is no filter; when both texts are
        /// given, both must hold. The component test uses the short type name and skips null
        /// entries, so 'Light' matches any component type whose name contains it.
        /// </summary>
        private static bool Matches(GameObject go, string name, string component)
        {
            if (name.Length > 0 &&
                go.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            if (component.Length == 0) return true;
            foreach (var c in go.GetComponents<Component>())
            {
                if (c != null && c.GetType().Name.IndexOf(component, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        // Type names of the components, leaving out the plain Transform every object has.
        private static List<string> ComponentNames(GameObject go)
        {
            // By operator precedence the filter reads (non-null and not a Transform) or a
            // RectTransform. Plain Transforms are left out, while objects with a RectTransform
            // still list it.
            return go.GetComponents<Component>()
                .Where(c => c != null && !(c is Transform) || c is RectTransform)
                .Select(c => c.GetType().Name)
                .ToList();
        }

        // Resolves the starting object of a call: an instanceId if
        // given (an id seen in an earlier answer is the way back to an object the path does
        // not reach), otherwise a path of names from a root. warning is set when several
        // objects at some step share a name and the first was taken.
        private static Transform FindStart(string path, int instanceId, out string error, out string warning)
        {
            error = null;
            warning = null;
            // An instanceId wins over the path when both are given.
            if (instanceId != 0)
            {
                // The id may belong to a GameObject or to one of its components, and a component
                // resolves to its GameObject. A destroyed object compares equal to null through
                // Unity's equality and ends in the error below.
                var o = Resources.InstanceIDToObject(instanceId);
                var go = o as GameObject;
                if (go == null)
                {
                    var component = o as Component;
                    if (component != null) go = component.gameObject;
                }
                if (go == null)
                {
                    error = $"No live object with instanceId {instanceId}";
                    return null;
                }
                return go.transform;
            }

            // Leading and trailing slashes are ignored, so '/_GameMain/GUI/' splits into _GameMain
            // and GUI. Names are matched exactly, with case, at every step.
            var parts = path.Trim('/').Split('/');
            // Roots come from every scene LoadedScenes returns, so a path can start in the kept
            // scene. The first match in scene order is taken.
            var roots = LoadedScenes().SelectMany(s => s.GetRootGameObjects()).Where(g => g.name == parts[0]).ToList();
            if (roots.Count == 0)
            {
                error = $"No root object named '{parts[0]}'. Call debug/scene_tree without a start to see the roots.";
                return null;
            }
            var current = roots[0].transform;
            var ambiguous = new List<string>();
            if (roots.Count > 1) ambiguous.Add($"{parts[0]} ({roots.Count})");
            // Each step takes the first child with the exact name in sibling order and counts
            // duplicates. For example, 'A/B' where A has three children named B picks the first
            // and records 'B (3)' for the warning.
            for (var i = 1; i < parts.Length; i++)
            {
                Transform next = null;
                var same = 0;
                for (var c = 0; c < current.childCount; c++)
                {
                    if (current.GetChild(c).name != parts[i]) continue;
                    if (next == null) next = current.GetChild(c);
                    same++;
                }
                if (next == null)
                {
                    // The error names the part of the path that did resolve, for example 'A/B' has
                    // no child named 'C'.
                    error = $"'{string.Join("/", parts.Take(i).ToArray())}' has no child named '{parts[i]}'";
                    return null;
                }
                if (same > 1) ambiguous.Add($"{parts[i]} ({same})");
                current = next;
            }
            if (ambiguous.Count > 0)
                warning = "Several objects share these names, the first was taken: " +
                    string.Join(", ", ambiguous) + ". Use the instanceId to pick another.";
            return current;
        }

        /// <summary>
        /// Walks parent links up to the root and joins the names with '/', the same form FindStart
        /// parses. The scene name is not included, and repeated names can make the path ambiguous.
        /// </summary>
        private static string PathOf(Transform t)
        {
            var parts = new List<string>();
            for (var p = t; p != null; p = p.parent)
                parts.Add(p.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        // Every loaded scene plus the one DontDestroyOnLoad keeps
        // (mods and the game keep some managers there), so a parent or an instanceId
        // reported here is one the other calls find.
        private static List<Scene> LoadedScenes()
        {
            var scenes = new List<Scene>();
            // Scenes that are not loaded are skipped through isLoaded.
            for (var i = 0; i < SceneManager.sceneCount; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                if (s.isLoaded) scenes.Add(s);
            }
            // The kept scene is looked up on the first call and then cached in the static field.
            if (_keptScene == null)
            {
                // A temporary object marks the kept scene: DontDestroyOnLoad moves it there.
                var probe = new GameObject("ValAgentBridge scene probe");
                Object.DontDestroyOnLoad(probe);
                _keptScene = probe.scene;
                // DestroyImmediate removes the probe at once so it never shows in the tree; the
                // Scene value read from it before is kept.
                Object.DestroyImmediate(probe);
            }
            // IsValid guards against a probe that did not give a usable scene.
            if (_keptScene.Value.IsValid()) scenes.Add(_keptScene.Value);
            return scenes;
        }
    }
}
