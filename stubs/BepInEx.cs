// Stand-in for BepInEx, the mod loader: the plug-in attribute and base class, config files and logging that TruffleBoars uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        // Reads "[Section]" and "Key = Value" lines; "#" starts a comment. A missing file leaves every default.
        public ConfigFile(string path)
        {
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    m_values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_values.TryGetValue(section + "." + key, out text))
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private T m_value;
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                bool changed = !EqualityComparer<T>.Default.Equals(m_value, value);
                m_value = value;
                if (changed)
                {
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;
        public ManualLogSource(string sourceName) { m_sourceName = sourceName; }
        public void LogWarning(object data) { Console.WriteLine($"[Warning:{m_sourceName}] {data}"); }
    }
}
