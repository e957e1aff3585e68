// Stand-in for the BepInEx mod loader: log sources, listeners and log levels, written for this
// project; not BepInEx's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has no None or All values; BepInEx's LogLevel defines None as 0 and All as every
    /// level together.
    /// </summary>
    [Flags]
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
    }

    /// <summary>
    /// Unlike BepInEx's ManualLogSource, this one has no LogFatal or LogDebug methods.
    /// </summary>
    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    // A collection that may be added to from any thread; a log call dispatches to a copy.
    internal sealed class ListenerCollection : ICollection<ILogListener>
    {
        readonly List<ILogListener> m_items = new List<ILogListener>();
        readonly object m_gate = new object();
        public int Count { get { lock (m_gate) return m_items.Count; } }
        public bool IsReadOnly => false;
        public void Add(ILogListener item) { if (item == null) throw new ArgumentNullException(nameof(item)); lock (m_gate) m_items.Add(item); }
        public bool Remove(ILogListener item) { lock (m_gate) return m_items.Remove(item); }
        public void Clear() { lock (m_gate) m_items.Clear(); }
        public bool Contains(ILogListener item) { lock (m_gate) return m_items.Contains(item); }
        public void CopyTo(ILogListener[] array, int index) { lock (m_gate) m_items.CopyTo(array, index); }
        internal ILogListener[] Snapshot() { lock (m_gate) return m_items.ToArray(); }
        public IEnumerator<ILogListener> GetEnumerator() => ((IEnumerable<ILogListener>)Snapshot()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Logger
    {
        static readonly ListenerCollection s_listeners = new ListenerCollection();
        public static ICollection<ILogListener> Listeners => s_listeners;

        /// <summary>
        /// BepInEx also adds the new source to Logger.Sources; this stub keeps no list of sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        // Every listener gets every line; one that throws does not stop the others.
        internal static void Dispatch(ILogSource source, LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, source);
            foreach (var listener in s_listeners.Snapshot())
            {
                try { listener.LogEvent(source, args); }
                catch (Exception) { }
            }
        }

        // BepInEx's own lines.
        internal static readonly ManualLogSource Own = CreateLogSource("BepInEx");
    }
}
