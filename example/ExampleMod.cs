// A second plug-in that stands in for other installed mods, because jobs of the bridge read
// other mods: a [BridgeTool] command (the attribute is this mod's own, found by name), two
// settings, a hotkey read through UnityInput.Current, and a backpack mod's API. Written for
// this project.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Example
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class BridgeToolAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    [BepInPlugin("example.mod", "ExampleMod", "1.0.0")]
    public class ExampleMod : BaseUnityPlugin
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ExampleMod");
        private static ConfigEntry<string> _greeting;
        private static ConfigEntry<int> _repeat;
        private static int _mainThread;

        private void Awake()
        {
            _mainThread = Environment.CurrentManagedThreadId;
            _greeting = Config.Bind("General", "Greeting", "Hello", "What example/greet says");
            _repeat = Config.Bind("General", "Repeat", 1, "How many times example/greet says it");
        }

        private void Update()
        {
            if (UnityInput.Current.GetKeyDown(KeyCode.F8))
                Log.LogInfo("Hotkey F8 pressed");
        }

        [BridgeTool(Name = "example/greet", Description = "Greets someone with the configured greeting.")]
        public static object Greet(string name, int times = 0)
        {
            var text = $"{_greeting.Value}, {name}!";
            return new
            {
                success = true,
                text = string.Join(" ", Enumerable.Repeat(text, times > 0 ? times : _repeat.Value)),
                onMainThread = Environment.CurrentManagedThreadId == _mainThread
            };
        }

        // The name breaks the bridge's naming rule, so the bridge lists it as skipped.
        [BridgeTool(Name = "Example Greet", Description = "A command whose name the bridge refuses.")]
        public static object BadlyNamed() => new { success = true };
    }
}

namespace Backpacks
{
    // A backpack mod's API: the backpack the player wears, holding a little resin.
    public static class API
    {
        private static Inventory _backpack;

        public static Inventory GetEquippedBackpackInventory()
        {
            if (_backpack == null && ObjectDB.instance != null)
            {
                _backpack = new Inventory("Backpack", 4, 2);
                _backpack.AddItem("Resin", 5);
            }
            return _backpack;
        }
    }
}
