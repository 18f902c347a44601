// Stand-in for the BepInEx 6 loader (IL2CPP flavour), which no registry serves: the plug-in
// attribute, BasePlugin with its log, settings file and components, and the log source. The host
// sets Paths.ConfigPath, creates the plug-in and calls Load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder of the plug-ins' settings files, set by the host.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        GameObject holder;

        /// <summary>
        /// Names the log after the plug-in and reads its settings file, both from its BepInPlugin
        /// attribute.
        /// </summary>
        protected BasePlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>
        /// Builds T through its IntPtr constructor and puts it on this plug-in's persistent object.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            if (holder == null)
            {
                holder = new GameObject(GetType().FullName + "_components");
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            T c = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            holder.Attach(c);
            return c;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }

        void Write(string level, object data) { Console.WriteLine("[" + level + ": " + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of [Section] heads and "Key = Value" lines. It is read when made, and
    /// written whole whenever an entry is bound or set, keeping values not bound yet.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly SortedDictionary<string, SortedDictionary<string, string>> sections = new SortedDictionary<string, SortedDictionary<string, string>>();
        readonly Dictionary<string, string> descriptions = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) { return; }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); }
                else if (!line.StartsWith("#") && eq > 0) { Section(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
            }
        }

        /// <summary>
        /// Takes the saved value when there is one that reads as T, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            descriptions[section + "/" + key] = description;
            T value = defaultValue;
            string saved;
            if (Section(section).TryGetValue(key, out saved))
            {
                try { value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture); } catch { }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key);
            entry.Value = value;
            return entry;
        }

        internal void Set(string section, string key, object value)
        {
            Section(section)[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, SortedDictionary<string, string>> s in sections)
            {
                text.AppendLine("[" + s.Key + "]").AppendLine();
                foreach (KeyValuePair<string, string> kv in s.Value)
                {
                    string description;
                    if (descriptions.TryGetValue(s.Key + "/" + kv.Key, out description)) { text.AppendLine("## " + description); }
                    text.AppendLine(kv.Key + " = " + kv.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }

        SortedDictionary<string, string> Section(string name)
        {
            SortedDictionary<string, string> keys;
            if (!sections.TryGetValue(name, out keys)) { keys = new SortedDictionary<string, string>(); sections[name] = keys; }
            return keys;
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly string section;
        readonly string key;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key)
        {
            this.file = file;
            this.section = section;
            this.key = key;
        }

        /// <summary>
        /// Setting it writes the file.
        /// </summary>
        public T Value
        {
            get { return value; }
            set { this.value = value; file.Set(section, key, value); }
        }
    }
}
