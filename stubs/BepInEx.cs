// Stand-in for BepInEx 6 with its IL2CPP loader: plug-in metadata, a log on standard output, a
// settings file per plug-in, and a loader that creates and loads the plug-ins of an assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public sealed class PluginInfo
    {
        public object Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        /// <summary>
        /// Writes only to standard output; the real log source hands messages to BepInEx's log
        /// listeners, which also fill the log file.
        /// </summary>
        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // A plug-in's settings file: "[Section]" headers, "Key = Value" lines and "#" comments.
    public sealed class ConfigFile
    {
        private readonly string path;
        // The values as written in the file, in its order.
        private readonly Dictionary<(string section, string key), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string section, string key), string> notes = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // The file's value when it holds one that reads as a T, else the default. A setting the
        // file lacks is written into it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            notes[(section, key)] = $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Text(defaultValue)}\n";
            if (values.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
                return entry;
            }
            values[(section, key)] = Text(defaultValue);
            Save();
            return entry;
        }

        private static string Text(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes only sections, notes and values; the real settings file also opens with a header
        /// naming the plug-in, its version and its GUID.
        /// </summary>
        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in values.Keys.Select(k => k.section).Distinct())
            {
                sb.Append($"[{section}]\n\n");
                foreach (var pair in values.Where(p => p.Key.section == section))
                    sb.Append(notes.TryGetValue(pair.Key, out var note) ? note : "").Append($"{pair.Key.key} = {pair.Value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject manager;

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        // Puts the component on the loader's own object, which is kept across scene loads.
        public T AddComponent<T>() where T : Component
        {
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (manager == null || !manager.Alive)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager.AddComponent<T>();
        }
    }

    public sealed class IL2CPPChainloader
    {
        private readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();

        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();

        // Loads an assembly's plug-ins as the loader does: each BasePlugin class that carries
        // BepInPlugin is created and recorded under its GUID, then loaded.
        public void LoadPlugins(Assembly assembly)
        {
            // Takes every type in the order reflection lists them, with no dependency sort and no
            // process check, unlike the real chainloader.
            foreach (var type in assembly.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                Plugins[meta.GUID] = new PluginInfo { Instance = plugin, Metadata = meta };
                plugin.Load();
            }
        }
    }
}
