/*
 * Keeps three bounded, sequence-numbered in-memory buffers: BepInEx log lines through a registered
 * listener, HUD messages through a Harmony postfix on MessageHud.ShowMessage, and events that
 * callers add themselves. Readers page through a buffer by asking for entries newer than a
 * sequence number they saw before, so they receive only what is new. One lock, Gate, guards every
 * buffer and counter, so sequence numbers and buffer order always agree. Install has to run before
 * any log lines or messages are recorded. It also patches Terminal.AddString so that
 * CaptureConsole can collect console output produced while a given action runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValAgentBridge
{
    /// <summary>
    /// Records what the game logs and what it tells the player, so tools can read
    /// it back instead of making the player report it.
    /// </summary>
    public static class Recorder
    {
        /// <summary>
        /// Held oldest first; AddEvent trims it to the newest 500 entries.
        /// </summary>
        private static readonly LinkedList<EventEntry> Events = new LinkedList<EventEntry>();
        /// <summary>
        /// Starts at 0, so the first event gets seq 1 and a reader passing 0 as since receives
        /// everything still held.
        /// </summary>
        private static long _eventSeq;

        public static long LastEventSeq
        {
            get { lock (Gate) return _eventSeq; }
        }

        /// <summary>
        /// Stores data by reference under the channel name, stamped with local wall-clock time to
        /// the millisecond.
        /// </summary>
        public static void AddEvent(string channel, object data)
        {
            lock (Gate)
            {
                Events.AddLast(new EventEntry { seq = ++_eventSeq, time = DateTime.Now.ToString("HH:mm:ss.fff"), channel = channel, data = data });
                while (Events.Count > 500) Events.RemoveFirst();
            }
        }

        /// <summary>
        /// Reverse, Take, Reverse keeps the newest matches but returns them oldest first: with seqs
        /// 1 to 10 held, since 3 and limit 2 give 9 and 10. An empty channel matches every channel,
        /// and channel must not be null.
        /// </summary>
        public static List<EventEntry> EventsSince(long since, string channel, int limit)
        {
            lock (Gate)
                return Events.Where(e => e.seq > since && (channel.Length == 0 || e.channel == channel))
                    .Reverse().Take(limit).Reverse().ToList();
        }

        /// <summary>
        /// The single lock for all three buffers and their sequence counters.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly LinkedList<LogEntry> Log = new LinkedList<LogEntry>();
        private static readonly LinkedList<MessageEntry> Messages = new LinkedList<MessageEntry>();
        private const int MaxLog = 3000;
        private const int MaxMessages = 200;
        private static long _logSeq;

        public static long LastLogSeq
        {
            get { lock (Gate) return _logSeq; }
        }

        private static long _msgSeq;

        public static long LastMessageSeq
        {
            get { lock (Gate) return _msgSeq; }
        }

        /// <summary>
        /// If ShowMessage is not found, a warning is logged and messages stay empty. If AddString
        /// is not found, captures simply come back empty.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            BepInEx.Logging.Logger.Listeners.Add(new Listener());

            var show = AccessTools.Method(typeof(MessageHud), nameof(MessageHud.ShowMessage));
            if (show != null)
                harmony.Patch(show, postfix: new HarmonyMethod(typeof(Recorder), nameof(ShowMessagePostfix)));
            else
                ValAgentBridgePlugin.ModLogger.LogWarning("MessageHud.ShowMessage not found; ui/messages will stay empty.");

            // Console output is collected while CaptureConsole runs a command.
            var addString = AccessTools.Method(typeof(Terminal), "AddString", new[] { typeof(string) });
            if (addString != null)
                harmony.Patch(addString, postfix: new HarmonyMethod(typeof(Recorder), nameof(AddStringPostfix)));
        }

        /// <summary>
        /// Non-null only while CaptureConsole's action runs; AddStringPostfix appends to it only
        /// then.
        /// </summary>
        private static List<string> _consoleCapture;

        public static List<string> CaptureConsole(Action run)
        {
            var lines = new List<string>();
            _consoleCapture = lines;
            try { run(); }
            finally { _consoleCapture = null; }
            return lines;
        }

        private static void AddStringPostfix(string text)
        {
            _consoleCapture?.Add(text);
        }

        public sealed class LogEntry
        {
            public long seq;
            public string time = "";
            public string level = "";
            public string source = "";
            public string text = "";
        }

        public sealed class MessageEntry
        {
            public long seq;
            public string time = "";
            public string type = "";
            public string text = "";
        }

        public sealed class EventEntry
        {
            public long seq;
            public string time = "";
            public string channel = "";
            public object data;
        }

        /// <summary>
        /// Same newest-tail paging as EventsSince. A non-empty filter must appear, ignoring case,
        /// in the text or the source name; filter must not be null.
        /// </summary>
        public static List<LogEntry> LogSince(long since, string minLevel, string filter, int limit)
        {
            var allowed = AllowedLevels(minLevel);
            lock (Gate)
            {
                return Log.Where(e => e.seq > since
                        && allowed.Contains(e.level)
                        && (filter.Length == 0 || e.text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || e.source.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Reverse().Take(limit).Reverse().ToList();
            }
        }

        public static List<MessageEntry> MessagesSince(long since, int limit)
        {
            lock (Gate)
                return Messages.Where(m => m.seq > since).Reverse().Take(limit).Reverse().ToList();
        }

        /// <summary>
        /// Keeps a prefix of the order list: "warning" gives cut 2, so Fatal, Error and Warning.
        /// "all" and "debug" include Debug, and anything else, including null, stops at Info.
        /// </summary>
        private static HashSet<string> AllowedLevels(string minLevel)
        {
            var order = new[] { "Fatal", "Error", "Warning", "Message", "Info", "Debug" };
            var min = (minLevel ?? "").ToLowerInvariant();
            var cut = min == "error" ? 1 : min == "warning" ? 2 : min == "all" ? 5 : min == "debug" ? 5 : 4;
            return new HashSet<string>(order.Take(cut + 1));
        }

        /// <summary>
        /// Exceptions are swallowed so that a recording failure never disturbs the patched game
        /// call.
        /// </summary>
        private static void ShowMessagePostfix(MessageHud.MessageType type, string text)
        {
            try
            {
                // Record the localised text, as the player sees it.
                string localised = Localization.instance != null ? Localization.instance.Localize(text) : text;
                lock (Gate)
                {
                    Messages.AddLast(new MessageEntry { seq = ++_msgSeq, time = DateTime.Now.ToString("HH:mm:ss.fff"), type = type.ToString(), text = localised });
                    while (Messages.Count > MaxMessages) Messages.RemoveFirst();
                }
            }
            catch { }
        }

        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                // A log line is never worth an exception out of the listener.
                try
                {
                    string level = e.Level.ToString();

                    string text;
                    // A ToString that throws still yields a line, naming the exception type
                    // instead of the text.
                    try { text = e.Data?.ToString() ?? ""; }
                    catch (Exception ex) { text = "(log line could not be read: " + ex.GetType().Name + ")"; }

                    var entry = new LogEntry
                    {
                        time = DateTime.Now.ToString("HH:mm:ss.fff"),
                        level = level.Contains(",") ? level.Split(',')[0].Trim() : level,
                        source = e.Source?.SourceName ?? "",
                        text = text,
                    };
                    lock (Gate)
                    {
                        // The seq is assigned inside the lock, so seq order matches buffer order
                        // even with concurrent loggers.
                        entry.seq = ++_logSeq;
                        Log.AddLast(entry);
                        while (Log.Count > MaxLog) Log.RemoveFirst();
                    }
                }
                catch { }
            }

            public void Dispose() { }
        }
    }
}
