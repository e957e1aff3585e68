/*
 * Lets an agent see and press on-screen UI. List reports the visible popup text and a filtered
 * list of clickable controls. Click finds one control by id or label and presses it. Messages
 * returns recorded on-screen messages by sequence number. List and Click both build on Controls,
 * which rescans the scene each time it is enumerated, so an id is the Unity instance id of an
 * object and means nothing once that object is gone. Popup reads private UnifiedPopup fields
 * through Harmony accessors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Lib.GAB.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValAgentBridge.Tools
{
    /// <summary>
    /// What can be clicked right now, so an agent can follow a menu instead of
    /// guessing button ids. Covers the open UnifiedPopup
    /// and every visible Unity button or toggle, with the text on it.
    /// </summary>
    public class UiTools
    {
        /// <summary>
        /// Harmony accessors for UnifiedPopup's private static instance field and its private
        /// header and body text fields. They are resolved once, when this class initialises, and
        /// reused on every Popup call.
        /// </summary>
        static readonly AccessTools.FieldRef<UnifiedPopup> PopupInstance =
            AccessTools.StaticFieldRefAccess<UnifiedPopup>(AccessTools.Field(typeof(UnifiedPopup), "instance"));
        static readonly AccessTools.FieldRef<UnifiedPopup, TextMeshProUGUI> PopupHeader =
            AccessTools.FieldRefAccess<UnifiedPopup, TextMeshProUGUI>("headerText");
        static readonly AccessTools.FieldRef<UnifiedPopup, TextMeshProUGUI> PopupBody =
            AccessTools.FieldRefAccess<UnifiedPopup, TextMeshProUGUI>("bodyText");

        /// <summary>A visible, clickable control.</summary>
        sealed class Control
        {
            /// <summary>
            /// The Unity instance id of the selectable, which ui/click matches on. Unity instance
            /// ids can be negative, so only 0 means "no id" in Click.
            /// </summary>
            public int id;
            public Selectable selectable;
            public string kind = "";
            public string label = "";
            public string path = "";
            /// <summary>
            /// Null for buttons. For toggles, it holds the toggle's state at the moment of the
            /// scan.
            /// </summary>
            public bool? isOn;
            /// <summary>
            /// True when any ancestor is named "hudroot". List hides these controls unless
            /// includeHud is set, but Click still considers them.
            /// </summary>
            public bool inHud;
        }

        [Tool("ui/list", Description =
            "What can be clicked right now: the open popup (if any) and the visible, " +
            "clickable buttons and toggles with their labels and ids.")]
        public object List(
            [ToolParameter(Description = "Only controls whose label or name contains this (optional)")] string filter = "",
            [ToolParameter(Description = "Max controls (default 60)")] int limit = 60,
            [ToolParameter(Description = "Also list HUD controls such as hotbar slots (default false)")] bool includeHud = false)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                var (popupHeader, popupBody) = Popup();
                // The popup entry is null only when no text was read and IsVisible is false. A
                // visible popup with no readable text still appears, with a null header and body.
                object popup = (popupHeader != null || popupBody != null || UnifiedPopup.IsVisible())
                    ? new { header = popupHeader, body = popupBody }
                    : null;

                // Filters apply in order: HUD exclusion, then a case-insensitive substring match
                // on label or path (an empty filter keeps everything), then the cap. The limit is
                // clamped to 1–300, so 0 still returns one control and 1000 returns at most 300.
                // No sort is requested, so the order can differ between calls.
                var controls = Controls()
                    .Where(c => includeHud || !c.inHud)
                    .Where(c => filter.Length == 0
                        || c.label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                        || c.path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(Mathf.Clamp(limit, 1, 300))
                    .Select(c => new { id = c.id, kind = c.kind, label = c.label, isOn = c.isOn, path = c.path })
                    .ToList();

                // count is the number returned after the cap, not the total number of matches.
                return new { success = true, popup, count = controls.Count, controls };
            });
        }

        [Tool("ui/click", Description = "Click a button (or flip a toggle) by id from ui/list, or by its label.")]
        public object Click(
            [ToolParameter(Description = "Control id from ui/list (0 = use label)")] int id = 0,
            [ToolParameter(Description = "Label text; exact match first, then 'contains'")] string label = "")
        {
            // This check runs before dispatching, so a request that names no control never touches
            // the scene.
            if (id == 0 && string.IsNullOrWhiteSpace(label))
                return new { success = false, error = "Say which control: id from ui/list, or label." };

            return MainThreadDispatcher.RunTool(() =>
            {
                // The scene is rescanned here, so an id from an earlier ui/list only matches if
                // that object still exists and is still visible and interactable.
                var all = Controls().ToList();
                List<Control> hits;
                if (id != 0)
                {
                    hits = all.Where(c => c.id == id).ToList();
                }
                else
                {
                    // An exact case-insensitive match is tried first, and the substring fallback
                    // runs only when nothing matches exactly. So "Start" picks a lone button
                    // labelled "Start" even when "Start game" also exists.
                    hits = all.Where(c => string.Equals(c.label, label, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (hits.Count == 0)
                        hits = all.Where(c => label.Length > 0
                            && c.label.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                }

                if (hits.Count == 0)
                    return new { success = false, error = "No visible, clickable control matches. Use ui/list." };
                // Ambiguity is returned as an error rather than a guess. The message lists at most
                // eight candidates as id and label, so the agent can retry by id.
                if (hits.Count > 1)
                    return new
                    {
                        success = false,
                        error = "Several controls match: " +
                            string.Join("; ", hits.Take(8).Select(h => $"{h.id} '{h.label}'"))
                    };

                var chosen = hits[0];
                // A button's onClick listeners are invoked directly, without pointer events.
                // Setting a toggle's isOn flips it, and Unity raises onValueChanged when isOn
                // changes.
                if (chosen.selectable is Button button)
                    button.onClick.Invoke();
                else if (chosen.selectable is Toggle toggle)
                    toggle.isOn = !toggle.isOn;

                ValAgentBridgePlugin.ModLogger.LogInfo($"ui/click: '{chosen.label}' ({chosen.path})");
                return new { success = true, clicked = chosen.label, kind = chosen.kind, path = chosen.path };
            });
        }

        [Tool("ui/messages", Description =
            "Messages the game showed on screen (centre and top-left), newest last, e.g. portal hints " +
            "or 'You can't do that'. Pass 'last' from a previous call as 'since' for only new ones.")]
        public object Messages(
            [ToolParameter(Description = "Only messages after this number (0 = all kept, up to 200)")] long since = 0,
            [ToolParameter(Description = "Max messages (default 30)")] int limit = 30)
        {
            // 'since' is exclusive: passing back 'last' returns only newer messages. The limit is
            // clamped to 1–200. 'last' is read first, as in logs/read.
            long last = Recorder.LastMessageSeq;
            // This reads only the Recorder, not scene objects, and is not dispatched through
            // RunTool.
            var messages = Recorder.MessagesSince(since, Mathf.Clamp(limit, 1, 200));
            // The returned "last" is the larger of the value read beforehand and the newest
            // returned seq. For example, if 41 was read but messages up to 42 came back, it is 42,
            // so a follow-up with since=42 does not repeat message 42. With no messages returned,
            // the value read beforehand is returned.
            return new { success = true, last = messages.Count > 0 ? Math.Max(last, messages[messages.Count - 1].seq) : last, count = messages.Count, messages };
        }

        /// <summary>
        /// Header and body of the popup, but only while it is actually on screen, so an
        /// agent never reads last week's text.
        /// </summary>
        public static (string header, string body) Popup()
        {
            if (!UnifiedPopup.IsVisible()) return (null, null);
            var popup = PopupInstance.Invoke();
            // The static instance field can be null even while IsVisible is true; both texts are
            // then reported as null.
            if (popup == null) return (null, null);
            // Each text component is read independently, so a popup can yield a header with a null
            // body or the reverse.
            var header = PopupHeader(popup);
            var body = PopupBody(popup);
            return (header != null ? header.text : null, body != null ? body.text : null);
        }

        /// <summary>All interactable Buttons and Toggles whose canvas is showing.</summary>
        static IEnumerable<Control> Controls()
        {
            // This is a lazy iterator: every enumeration repeats the scene query. Inactive objects
            // are excluded by the query itself.
            foreach (var selectable in UnityEngine.Object.FindObjectsByType<Selectable>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Unity's overloaded equality treats destroyed objects as null, so this check also
                // skips destroyed selectables.
                if (selectable == null || !selectable.isActiveAndEnabled) continue;
                if (!selectable.IsInteractable()) continue;
                // Only Button and Toggle are kept; sliders, dropdowns, input fields and other
                // Selectables are skipped even when interactable.
                if (!(selectable is Button) && !(selectable is Toggle)) continue;

                // A control with no enabled Canvas above it is not on screen and is skipped.
                var canvas = selectable.GetComponentInParent<Canvas>();
                if (canvas == null || !canvas.isActiveAndEnabled) continue;

                // Only the nearest CanvasGroup is checked. An alpha of 0.01 or less counts as
                // invisible, and a non-interactable group counts as unclickable.
                var group = selectable.GetComponentInParent<CanvasGroup>();
                if (group != null && (group.alpha <= 0.01f || !group.interactable)) continue;

                // Label: a child TextMeshPro text, then a legacy Text, then the object name.
                var tmp = selectable.GetComponentInChildren<TMP_Text>();
                // The legacy Text is looked for only when there is no TMP text. So a child TMP
                // text wins even when it is empty, and the label then becomes an empty string
                // rather than the object name.
                var text = tmp == null ? selectable.GetComponentInChildren<UnityEngine.UI.Text>() : null;
                string label = tmp != null ? tmp.text
                    : text != null ? text.text
                    : selectable.name;

                // The label is trimmed and never null, so List and Click can call IndexOf on it
                // without a null check.
                yield return new Control
                {
                    id = selectable.GetInstanceID(),
                    selectable = selectable,
                    kind = selectable is Button ? "button" : "toggle",
                    label = (label ?? "").Trim(),
                    isOn = selectable is Toggle toggle ? toggle.isOn : (bool?)null,
                    path = PathOf(selectable.transform),
                    inHud = UnderHud(selectable.transform)
                };
            }
        }

        /// <summary>True when the element is part of the HUD rather than a menu.</summary>
        static bool UnderHud(Transform t)
        {
            // Walks from the element itself up through every ancestor, using an exact,
            // case-sensitive name comparison.
            for (var p = t; p != null; p = p.parent)
                if (p.name == "hudroot") return true;
            return false;
        }

        /// <summary>Short object path, so two controls with one label can be told apart.</summary>
        static string PathOf(Transform t)
        {
            var parts = new List<string>();
            // Collects at most six names from the element upward, then reverses them, so a deep
            // control yields only its last six levels, for example "a/b/c/d/e/Button".
            for (var cursor = t; cursor != null && parts.Count < 6; cursor = cursor.parent)
                parts.Add(cursor.name);
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
