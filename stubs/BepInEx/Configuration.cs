// Stand-in for BepInEx.Configuration: one .cfg file a plugin, read back on Bind and written when an
// entry is bound or set; entries the plugin has not bound (yet) are kept.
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
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out string text))
                try { entry.Load((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (var entry in entries.Values) saved[(entry.Section, entry.Key)] = entry.Text(entry.BoxedValue);
            // Entries here get no "# Setting type:" line, which the BepInEx ConfigFile writes
            // above each entry's default value.
            var file = new StringBuilder("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + "\n## Plugin GUID: " + owner.GUID + "\n");
            foreach (var section in saved.Keys.GroupBy(x => x.Item1).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                file.Append("\n[" + section.Key + "]\n");
                foreach (var key in section)
                {
                    file.Append('\n');
                    if (entries.TryGetValue(key, out var entry))
                    {
                        file.Append("## " + entry.Description.Description + "\n# Default value: " + entry.Text(entry.DefaultValue) + "\n");
                        if (entry.Description.AcceptableValues != null) file.Append("# " + entry.Description.AcceptableValues + "\n");
                    }
                    file.Append(key.Item2 + " = " + saved[key] + "\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value) { return MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value; }
        public override string ToString() { return "Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        internal abstract object BoxedValue { get; }
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description) { Section = section; Key = key; DefaultValue = defaultValue; Description = description; }
        internal string Text(object value) { return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T current;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(section, key, defaultValue, description)
        {
            this.file = file;
            Load(defaultValue);
        }

        /// <summary>Kept inside the entry's acceptable values; setting it saves the file.</summary>
        public T Value { get { return current; } set { Load(value); file.Save(); } }

        internal override object BoxedValue { get { return current; } }

        /// <summary>
        /// The Value setter calls Load and then Save every time, even for an equal value, and this
        /// stub has no SettingChanged event. BepInEx returns early when the clamped value is
        /// unchanged and raises SettingChanged otherwise.
        /// </summary>
        internal void Load(T input) { current = Description.AcceptableValues == null ? input : (T)Description.AcceptableValues.Clamp(input); }
    }
}
