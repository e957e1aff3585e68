// Stand-in for the Unity engine: scenes (SceneManager, the "DontDestroyOnLoad" scene, LoadScene)
// and UnityEvent/UnityAction, written for this project; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only single loads exist here, while Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode { Single }

    internal sealed class SceneData
    {
        public int handle;
        public string name;
        public bool loaded = true;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        internal SceneData Data => SceneManager.Get(m_handle);
        public string name => Data?.name;
        public bool isLoaded => Data?.loaded ?? false;
        public bool IsValid() => isLoaded;
        public GameObject[] GetRootGameObjects() => Data?.roots.Where(g => g != null).ToArray() ?? Array.Empty<GameObject>();
        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
        public bool Equals(Scene o) => m_handle == o.m_handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, SceneData> All = new Dictionary<int, SceneData>();
        static readonly List<SceneData> Loaded = new List<SceneData>();
        static int s_nextHandle;
        static string s_pendingLoad;
        internal static SceneData ActiveData;
        internal static readonly SceneData DontDestroyData;

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager()
        {
            // The scene the game boots into, and the scene of objects kept across loads. The
            // latter is always valid and is not counted by sceneCount.
            ActiveData = Create("start");
            Loaded.Add(ActiveData);
            DontDestroyData = Create("DontDestroyOnLoad");
        }

        static SceneData Create(string name)
        {
            var d = new SceneData { handle = ++s_nextHandle, name = name };
            All[d.handle] = d;
            return d;
        }
        internal static SceneData Get(int handle) => All.TryGetValue(handle, out var d) ? d : null;

        public static int sceneCount => Loaded.Count;
        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= Loaded.Count) throw new ArgumentException($"Invalid scene index {index}; there are {Loaded.Count} scenes.");
            return new Scene(Loaded[index].handle);
        }
        public static Scene GetActiveScene() => new Scene(ActiveData.handle);

        // Carried out at the end of the frame (see FrameLoop).
        public static void LoadScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) throw new ArgumentException("LoadScene needs a scene name.");
            // Any non-empty name is accepted and becomes a new empty scene, whereas Unity logs an
            // error and loads nothing for a scene that is not in the build. A second call before
            // the frame ends replaces the first name.
            s_pendingLoad = sceneName;
        }

        internal static void RunPendingLoad()
        {
            string name = s_pendingLoad;
            if (name == null) return;
            s_pendingLoad = null;
            foreach (var scene in Loaded.ToList())
            {
                // OnDestroy may make new objects in the old scene; they go too.
                while (scene.roots.Count > 0)
                {
                    var root = scene.roots[0];
                    if (root == null) scene.roots.RemoveAt(0);
                    else Lifecycle.DestroyNow(root);
                }
                scene.loaded = false;
                scene.roots.Clear();
            }
            Loaded.Clear();
            ActiveData = Create(name);
            Loaded.Add(ActiveData);
            // Only sceneLoaded is raised here, whereas Unity also raises sceneUnloaded for each
            // old scene and activeSceneChanged.
            try { sceneLoaded?.Invoke(new Scene(ActiveData.handle), LoadSceneMode.Single); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void AddRoot(GameObject go, SceneData scene)
        {
            go.m_scene = scene;
            scene.roots.Add(go);
        }
        internal static void RemoveRoot(GameObject go)
        {
            go.m_scene?.roots.Remove(go);
            go.m_scene = null;
        }
        internal static void MoveRoot(GameObject go, SceneData scene)
        {
            if (go.m_scene == scene) return;
            RemoveRoot(go);
            AddRoot(go, scene);
        }

        // Every GameObject of the loaded scenes and the kept scene, roots in order, depth first.
        internal static List<GameObject> AllSceneObjects()
        {
            var list = new List<GameObject>();
            foreach (var scene in Loaded.Append(DontDestroyData))
                foreach (var root in scene.roots.ToArray())
                    list.AddRange(root.Walk(true));
            return list;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> m_listeners = new List<Delegate>();
        protected Delegate[] Snapshot() => m_listeners.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        /// <summary>
        /// Listeners can only be added here, whereas Unity's UnityEvent can also remove them.
        /// </summary>
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
    }
}
