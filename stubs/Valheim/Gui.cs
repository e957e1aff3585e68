// Stand-in for the game Valheim, written for this project (not the game's code): the game's
// windows (menu, inventory, map, text box, popup, messages, hotbar, chat, trader, text viewer)
// and the words shown in them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// Builds the windows' parts: a panel is a Canvas that shows while active.
internal static class Ui
{
    public static GameObject Panel(Transform parent, string name, bool active)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        go.layer = LayerMask.NameToLayer("UI");
        go.AddComponent<Canvas>();
        go.AddComponent<CanvasGroup>();
        go.SetActive(active);
        return go;
    }

    public static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.layer = LayerMask.NameToLayer("UI");
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = text;
        return tmp;
    }

    public static Button Button(Transform parent, string name, string label, UnityAction onClick)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.layer = LayerMask.NameToLayer("UI");
        var button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        Text(go.transform, "Text", Localization.instance.Localize(label));
        return button;
    }
}

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_words;

    private Localization(Dictionary<string, string> words) => m_words = words ?? new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization((WorldData.Current ??= WorldData.Load()).localization);

    // Each "$token" in the text becomes the language's words; unknown tokens stay as they are.
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : Token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
}

// Messages on screen: a few at the top left, one in the centre, each for four seconds.
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;
    private const float ShowSeconds = 4f;
    private readonly List<(MessageType type, string text, float until)> m_messages = new List<(MessageType, string, float)>();
    private TextMeshProUGUI m_topLeft;
    private TextMeshProUGUI m_center;

    private void Awake()
    {
        instance = this;
        m_topLeft = Ui.Text(transform, "TopLeftMessages", "");
        m_center = Ui.Text(transform, "CenterMessage", "");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add((type, Localization.instance.Localize(text), Time.unscaledTime + ShowSeconds));
        Refresh();
    }

    private void Update()
    {
        if (m_messages.RemoveAll(m => m.until < Time.unscaledTime) > 0) Refresh();
    }

    private void Refresh()
    {
        m_topLeft.text = string.Join("\n", m_messages.Where(m => m.type == MessageType.TopLeft).Select(m => m.text).TakeLast(5));
        m_center.text = m_messages.LastOrDefault(m => m.type == MessageType.Center).text ?? "";
    }
}

// The hotbar on the HUD: a slot button for each place in the inventory's first row; a click
// equips what lies there.
public class HotkeyBar : MonoBehaviour
{
    private void Awake()
    {
        for (int i = 0; i < 8; i++)
        {
            int slot = i;
            Ui.Button(transform, "Slot" + (i + 1), (i + 1).ToString(), () => Use(slot));
        }
    }

    private static void Use(int slot)
    {
        var player = Player.m_localPlayer;
        if (player != null)
            player.EquipItem(player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_gridPos.x == slot && i.m_gridPos.y == 0));
    }
}

