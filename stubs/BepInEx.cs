// Stand-in for the BepInEx mod loader: the plug-in attributes and base class, a config file that
// really reads and writes its text file, and a log source printing to standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    public static class Paths
    {
        // Set by the loader before it creates any plug-in.
        public static string ConfigPath { get; set; } = ".";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        // Values read from the file whose keys are not bound yet; a later Bind takes them.
        private readonly Dictionary<ConfigDefinition, string> orphans = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry) && entry.Accepts(value, out object parsed)) entry.Assign(parsed);
                else if (entry == null) orphans[definition] = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            var text = new StringBuilder();
            // Unbound values read from the file are not written back here, while BepInEx also
            // saves orphaned entries, so a save before their Bind drops them from the file; the
            // setting type and default value lines that BepInEx writes are left out too.
            foreach (var group in entries.Values.OrderBy(e => e.Definition.Section, StringComparer.Ordinal).ThenBy(e => e.Definition.Key, StringComparer.Ordinal).GroupBy(e => e.Definition.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in group)
                {
                    text.Append("## ").Append(entry.Description.Description).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            // A stored value counts only when it parses and is acceptable; otherwise the default stays.
            if (orphans.Remove(definition, out string stored) && entry.Accepts(stored, out object parsed)) entry.Assign(parsed);
            entries.Add(definition, entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx throws on a section or key holding characters such as = or brackets; this stub
        /// accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object other) => Equals(other as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile file;
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            this.file = file; Definition = definition; SettingType = settingType; Description = description;
        }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue switch
        {
            bool value => value ? "true" : "false",
            IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
            var value => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        internal bool Accepts(string text, out object value)
        {
            value = null;
            // Only string, bool, int and float settings parse here; a stored value for any other
            // type is never taken, though BepInEx converts more types such as enums.
            if (SettingType == typeof(string)) value = text;
            else if (SettingType == typeof(bool) && bool.TryParse(text, out bool boolean)) value = boolean;
            else if (SettingType == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer)) value = integer;
            else if (SettingType == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float single)) value = single;
            // Unlike BepInEx, which clamps an out-of-range value into the range or replaces an
            // unlisted one with the first listed value, this stub skips a value its acceptable
            // values reject and keeps the current one.
            return value != null && (Description.AcceptableValues == null || Description.AcceptableValues.IsValid(value));
        }

        internal abstract void Assign(object value);

        protected void Changed() { if (file.SaveOnConfigSet) file.Save(); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description) { value = defaultValue; }
        /// <summary>
        /// Setting Value saves without clamping and raises no SettingChanged event, unlike BepInEx.
        /// </summary>
        public T Value { get => value; set { this.value = value; Changed(); } }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal override void Assign(object stored) => value = (T)stored;
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
        protected static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override bool IsValid(object value) => value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => Text(v)));
    }
}
