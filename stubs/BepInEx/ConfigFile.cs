// Stand-in for the BepInEx mod loader: a simple .cfg file of [Section] / Key = value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Raw values read from disk, and entries bound so far, by (section, key).
        private readonly Dictionary<(string, string), string> _raw = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), IConfigEntry> _entries = new Dictionary<(string, string), IConfigEntry>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            string section = "";
            foreach (string rawLine in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                string line = rawLine.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0)
                    _raw[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_raw.TryGetValue((section, key), out string raw) && TryParse(raw, out T saved))
                entry.Value = saved;
            // BepInEx returns the existing entry when a key is bound again, and the cast fails for
            // a different type. This stub replaces the old entry with a new one instead.
            _entries[(section, key)] = entry;
            return entry;
        }

        /// <summary>
        /// Unlike BepInEx, which also writes back values read from the file but never bound, Save
        /// here writes only the bound entries.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            // Sections in first-bind order.
            foreach (string section in _entries.Keys.Select(k => k.Item1).Distinct())
            {
                sb.AppendLine("[" + section + "]");
                foreach (IConfigEntry entry in _entries.Values.Where(e => e.Section == section))
                    entry.WriteTo(sb.AppendLine());
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Format(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static bool TryParse<T>(string raw, out T value)
        {
            value = default;
            try
            {
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), raw, true)
                    : (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // What the file needs from an entry without knowing its type.
    internal interface IConfigEntry
    {
        string Section { get; }
        void WriteTo(StringBuilder sb);
    }
}
