// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, the base plug-in class, its
// configuration file and its logger. The host (the example or a test) adds the plug-in to an inactive
// object, sets its Config, Logger and Info as the loader would, then activates the object, which runs
// Awake.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string dependencyGuid) { DependencyGUID = dependencyGuid; }
    }

    public class PluginInfo
    {
        /// <summary>The path of the plug-in's DLL.</summary>
        public string Location { get; set; }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; set; }
        public ManualLogSource Logger { get; set; }
        public PluginInfo Info { get; set; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>Values kept between a least and a greatest.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? [];
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description, object defaultValue)
        {
            Definition = definition; Description = description; DefaultValue = defaultValue;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description, defaultValue) { this.file = file; value = defaultValue; }
        public T Value
        {
            get => value;
            // The value is saved and SettingChanged is raised on every set, even when the clamped
            // value equals the current one; BepInEx returns early without raising the event when
            // the value does not change.
            set
            {
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    /// <summary>
    /// A settings file of "[Section]" headers and "Key = Value" lines: values saved there win over
    /// the defaults, and every bind writes the file again.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> saved = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq < 0) { continue; }
                    saved[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
            if (saveOnInit) { Save(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase known)) { return (ConfigEntry<T>)known; }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (saved.TryGetValue(definition, out string text))
            {
                entry.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), text)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            entries[definition] = entry;
            Save();
            return entry;
        }

        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    // Descriptions are written as a single "# " line. BepInEx writes them as "## "
                    // lines, followed by comment lines giving the setting's type and default
                    // value.
                    lines.Add("# " + e.Description.Description);
                    lines.Add(e.Definition.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture));
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist here. BepInEx also defines None, Fatal, Message, Debug and All.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public LogEventArgs(object data, LogLevel level) { Data = data; Level = level; }
        public override string ToString() => $"[{Level}] {Data}";
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
