// Stand-in for Zen.Lib's settings helpers (the maker's own library, not available here): Define binds
// into the settings file of the plug-in being loaded; StringList is a list written as "a, b, c".
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace Zen.Lib.Config
{
    public static class Config
    {
        internal static ConfigFile s_file;

        public static ConfigEntry<T> Define<T>(bool isSync, string section, string key, T defaultValue, string description) =>
            Define(isSync, section, key, defaultValue, null, description);

        /// <summary>isSync marks a value the server hands to its clients; there is no network here.</summary>
        public static ConfigEntry<T> Define<T>(bool isSync, string section, string key, T defaultValue, AcceptableValueBase acceptableValues, string description) =>
            s_file.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));

        public static AcceptableValueRange<T> AcceptRange<T>(T min, T max) where T : IComparable => new(min, max);
    }

    public class StringList : List<string>
    {
        static StringList() => TomlTypeConverter.AddConverter(typeof(StringList), new TypeConverter
        {
            ConvertToString = (value, _) => string.Join(", ", (StringList)value),
            ConvertToObject = (text, _) =>
            {
                var list = new StringList();
                list.AddRange(text.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0));
                return list;
            },
        });

        public static StringList Empty => new();

        public bool Contains(string name, bool ignoreCase) =>
            this.Any(item => string.Equals(item, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        /// <summary>Each "key{separator}value" item as a pair; items without the separator are left out.</summary>
        public Dictionary<string, string> ToDictionary(char separator)
        {
            var pairs = new Dictionary<string, string>();
            foreach (var item in this.Where(item => item.IndexOf(separator) > 0))
            {
                var split = item.IndexOf(separator);
                pairs[item.Substring(0, split).Trim()] = item.Substring(split + 1).Trim();
            }
            return pairs;
        }
    }
}
