// Stand-in for BepInEx, the plugin loader: the plugin attribute, BaseUnityPlugin with its logger,
// the config folder, and .cfg files whose `key = value` lines are read on start and written on change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Keeps only the name, whereas BepInEx's attribute also exposes the GUID and the version;
        /// both are dropped here.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) => Name = name;

        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public sealed class ManualLogSource
    {
        private readonly string source;
        internal ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + source + "] " + data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource? logger;
        protected ManualLogSource Logger => logger ??= new ManualLogSource(GetType().GetCustomAttributes(typeof(BepInPlugin), false).OfType<BepInPlugin>().FirstOrDefault()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                        saved[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, and that entry is
        /// written twice in the file, whereas BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = "")
        {
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            // Only a FormatException is swallowed here, so other conversion failures throw, while
            // BepInEx logs a warning for an unreadable stored value and keeps the default.
            if (saved.TryGetValue((section, key), out string? text))
                try { entry.SetQuietly((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase entry in group)
                {
                    if (entry.Description.Length > 0) lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.Text);
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section = "", Key = "", Description = "";
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T defaultValue)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }

        internal void SetQuietly(T loaded) => value = loaded;
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }
}
