// Stand-in for BepInEx's settings (BepInEx.Configuration): ConfigFile reads the .cfg file once,
// Bind takes the file's value (or the default), holds it inside an AcceptableValueRange, and every
// bind or change rewrites the file with each section, key, default, description and range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string section, string key), string> stored = new Dictionary<(string, string), string>();
        readonly Dictionary<(string section, string key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path; this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Contains('=')) stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
                try { entry.SetSilently((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); } catch (FormatException) { }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        internal static string Text(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        // Values read from the file but not (yet) bound are written back too, as BepInEx keeps them.
        internal void Save()
        {
            var text = new StringBuilder();
            text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
            text.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
            var keys = entries.Keys.Union(stored.Keys).OrderBy(k => k.section, StringComparer.Ordinal).ThenBy(k => k.key, StringComparer.Ordinal);
            string section = null;
            foreach (var k in keys)
            {
                if (k.section != section) text.Append("\n[").Append(section = k.section).Append("]\n");
                if (!entries.TryGetValue(k, out var e)) { text.Append('\n').Append(k.key).Append(" = ").Append(stored[k]).Append('\n'); continue; }
                text.Append("\n## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                text.Append("# Default value: ").Append(Text(e.DefaultValue)).Append('\n');
                if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                text.Append(k.key).Append(" = ").Append(Text(e.BoxedValue)).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(object defaultValue, ConfigDescription description) { DefaultValue = defaultValue; Description = description; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(defaultValue, description) { this.file = file; SetSilently(defaultValue); }

        public T Value
        {
            get => value;
            // Every set rewrites the file and raises no event, even when the value is unchanged;
            // BepInEx returns early on an equal value and otherwise raises SettingChanged.
            set { SetSilently(value); file.Save(); }
        }

        internal void SetSilently(T newValue) =>
            value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(newValue) : newValue;

        public override Type SettingType => typeof(T);
        public override object BoxedValue => value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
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
        /// There is no check that the minimum is at most the maximum; BepInEx throws
        /// ArgumentOutOfRangeException when maxValue is below minValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Text(MinValue) + " to " + ConfigFile.Text(MaxValue);
    }
}
