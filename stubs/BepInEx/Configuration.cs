// Stand-in for BepInEx's settings (BepInEx.Configuration): a settings file in BepInEx's text form
// ([Section], ## description, Key = value), read when made and on Reload, written when an entry is
// bound or set. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                System.Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Value: {value}");
                ConfigFile.Save();
            }
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(T defaultValue) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                // The file is saved on every set, even when the value does not change, and no
                // SettingChanged event is raised; BepInEx returns early on an unchanged value and
                // raises that event otherwise.
                _value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override Type SettingType => typeof(T);
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new();
        Dictionary<(string, string), string> _fileValues = new();

        public string ConfigFilePath { get; }
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        /// <summary>The value edited in the file, where there is one, is the entry's value.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here, where BepInEx hands
            // back the entry already bound.
            var entry = new ConfigEntry<T>(defaultValue) { ConfigFile = this, Definition = new ConfigDefinition(section, key), Description = configDescription };
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            else Save();
            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (var entry in _entries)
            {
                if (_fileValues.TryGetValue((entry.Definition.Section, entry.Definition.Key), out var text)) entry.SetSerializedValue(text);
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        void Read()
        {
            _fileValues = new();
            if (!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    _fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Values read from the file for keys that no entry binds are not written back, unlike
        /// BepInEx, which keeps such orphaned entries; nor are the setting type and default value
        /// lines that BepInEx writes above each key.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(entry => entry.Definition.Section).OrderBy(group => group.Key))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (var entry in section)
                {
                    lines.AddRange(entry.Description.Description.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(line => "## " + line));
                    lines.Add($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    /// <summary>Turns setting values into the file's text and back.</summary>
    public static class TomlTypeConverter
    {
        static readonly Dictionary<Type, TypeConverter> Converters = new();

        public static void AddConverter(Type type, TypeConverter converter) => Converters[type] = converter;

        public static string ConvertToString(object value, Type valueType) =>
            Converters.TryGetValue(valueType, out var converter) ? converter.ConvertToString(value, valueType)
            : value is bool flag ? (flag ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type valueType) =>
            Converters.TryGetValue(valueType, out var converter) ? converter.ConvertToObject(value, valueType)
            : valueType.IsEnum ? Enum.Parse(valueType, value, true)
            : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }
}
