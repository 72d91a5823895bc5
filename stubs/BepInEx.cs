// Plain stand-in for the BepInEx mod loader: the plugin attributes, the plugin base with its logger
// and settings file, and the list of loaded plugins that the host's part fills.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version string is dropped, while BepInEx keeps it as the plugin's version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped, so nothing checks that the dependency is loaded, unlike
        /// BepInEx.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    /// <summary>
    /// Empty, while BepInEx's PluginInfo carries the plugin's metadata and instance.
    /// </summary>
    public class PluginInfo { }

    public class BaseUnityPlugin : MonoBehaviour {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin() {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration {
    // Settings live in "[section]" and "key = value" lines, each with its description as a comment.
    public class ConfigFile {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<object> value)> entries = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path) {
            this.path = path;
            string section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0]) {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('=')) saved[(section, line.Split('=')[0].Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        // A value already in the file is read; a missing one is written with its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            var entry = new ConfigEntry<T>(this, saved.TryGetValue((section, key), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
            entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        internal void Save() {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.section)) {
                text.AppendLine($"[{section.Key}]");
                // Only the description is written above each value; BepInEx also writes the
                // setting's type and default value as comment lines.
                foreach (var e in section) text.AppendLine().AppendLine("## " + e.description).AppendLine($"{e.key} = {e.value()}");
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public class ConfigEntry<T> {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        // A change is saved at once, as the mod loader does.
        public T Value { get => value; set { this.value = value; file.Save(); } }
    }
}
