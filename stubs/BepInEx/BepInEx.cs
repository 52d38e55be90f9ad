// Stand-in for the BepInEx loader: plugin attributes, logging, config files, paths and the
// chainloader. It is not BepInEx: only the members that the plugin, LethalCasino's stand-in, the
// example and the tests call.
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
    /// <summary>
    /// Names a plugin class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Names a plugin that must load before this one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>
    /// Base of every plugin: a logger and a config file named after it.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>
    /// A loaded plugin.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// The game's folders; the game root is set by the host.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Finds the plugin classes in the DLLs of BepInEx/plugins, records them all, then creates
    /// each on one manager object, a dependency before its dependents.
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource _log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start()
        {
            PluginInfos.Clear();
            var types = new Dictionary<string, Type>();
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (Type type in Assembly.LoadFile(dll).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                    types[metadata.GUID] = type;
                }
            }

            var manager = new GameObject("BepInEx_Manager");
            var loaded = new HashSet<string>();
            foreach (string guid in types.Keys)
            {
                Load(guid, types, loaded, manager);
            }
        }

        private static void Load(string guid, Dictionary<string, Type> types, HashSet<string> loaded, GameObject manager)
        {
            if (!loaded.Add(guid))
            {
                return;
            }
            foreach (BepInDependency dependency in types[guid].GetCustomAttributes<BepInDependency>().Where(d => types.ContainsKey(d.DependencyGUID)))
            {
                Load(dependency.DependencyGUID, types, loaded, manager);
            }

            PluginInfo info = PluginInfos[guid];
            _log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            info.Instance = (BaseUnityPlugin)manager.AddComponent(types[guid]);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints "[Level:Source] message" to the console.
    /// </summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One setting; Value is the one in the file, else the default.
    /// </summary>
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>
    /// A settings file read when it is opened and written back with each entry's description,
    /// type and default on every Bind. int, float and bool, invariant culture.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Type Type, string Default, Func<string> Value)> _entries =
            new List<(string, string, string, Type, string, Func<string>)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // BepInEx keeps the default for a value it cannot read.
                }
            }

            var entry = new ConfigEntry<T>(value);
            _entries.Add((section, key, description, typeof(T), Format(defaultValue), () => Format(entry.Value)));
            Save();
            return entry;
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var writer = new StreamWriter(_path))
            {
                foreach (IGrouping<string, (string Section, string Key, string Description, Type Type, string Default, Func<string> Value)> section in _entries.GroupBy(e => e.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    writer.WriteLine();
                    foreach (var entry in section)
                    {
                        writer.WriteLine($"## {entry.Description}");
                        writer.WriteLine($"# Setting type: {entry.Type.Name}");
                        writer.WriteLine($"# Default value: {entry.Default}");
                        writer.WriteLine($"{entry.Key} = {entry.Value()}");
                        writer.WriteLine();
                    }
                }
            }
        }
    }
}
