// Stand-in for the BepInEx mod loader: configuration files (.cfg) with bound, typed entries,
// written for this project; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            // Only the key is checked here. BepInEx also checks the section, and it rejects tabs,
            // quotes, backslashes and leading or trailing spaces as well.
            if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(new[] { '=', '\n', '[', ']' }) >= 0)
                throw new ArgumentException($"Invalid config key '{key}'.");
            Section = section ?? "";
            Key = key;
        }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => obj is ConfigDefinition d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// Only the text is kept. The BepInEx ConfigDescription also carries acceptable values and
        /// tags, and it clamps values to them.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => TomlText.Write(BoxedValue, SettingType);

        // Text that does not convert to the setting's type leaves the value as it was.
        public void SetSerializedValue(string value)
        {
            if (TomlText.TryRead(value, SettingType, out object parsed)) BoxedValue = parsed;
            else Logging.Logger.Own.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: '{value}' is not a valid {SettingType.Name}.");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { m_value = defaultValue; }

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                // Every change is written to disk at once. BepInEx saves only while the file's
                // SaveOnConfigSet is on, and it raises SettingChanged, which this stub has no way
                // to do.
                ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => m_value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept and written back.
        readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        readonly object m_gate = new object();
        readonly BepInPlugin m_owner;

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys { get { lock (m_gate) return m_entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (m_gate) return m_entries[key]; } }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                try { m_orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim(); }
                catch (ArgumentException) { }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!TomlText.Supports(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var definition = new ConfigDefinition(section, key);
            lock (m_gate)
            {
                if (m_entries.TryGetValue(definition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{definition} is already bound with type {existing.SettingType.Name}.");
                var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
                m_entries[definition] = entry;
                if (m_orphans.TryGetValue(definition, out string text))
                {
                    m_orphans.Remove(definition);
                    if (TomlText.TryRead(text, typeof(T), out object v)) entry.BoxedValue = v;
                    else Logging.Logger.Own.LogWarning($"Config value of setting \"{definition}\" could not be parsed and will be ignored. Reason: '{text}' is not a valid {typeof(T).Name}.");
                }
                // Every Bind rewrites the file here, while BepInEx does so only when
                // SaveOnConfigSet is on.
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (m_gate)
            {
                var sb = new StringBuilder();
                if (m_owner != null)
                    sb.Append($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}\n## Plugin GUID: {m_owner.GUID}\n\n");
                var sections = m_entries.Keys.Select(k => k.Section).Concat(m_orphans.Keys.Select(k => k.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.Append($"[{section}]\n\n");
                    foreach (var e in m_entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    {
                        if (e.Description.Description.Length > 0)
                            foreach (var line in e.Description.Description.Split('\n')) sb.Append($"## {line.TrimEnd('\r')}\n");
                        sb.Append($"# Setting type: {e.SettingType.Name}\n");
                        sb.Append($"# Default value: {TomlText.Write(e.DefaultValue, e.SettingType)}\n");
                        if (e.SettingType.IsEnum)
                            sb.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(e.SettingType))}\n");
                        sb.Append($"{e.Definition.Key} = {e.GetSerializedValue()}\n\n");
                    }
                    foreach (var o in m_orphans.Where(o => o.Key.Section == section))
                        sb.Append($"{o.Key.Key} = {o.Value}\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    // The text form of setting values: invariant culture; bool, numbers, enums and strings.
    internal static class TomlText
    {
        internal static bool Supports(Type t) => t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive || t == typeof(decimal);

        internal static string Write(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case IFormattable f when !type.IsEnum: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (text == null) return false;
            text = text.Trim();
            try
            {
                if (type == typeof(string)) { value = text.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\"); return true; }
                if (type == typeof(bool))
                {
                    if (!bool.TryParse(text, out bool b)) return false;
                    value = b; return true;
                }
                if (type.IsEnum)
                {
                    if (!Enum.TryParse(type, text, true, out object e)) return false;
                    // A bare number only counts when it names a value (or flags of them).
                    if (int.TryParse(text, out _) && !Enum.IsDefined(type, e) && !type.IsDefined(typeof(FlagsAttribute), false)) return false;
                    value = e; return true;
                }
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
