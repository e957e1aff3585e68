using System;
using UnityEngine;

namespace ValAgentBridge.Tools
{
    /// <summary>Reads the recorder: game log lines and player events.</summary>
    public class LogTools
    {
        [Lib.GAB.Tools.Tool("logs/read", Description =
            "Recent game and mod log lines (everything BepInEx logs, Unity's own included), newest last. Pass the 'last' number from a previous call as 'since' to get only what is new.")]
        public object Read(
            [Lib.GAB.Tools.ToolParameter(Description = "Only lines after this number (0 = all kept, up to 3000)")] long since = 0,
            [Lib.GAB.Tools.ToolParameter(Description = "error, warning, info (default) or all")] string level = "info",
            [Lib.GAB.Tools.ToolParameter(Description = "Only lines whose text or source contains this (optional)")] string filter = "",
            [Lib.GAB.Tools.ToolParameter(Description = "Max lines (default 100)")] int limit = 100)
        {
            // 'last' is read before the fetch, so a line logged in between is not skipped; the
            // newest entry returned can be past it. The limit is held to 1..1000.
            long last = Recorder.LastLogSeq;
            var lines = Recorder.LogSince(since, level, filter, Mathf.Clamp(limit, 1, 1000));
            return new { success = true, last = lines.Count > 0 ? Math.Max(last, lines[lines.Count - 1].seq) : last, count = lines.Count, entries = lines };
        }

        [Lib.GAB.Tools.Tool("events/read", Description =
            "Player events the bridge recorded: player/death (where, biome) and player/health_changed (new health, change). Pass 'last' from a previous call as 'since' for only new ones.")]
        public object ReadEvents(
            [Lib.GAB.Tools.ToolParameter(Description = "Only events after this number (0 = all kept, up to 500)")] long since = 0,
            [Lib.GAB.Tools.ToolParameter(Description = "Only this channel, e.g. 'player/death' (optional)")] string channel = "",
            [Lib.GAB.Tools.ToolParameter(Description = "Max events (default 50)")] int limit = 50)
        {
            // A null channel is treated as empty, and the limit is held to 1..500. 'last' is read
            // first, as in Read.
            long last = Recorder.LastEventSeq;
            var events = Recorder.EventsSince(since, channel ?? "", Mathf.Clamp(limit, 1, 500));
            return new { success = true, last = events.Count > 0 ? Math.Max(last, events[events.Count - 1].seq) : last, count = events.Count, events };
        }

        /// <summary>
        /// Gives only the log position; event positions come from events/read.
        /// </summary>
        [Lib.GAB.Tools.Tool("logs/mark", Description =
            "The current log position. Read with since=<this> later to see only what was logged after now.")]
        public object Mark() => new { success = true, last = Recorder.LastLogSeq };
    }
}
