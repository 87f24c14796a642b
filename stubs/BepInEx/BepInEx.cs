// Stand-in for the BepInEx 5 loader: plug-in attributes and base class, the log, the plain
// `key = value` configuration file, and the Chainloader that loads a folder's plug-ins in dependency
// order and drives their Awake, Update and OnDestroy as the game's frames would.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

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
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public BaseUnityPlugin Instance { get; internal set; } = null!;
    }

    public static class Paths
    {
        public static string ConfigPath { get; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(metadata.Name);
            // Passes true for saveOnInit, so constructing a plug-in writes its config file at
            // once; BepInEx's base class opens the file without saving.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console; BepInEx's log source instead raises a log event that its
        /// listeners, such as the console and the log file, write out.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section = "", Key = "", Description = "";
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property: setting it raises no SettingChanged event and doesn't save the file,
        /// unlike BepInEx's entry.
        /// </summary>
        public T Value { get; set; } = default!;

        internal override string Text
        {
            get => Convert.ToString(Value, CultureInfo.InvariantCulture)!;
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Sections of `key = value` lines; `#` starts a comment.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>A value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key adds another entry here; BepInEx hands
            // back the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            _entries.Add(entry);
            Reload();
            Save();
            return entry;
        }

        /// <summary>Reads every bound entry again; a value that doesn't parse leaves the entry as it was.</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath))
                return;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                var separator = line.IndexOf('=');
                if (line.StartsWith("#") || separator < 0)
                    continue;
                var key = line.Substring(0, separator).Trim();
                foreach (var entry in _entries.Where(entry => entry.Section == section && entry.Key == key))
                {
                    // Only a FormatException is caught, so an overflowing number throws out of
                    // Reload; BepInEx logs any value it cannot parse and keeps the old one.
                    try { entry.Text = line.Substring(separator + 1).Trim(); }
                    catch (FormatException) { }
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                    lines.AddRange(new[] { "", "## " + entry.Description, entry.Key + " = " + entry.Text });
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");
        private static readonly List<BaseUnityPlugin> Started = new();

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads every plug-in of the folder, each after its dependencies: a missing hard dependency
        /// keeps the plug-in out, a soft one only orders it. Each is created, registered, then
        /// sent Awake, whose exception is logged as the engine logs it.
        /// </summary>
        public static void Start(string folder)
        {
            var found = new SortedDictionary<string, Type>(StringComparer.Ordinal);
            foreach (var file in Directory.GetFiles(folder, "*.dll").OrderBy(file => file, StringComparer.Ordinal))
                foreach (var type in Load(file).GetTypes())
                    if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() is { } plugin)
                        found[plugin.GUID] = type;
            var visited = new HashSet<string>();
            foreach (var guid in found.Keys)
                StartPlugin(guid, found, visited);
        }

        /// <summary>The copy that the process already resolves comes first, as the loader's core folder does.</summary>
        private static Assembly Load(string file)
        {
            try { return Assembly.Load(AssemblyName.GetAssemblyName(file)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }

        private static void StartPlugin(string guid, IDictionary<string, Type> found, ISet<string> visited)
        {
            if (!visited.Add(guid))
                return;
            var type = found[guid];
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if (found.ContainsKey(dependency.DependencyGUID))
                    StartPlugin(dependency.DependencyGUID, found, visited);
                if (dependency.Flags == BepInDependency.DependencyFlags.HardDependency &&
                    !PluginInfos.ContainsKey(dependency.DependencyGUID))
                {
                    Log.LogError("Could not load [" + guid + "]: it needs " + dependency.DependencyGUID + ", which is not loaded.");
                    return;
                }
            }
            // Created with Activator and sent Awake by reflection; in BepInEx the plug-in is added
            // as a component to a manager object, and Unity calls its Awake.
            var instance = (BaseUnityPlugin)Activator.CreateInstance(type, true)!;
            PluginInfos[guid] = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>()!, Instance = instance };
            Started.Add(instance);
            Log.LogInfo("Loading [" + PluginInfos[guid].Metadata.Name + " " + PluginInfos[guid].Metadata.Version + "]");
            Send(instance, "Awake");
        }

        /// <summary>One frame: Update on every started plug-in.</summary>
        public static void Update()
        {
            foreach (var plugin in Started)
                Send(plugin, "Update");
        }

        /// <summary>The game's end: OnDestroy on every plug-in, the last started first.</summary>
        public static void Stop()
        {
            for (var i = Started.Count - 1; i >= 0; i--)
                Send(Started[i], "OnDestroy");
            Started.Clear();
            PluginInfos.Clear();
        }

        private static void Send(BaseUnityPlugin plugin, string message)
        {
            try
            {
                plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(plugin, null);
            }
            catch (TargetInvocationException exception)
            {
                Log.LogError(exception.InnerException);
            }
        }
    }
}
