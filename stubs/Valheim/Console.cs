// Stand-in for the game Valheim, written for this project (not the game's code): the console
// with its command table, and the chat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    private static readonly Dictionary<string, ConsoleCommand> commands = CreateCommands();
    private const int MaxLines = 200;

    public class ConsoleCommand
    {
        internal string Command = "";
        internal string Description = "";
        public bool IsCheat;
        internal Action<Terminal, string[]> m_action;
    }

    protected readonly List<string> m_lines = new List<string>();
    protected TextMeshProUGUI m_output;

    public bool IsCheatsEnabled() => m_cheat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_lines.Add(text);
        if (m_lines.Count > MaxLines) m_lines.RemoveAt(0);
        if (m_output != null) m_output.text = string.Join("\n", m_lines.Skip(Math.Max(0, m_lines.Count - 20)));
    }

    // Echoes the command, then runs it: an unknown command, or a cheat while devcommands is off,
    // is refused with a line saying so.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        AddString("> " + text);
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            if (!silentFail) AddString($"'{args[0]}' is not a recognized command. Type 'help' to see a list of valid commands.");
            return;
        }
        if (command.IsCheat && !m_cheat)
        {
            AddString($"'{args[0]}' is not valid in the current context. Cheats are off (devcommands).");
            return;
        }
        try { command.m_action(this, args); }
        catch (Exception e) { AddString($"{args[0]} failed: {e.Message}"); }
    }

    private static Dictionary<string, ConsoleCommand> CreateCommands()
    {
        var table = new Dictionary<string, ConsoleCommand>();
        void Add(string name, string description, bool cheat, Action<Terminal, string[]> action) =>
            table[name] = new ConsoleCommand { Command = name, Description = description, IsCheat = cheat, m_action = action };

        Add("help", "Shows the commands", false, (t, a) =>
        {
            foreach (var c in table.Values.OrderBy(c => c.Command))
                t.AddString($"{c.Command} - {c.Description}{(c.IsCheat ? " (cheat)" : "")}");
        });
        Add("devcommands", "Switches the cheat commands on or off", false, (t, a) =>
        {
            m_cheat = !m_cheat;
            t.AddString("Dev commands: " + m_cheat);
        });
        Add("save", "Saves the world", false, (t, a) =>
        {
            if (ZNet.instance == null) { t.AddString("Not in a world."); return; }
            ZNet.instance.SaveWorldAndPlayerProfiles();
            t.AddString("World saved");
        });
        Add("spawn", "spawn <prefab> [amount] [level] - spawns in front of you", true, Spawn);
        Add("heal", "Heals you fully", true, (t, a) =>
        {
            var player = Player.m_localPlayer;
            if (player == null) { t.AddString("No player."); return; }
            player.SetHealth(player.GetMaxHealth());
            t.AddString($"Healed to {player.GetHealth():0}");
        });
        Add("tod", "tod <0..1> pins the time of day, tod -1 lets it run", true, (t, a) =>
        {
            var env = EnvMan.instance;
            if (env == null) { t.AddString("Not in a world."); return; }
            if (a.Length < 2 || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fraction))
            {
                t.AddString("Usage: tod <0..1 | -1>");
                return;
            }
            if (fraction < 0f)
            {
                env.m_debugTimeOfDay = false;
                t.AddString("Time of day runs again");
                return;
            }
            env.m_debugTimeOfDay = true;
            env.m_debugTime = Mathf.Clamp01(fraction);
            t.AddString($"Time of day pinned at {env.m_debugTime.ToString("0.###", CultureInfo.InvariantCulture)}");
        });
        return table;
    }

    private static void Spawn(Terminal t, string[] a)
    {
        var player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null) { t.AddString("Not in a world."); return; }
        if (a.Length < 2) { t.AddString("Usage: spawn <prefab> [amount] [level]"); return; }
        var prefab = ZNetScene.instance.GetPrefab(a[1]);
        if (prefab == null) { t.AddString("Missing object " + a[1]); return; }
        int amount = a.Length > 2 && int.TryParse(a[2], out var n) ? Mathf.Clamp(n, 1, 100) : 1;
        int level = a.Length > 3 && int.TryParse(a[3], out var l) ? Mathf.Clamp(l, 1, 10) : 1;
        Vector3 forward = player.transform.forward;
        Vector3 center = player.transform.position + forward * 2f;
        for (int i = 0; i < amount; i++)
        {
            Vector3 pos = center + (amount == 1 ? Vector3.zero : Quaternion.Euler(0f, 360f * i / amount, 0f) * Vector3.forward);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float y, 1000)) pos.y = y;
            var go = Instantiate(prefab, pos, Quaternion.LookRotation(-forward));
            var character = go.GetComponent<Character>();
            if (character != null && level > 1) character.SetLevel(level);
        }
        t.AddString($"Spawning object {prefab.name} x{amount}" + (level > 1 ? $" level {level}" : ""));
    }
}

// The console window: F5 opens it, Escape closes it.
public class Console : Terminal
{
    public static Console instance;
    private GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = Ui.Panel(transform, "ConsoleRoot", false);
        m_output = Ui.Text(m_root.transform, "Output", "");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    internal void SetVisible(bool visible) => m_root.SetActive(visible);
}

// The chat: Enter gives it the keys, Escape takes them back (nothing typed is read here).
public class Chat : MonoBehaviour
{
    public static Chat instance;
    private bool m_focused;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focused;
    internal void SetFocus(bool focus) => m_focused = focus;
}
