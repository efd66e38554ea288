// Stand-in for the BepInEx mod loader: the plugin attribute and base class, its log, its .cfg
// files, and a loader that starts the plugins of an assembly as the mod loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// This has a public setter and the relative default "config" here. In BepInEx the setter
        /// is private, and the loader points ConfigPath at its own config folder.
        /// </summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Creates each plugin class of the assembly, then calls its Awake as the engine would.
        public static void LoadPlugins(Assembly assembly)
        {
            var log = new ManualLogSource("BepInEx");
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                var plugin = Activator.CreateInstance(type, true);
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level} : {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Takes the value already in the file when it reads as a T, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (_read.TryGetValue((section, key), out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, description, value);
            // Binding the same section and key a second time adds another entry here, so the key
            // is written twice. BepInEx returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using (var writer = new StreamWriter(_path))
            {
                foreach (var section in _entries.GroupBy(e => e.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (var entry in section)
                    {
                        writer.WriteLine();
                        foreach (string line in entry.Description.Split('\n'))
                            writer.WriteLine("## " + line);
                        // Only the "## " description lines come before "key = value" here. BepInEx
                        // also writes the setting's type and default value as "# " lines.
                        writer.WriteLine($"{entry.Key} = {entry.Text}");
                    }
                    writer.WriteLine();
                }
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Text { get; }

        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
            : base(section, key, description)
        {
            _file = file;
            _value = value;
        }

        // Setting a value writes the file again.
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}
