// Stand-in for BepInEx: configuration entries kept in a plain .cfg text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    /// <summary>
    /// Holds only text in this stub, unlike BepInEx, whose description can also carry an acceptable
    /// value range or list that clamps the entry.
    /// </summary>
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet; saved back as they are.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && split > 0)
                {
                    _orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>In the order the settings were bound.</summary>
        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            T value = defaultValue;
            if (_orphans.Remove(definition, out string saved) && ConfigEntryBase.TryParse(saved, typeof(T), out object parsed))
            {
                value = (T)parsed;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, new ConfigDescription(description), value);
            _entries.Add(definition, entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only the description above each value in this stub; BepInEx also writes each
        /// setting's type and default value as comment lines.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            var rows = _entries.Values
                .Select(entry => (entry.Definition, entry.Description.Description, Value: entry.GetSerializedValue()))
                .Concat(_orphans.Select(orphan => (Definition: orphan.Key, Description: (string)null, orphan.Value)));
            foreach (var section in rows.GroupBy(row => row.Definition.Section))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (var row in section)
                {
                    if (!string.IsNullOrEmpty(row.Description))
                    {
                        lines.Add("## " + row.Description.Replace("\n", "\n## "));
                    }

                    lines.Add($"{row.Definition.Key} = {row.Value}");
                    lines.Add("");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return BoxedValue is bool flag
                ? (flag ? "true" : "false")
                : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        /// <summary>A text that does not convert to the setting's type leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        /// <summary>
        /// Converts only bool, int, float, enums and strings in this stub, and any other type fails
        /// and keeps the default; BepInEx's converter also covers types such as double, long and
        /// Unity vectors and colours.
        /// </summary>
        internal static bool TryParse(string text, Type type, out object value)
        {
            bool ok;
            if (type == typeof(bool))
            {
                ok = bool.TryParse(text, out bool flag);
                value = flag;
            }
            else if (type == typeof(int))
            {
                ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number);
                value = number;
            }
            else if (type == typeof(float))
            {
                ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
                value = number;
            }
            else if (type.IsEnum)
            {
                ok = Enum.TryParse(type, text, true, out value);
            }
            else
            {
                ok = type == typeof(string);
                value = text;
            }

            return ok;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, ConfigDescription description, T value)
            : base(file, definition, typeof(T), description)
        {
            _value = value;
        }

        public event EventHandler SettingChanged;

        /// <summary>A new value is saved to the file, then announced.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
