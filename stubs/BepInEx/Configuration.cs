// Stand-in for BepInEx's configuration: a ConfigFile that writes its entries to the .cfg file on Save and reads
// them back on Reload ("[Section]" headers, "## description" comments and "Key = value" lines), with entries whose
// values are clamped to their acceptable range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws an ArgumentException when the minimum lies above the maximum. This stub
        /// accepts any pair, and Clamp then tests the minimum first.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() { return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        internal readonly object DefaultValue;

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) { value = Clamped(defaultValue); }

        public T Value
        {
            get { return value; }
            set
            {
                var next = Clamped(value);
                if (Equals(next, this.value)) return;
                this.value = next;
                // BepInEx also raises the config file's SettingChanged event when a value changes.
                // This stub has no such event and only saves.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        private T Clamped(T candidate)
        {
            var range = Description?.AcceptableValues;
            return range == null ? candidate : (T)range.Clamp(candidate);
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> orphans = new Dictionary<string, string>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\0" + key;
            if (entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries[id] = entry;
            if (orphans.TryGetValue(id, out var text)) { orphans.Remove(id); Assign(entry, text); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again and sets each bound entry from it; unknown keys are kept for a later Bind.</summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split < 0) continue;
                string id = section + "\0" + line.Substring(0, split).Trim(), text = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(id, out var entry)) Assign(entry, text);
                else orphans[id] = text;
            }
        }

        /// <summary>Writes every entry, with its description, type, default and range, and the unknown keys read earlier.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null) text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine().Append("## Plugin GUID: ").AppendLine(owner.GUID);
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var entry in entries.Values)
            {
                var block = new StringBuilder();
                if (!string.IsNullOrEmpty(entry.Description?.Description)) block.Append("## ").AppendLine(entry.Description.Description.Replace("\n", "\n## "));
                block.Append("# Setting type: ").AppendLine(entry.BoxedValue.GetType().Name);
                block.Append("# Default value: ").AppendLine(Write(entry.DefaultValue));
                if (entry.Description?.AcceptableValues != null) block.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                block.Append(entry.Key).Append(" = ").AppendLine(Write(entry.BoxedValue));
                Section(sections, entry.Section).Add(block.ToString());
            }
            foreach (var orphan in orphans)
            {
                var parts = orphan.Key.Split('\0');
                Section(sections, parts[0]).Add(parts[1] + " = " + orphan.Value + Environment.NewLine);
            }
            foreach (var section in sections)
            {
                text.AppendLine().Append('[').Append(section.Key).AppendLine("]");
                foreach (var block in section.Value) text.AppendLine().Append(block);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static List<string> Section(SortedDictionary<string, List<string>> sections, string name)
        {
            if (!sections.TryGetValue(name, out var list)) sections[name] = list = new List<string>();
            return list;
        }

        private static void Assign(ConfigEntryBase entry, string text)
        {
            var type = entry.DefaultValue.GetType();
            try
            {
                // BepInEx logs a warning when a stored value cannot be parsed. This stub ignores a
                // FormatException or ArgumentException silently, and the entry keeps its current
                // value.
                entry.BoxedValue = type.IsEnum ? Enum.Parse(type, text, true)
                    : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException) { }
        }

        internal static string Write(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
