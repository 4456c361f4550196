// Stand-in for BepInEx (BepInEx.Configuration): settings bound to a real .cfg file in INI form, read on load and saved on change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is below minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        /// <summary>
        /// A null description becomes an empty string here. BepInEx's own ConfigDescription throws
        /// ArgumentNullException for a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract void Load(string text);

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = Clamped(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(v, _value))
                {
                    return;
                }
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamped(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        // Read from the file without saving it back, so loading never rewrites what was read.
        internal override void Load(string text)
        {
            try
            {
                _value = Clamped((T)ConfigFile.Read(text, typeof(T)));
            }
            catch (Exception)
            {
                // A value that does not parse leaves the default, as the loader does.
            }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values in the file not (yet) bound by anyone; kept so that saving never loses them.
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any type can be bound here, and values go through Convert.ChangeType. BepInEx instead
        /// refuses to bind a type that its TomlTypeConverter cannot handle, and it reads and writes
        /// values through that converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase old))
            {
                return (ConfigEntry<T>)old;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_orphans.Remove((section, key), out string text))
            {
                entry.Load(text);
            }
            _entries[(section, key)] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || eq < 0)
                {
                    continue;
                }
                var id = (section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(id, out ConfigEntryBase entry))
                {
                    entry.Load(text);
                }
                else
                {
                    _orphans[id] = text;
                }
            }
        }

        /// <summary>
        /// The file is written with no header. BepInEx's Save first writes the owning plug-in's
        /// name, version and GUID as lines starting with ##.
        /// </summary>
        public void Save()
        {
            var lines = _entries.Values.Select(e => (e.Section, e.Key, Text: Write(e.BoxedValue), Entry: e))
                .Concat(_orphans.Select(o => (o.Key.Item1, o.Key.Item2, Text: o.Value, Entry: (ConfigEntryBase)null)));
            StringBuilder sb = new StringBuilder();
            foreach (var group in lines.GroupBy(l => l.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var l in group)
                {
                    if (l.Entry != null)
                    {
                        foreach (string d in l.Entry.Description.Description.Split('\n'))
                        {
                            sb.Append("# ").Append(d.TrimEnd('\r')).Append('\n');
                        }
                        sb.Append("# Setting type: ").Append(l.Entry.DefaultValue.GetType().Name).Append('\n');
                        sb.Append("# Default value: ").Append(Write(l.Entry.DefaultValue)).Append('\n');
                        if (l.Entry.Description.AcceptableValues != null)
                        {
                            sb.Append(l.Entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        }
                    }
                    sb.Append(l.Item2).Append(" = ").Append(l.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false")
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        internal static object Read(string text, Type type) => type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
