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
    /// <summary>
    /// A real config file: values found in it are what Bind returns; every bind writes the file
    /// again with each bound entry under its section, its description, type and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();
        private readonly List<string> m_sections = new List<string>();
        private readonly List<Entry> m_entries = new List<Entry>();

        /// <summary>
        /// The saveOnInit argument is ignored in this stub, so a missing file is first written by
        /// Bind, whereas BepInEx saves a new file at construction when it is true.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            m_path = path;
            if (!File.Exists(m_path))
            {
                return;
            }

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(m_path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    m_fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (m_fileValues.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }

            if (!m_sections.Contains(section))
            {
                m_sections.Add(section);
            }

            // Binding the same section and key twice adds a second entry here, so the key is
            // written twice; BepInEx returns the entry already bound.
            m_entries.Add(new Entry { m_section = section, m_key = key, m_value = value, m_default = defaultValue, m_description = description });
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            foreach (string section in m_sections)
            {
                lines.Add("[" + section + "]");
                lines.Add(string.Empty);
                foreach (Entry entry in m_entries)
                {
                    if (entry.m_section == section)
                    {
                        lines.Add("## " + entry.m_description);
                        lines.Add("# Setting type: " + entry.m_value.GetType().Name);
                        lines.Add("# Default value: " + Format(entry.m_default));
                        lines.Add(entry.m_key + " = " + Format(entry.m_value));
                        lines.Add(string.Empty);
                    }
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllLines(m_path, lines);
        }

        private static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private class Entry
        {
            public string m_section;
            public string m_key;
            public object m_value;
            public object m_default;
            public string m_description;
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value is read-only in this stub, unlike BepInEx's ConfigEntry, whose Value can also be
        /// set.
        /// </summary>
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
