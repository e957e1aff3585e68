// Stand-in for the BepInEx mod loader: plug-in base class and attribute, paths, the chainloader
// that loads plug-in classes, and UnityInput (key state read from the Input System keyboard),
// written for this project; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            // Loaded through the chainloader, which has made the PluginInfo already.
            PluginInfo info = Bootstrap.Chainloader.BeingLoaded
                ?? throw new InvalidOperationException($"{GetType().FullName} is loaded only through the Chainloader.");
            Bootstrap.Chainloader.BeingLoaded = null;   // taken by this plug-in only
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), false, info.Metadata);
        }
    }

    public interface IInputSystem
    {
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new InputSystemInput();
    }

    // Key state by KeyCode, read from the Input System keyboard. The plug-in patches these three
    // methods with Harmony, so they must not be inlined.
    public sealed class InputSystemInput : IInputSystem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetKey(KeyCode key) => Control(key)?.isPressed ?? false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame ?? false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetKeyUp(KeyCode key) => Control(key)?.wasReleasedThisFrame ?? false;

        static UnityEngine.InputSystem.Controls.KeyControl Control(KeyCode code)
        {
            Keyboard kb = Keyboard.current;
            Key key = ToKey(code);
            return kb == null || key == Key.None ? null : kb[key];
        }

        // By name: Alpha1 -> Digit1, Keypad5 -> Numpad5, Return -> Enter, LeftControl -> LeftCtrl, ...
        internal static Key ToKey(KeyCode code)
        {
            string n = code.ToString();
            if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
            else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
            n = n switch
            {
                "Return" => "Enter",
                "LeftControl" => "LeftCtrl",
                "RightControl" => "RightCtrl",
                "BackQuote" => "Backquote",
                "LeftCommand" or "LeftWindows" => "LeftMeta",
                "RightCommand" or "RightWindows" => "RightMeta",
                "Print" => "PrintScreen",
                "Menu" => "ContextMenu",
                _ => n,
            };
            return Enum.TryParse(n, true, out Key key) && Enum.IsDefined(typeof(Key), key) ? key : Key.None;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        [ThreadStatic] internal static PluginInfo BeingLoaded;
        static bool s_unityLogHooked;

        // Loads every plug-in class (non-abstract BaseUnityPlugin with [BepInPlugin]) of the given
        // assemblies: one GameObject each, kept across scene loads. Their Start runs on the next frame.
        public static void Start(params Assembly[] assemblies)
        {
            var log = Logging.Logger.Own;
            HookUnityLog();
            // Plug-ins come only from the assemblies passed in, and no dependency, incompatibility
            // or process checks run; BepInEx's Chainloader.Start takes no arguments and scans the
            // plug-ins folder for assemblies itself.
            var found = assemblies.Where(a => a != null).Distinct()
                .SelectMany(a => LoadableTypes(a))
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .Select(t => (type: t, meta: t.GetCustomAttribute<BepInPlugin>()))
                .Where(p => p.meta != null)
                .ToList();
            log.LogMessage($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            foreach (var (type, meta) in found)
            {
                if (string.IsNullOrEmpty(meta.GUID) || meta.Version == null)
                {
                    log.LogWarning($"Skipping type [{type.FullName}] because its metadata is invalid.");
                    continue;
                }
                if (PluginInfos.ContainsKey(meta.GUID))
                {
                    log.LogWarning($"Skipping [{meta.Name} {meta.Version}] because a plugin with GUID {meta.GUID} is already loaded.");
                    continue;
                }
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                PluginInfos[meta.GUID] = info;
                try
                {
                    // Each plug-in gets a GameObject of its own, named after it; BepInEx adds
                    // every plug-in as a component of one shared manager GameObject.
                    var go = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    BeingLoaded = info;
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    log.LogError($"Error loading [{meta.Name}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                }
                finally { BeingLoaded = null; }
            }
            log.LogMessage("Chainloader startup complete");
        }

        static IEnumerable<Type> LoadableTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // Unity's own log lines reach the listeners too, under the source "Unity Log".
        static void HookUnityLog()
        {
            if (s_unityLogHooked) return;
            s_unityLogHooked = true;
            var unity = Logging.Logger.CreateLogSource("Unity Log");
            Application.logMessageReceived += (text, stack, type) =>
            {
                // Plain LogType.Log lines become Error here, as do Error, Assert and Exception;
                // BepInEx's Unity log source gives LogType.Log lines the Info level.
                LogLevel level = type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
                unity.Log(level, string.IsNullOrEmpty(stack) ? text : text + "\n" + stack);
            };
        }
    }
}
