// Stand-in for BepInEx (plugin attributes, BaseUnityPlugin, config file, log source), written from
// the plugin's callers. The config file is a real file on disk; the log writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid)
        {
            DependencyGUID = guid;
        }

        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Directory that holds the plugins' .cfg files; a host or test may point it elsewhere.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            }

            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string m_path;

        // Sections in the order they are written: bound sections first, in bind order, then
        // sections only found in the file.
        private readonly List<string> m_sections = new List<string>();
        private readonly Dictionary<string, List<Entry>> m_entries = new Dictionary<string, List<Entry>>();

        public ConfigFile(string path, bool saveOnInit)
        {
            m_path = path;
            if (File.Exists(m_path))
            {
                Read();
            }

            if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string typeName = typeof(T).Name;
            if (typeof(T) != typeof(float) && typeof(T) != typeof(int) && typeof(T) != typeof(bool))
            {
                throw new NotSupportedException("Config type " + typeName + " is not supported.");
            }

            Entry entry = Find(section, key);
            if (entry != null && entry.m_bound != null)
            {
                return (ConfigEntry<T>)entry.m_bound;
            }

            T value = defaultValue;
            if (entry != null && TryParse(entry.m_valueText, out T parsed))
            {
                value = parsed;
            }

            if (entry == null)
            {
                entry = new Entry { m_key = key };
            }
            else
            {
                m_entries[section].Remove(entry);
            }

            // A bound entry moves its section ahead of the file-only ones and sits after the
            // entries bound before it.
            List<Entry> entries = SectionEntries(section);
            if (BoundEntryCount(entries) == 0)
            {
                m_sections.Remove(section);
                m_sections.Insert(BoundSectionCount(), section);
            }

            entries.Insert(BoundEntryCount(entries), entry);

            ConfigEntry<T> bound = new ConfigEntry<T>(value);
            entry.m_bound = bound;
            entry.m_description = description;
            entry.m_typeName = typeName;
            entry.m_defaultText = Format(defaultValue);
            entry.m_valueText = Format(value);

            Save();
            return bound;
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(m_path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }

                string key = line.Substring(0, equals).Trim();
                string valueText = line.Substring(equals + 1).Trim();
                Entry entry = Find(section, key);
                if (entry == null)
                {
                    entry = new Entry { m_key = key };
                    SectionEntries(section).Add(entry);
                }

                entry.m_valueText = valueText;
            }
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            foreach (string section in m_sections)
            {
                List<Entry> entries = m_entries[section];
                if (entries.Count == 0)
                {
                    continue;
                }

                lines.Add("[" + section + "]");
                foreach (Entry entry in entries)
                {
                    if (entry.m_bound != null)
                    {
                        foreach (string descriptionLine in (entry.m_description ?? string.Empty).Split('\n'))
                        {
                            lines.Add("## " + descriptionLine.TrimEnd('\r'));
                        }

                        lines.Add("# Setting type: " + entry.m_typeName);
                        lines.Add("# Default value: " + entry.m_defaultText);
                    }

                    lines.Add(entry.m_key + " = " + entry.m_valueText);
                    lines.Add(string.Empty);
                }
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(m_path));
            Directory.CreateDirectory(directory);
            File.WriteAllLines(m_path, lines);
        }

        private Entry Find(string section, string key)
        {
            if (!m_entries.TryGetValue(section, out List<Entry> entries))
            {
                return null;
            }

            foreach (Entry entry in entries)
            {
                if (entry.m_key == key)
                {
                    return entry;
                }
            }

            return null;
        }

        private List<Entry> SectionEntries(string section)
        {
            if (!m_entries.TryGetValue(section, out List<Entry> entries))
            {
                entries = new List<Entry>();
                m_entries[section] = entries;
                m_sections.Add(section);
            }

            return entries;
        }

        private int BoundSectionCount()
        {
            int count = 0;
            foreach (string section in m_sections)
            {
                if (BoundEntryCount(m_entries[section]) > 0)
                {
                    count++;
                }
            }

            return count;
        }

        private static int BoundEntryCount(List<Entry> entries)
        {
            int count = 0;
            foreach (Entry entry in entries)
            {
                if (entry.m_bound != null)
                {
                    count++;
                }
            }

            return count;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            object parsed = null;
            if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                parsed = f;
            }
            else if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                parsed = i;
            }
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b))
            {
                parsed = b;
            }

            if (parsed == null)
            {
                return false;
            }

            value = (T)parsed;
            return true;
        }

        private static string Format(object value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private class Entry
        {
            public string m_key;
            public string m_valueText;
            public string m_description;
            public string m_typeName;
            public string m_defaultText;
            public object m_bound;
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + m_sourceName + "] " + data);
        }
    }
}