// The large map: M opens it; the wheel zooms, a left drag pans.
public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private const float MinZoom = 0.01f;
    private const float MaxZoom = 1f;
    private float m_largeZoom = 0.1f;
    private Vector3 m_mapOffset = Vector3.zero;
    private GameObject m_largeRoot;
    private bool m_dragging;
    private Vector2 m_lastMouse;

    private void Awake()
    {
        instance = this;
        m_largeRoot = Ui.Panel(transform, "large", false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_largeRoot != null && instance.m_largeRoot.activeSelf;

    // Opening centres the map on the player again.
    internal void SetOpen(bool open)
    {
        m_largeRoot.SetActive(open);
        m_dragging = false;
        if (open) m_mapOffset = Vector3.zero;
    }

    private void Update()
    {
        if (!IsOpen()) return;
        var mouse = Mouse.current;
        if (mouse != null)
        {
            // A wheel notch up zooms in: the map shows a fifth less of the world.
            float perNotch = InputSystem.settings.scrollDeltaBehavior == InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms ? 1f : 120f;
            float notches = mouse.scroll.ReadValue().y / perNotch;
            if (notches != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom * Mathf.Pow(0.8f, notches), MinZoom, MaxZoom);

            // Dragging moves the map with the pointer: dragging right shows what lies west.
            Vector2 pos = mouse.position.ReadValue();
            if (mouse.leftButton.isPressed)
            {
                if (m_dragging)
                {
                    float metresPerPixel = m_largeZoom * WorldData.Current.worldSize / Screen.height;
                    Vector2 d = pos - m_lastMouse;
                    m_mapOffset.x -= d.x * metresPerPixel;
                    m_mapOffset.z -= d.y * metresPerPixel;
                }
                m_dragging = true;
                m_lastMouse = pos;
            }
            else m_dragging = false;
        }
    }
}

// The inventory window, with an open chest's contents.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_autoCloseDistance = 4f;
    private Container m_currentContainer;
    private GameObject m_root;
    private TextMeshProUGUI m_playerItems;
    private TextMeshProUGUI m_containerItems;

    private void Awake()
    {
        instance = this;
        m_root = Ui.Panel(transform, "root", false);
        m_playerItems = Ui.Text(m_root.transform, "PlayerItems", "");
        m_containerItems = Ui.Text(m_root.transform, "ContainerItems", "");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    internal void Show(Container container)
    {
        m_currentContainer = container;
        m_root.SetActive(true);
        Refresh();
    }

    internal void Hide()
    {
        m_root.SetActive(false);
        m_currentContainer = null;
    }

    // Closes once the player is gone, or has walked away from the open chest.
    private void Update()
    {
        if (!IsVisible()) return;
        var player = Player.m_localPlayer;
        if (player == null) { Hide(); return; }
        if (!ReferenceEquals(m_currentContainer, null) && (m_currentContainer == null ||
            Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance))
        {
            Hide();
            return;
        }
        Refresh();
    }

    private static string List(Inventory inventory) =>
        string.Join("\n", inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack}{(i.m_equipped ? " (equipped)" : "")}"));

    private void Refresh()
    {
        var player = Player.m_localPlayer;
        m_playerItems.text = player != null ? List(player.GetInventory()) : "";
        m_containerItems.text = m_currentContainer != null ? List(m_currentContainer.GetInventory()) : "";
    }
}

// The game menu that Escape opens.
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private GameObject m_root;
    private CanvasGroup m_group;

    private void Awake()
    {
        instance = this;
        m_root = Ui.Panel(transform, "MenuRoot", false);
        m_group = m_root.GetComponent<CanvasGroup>();
        Ui.Button(m_root.transform, "Continue", "$menu_continue", () => SetVisible(false));
        Ui.Button(m_root.transform, "Logout", "$menu_logout", Logout);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    internal void SetVisible(bool visible) => m_root.SetActive(visible);

    // While the popup asks, the menu's own buttons can't be used.
    private void Update() => m_group.interactable = !UnifiedPopup.IsVisible();

    private void Logout()
    {
        m_group.interactable = false;
        UnifiedPopup.Push("$menu_logout", "$menu_logoutconfirm", () =>
        {
            SetVisible(false);
            if (Game.instance != null) Game.instance.Logout();
        }, null);
    }
}

// A text box for naming something (a portal's tag), showing the name it has.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private GameObject m_panel;
    private TextMeshProUGUI m_topic;
    private TextMeshProUGUI m_field;

    private void Awake()
    {
        instance = this;
        m_panel = Ui.Panel(transform, "panel", false);
        m_topic = Ui.Text(m_panel.transform, "Topic", "");
        m_field = Ui.Text(m_panel.transform, "Field", "");
        Ui.Button(m_panel.transform, "Cancel", "$menu_cancel", Hide);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;

    internal void RequestText(string topic, string text)
    {
        m_topic.text = Localization.instance.Localize(topic);
        m_field.text = text ?? "";
        m_panel.SetActive(true);
    }

    internal void Hide() => m_panel.SetActive(false);
}

// The trader's window (no trader stands in this world, so it stays closed).
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = Ui.Panel(transform, "Store", false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;
}

// The window that shows a long text (no rune stone in this world opens it).
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    private GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = Ui.Panel(transform, "TextViewerRoot", false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsVisible() => m_root != null && m_root.activeSelf;
}

// A yes/no question on top of everything.
public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private TextMeshProUGUI headerText;
    private TextMeshProUGUI bodyText;
    private GameObject m_root;
    private Action m_yes;
    private Action m_no;

    private void Awake()
    {
        instance = this;
        m_root = Ui.Panel(transform, "PopupRoot", false);
        headerText = Ui.Text(m_root.transform, "Header", "");
        bodyText = Ui.Text(m_root.transform, "Body", "");
        Ui.Button(m_root.transform, "Yes", "$menu_yes", () => Answer(true));
        Ui.Button(m_root.transform, "No", "$menu_no", () => Answer(false));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    internal static void Push(string header, string body, Action yes, Action no)
    {
        if (instance == null) return;
        instance.headerText.text = Localization.instance.Localize(header);
        instance.bodyText.text = Localization.instance.Localize(body);
        instance.m_yes = yes;
        instance.m_no = no;
        instance.m_root.SetActive(true);
    }

    internal static void Answer(bool yes)
    {
        if (!IsVisible()) return;
        var action = yes ? instance.m_yes : instance.m_no;
        instance.m_root.SetActive(false);
        instance.m_yes = instance.m_no = null;
        action?.Invoke();
    }
}
