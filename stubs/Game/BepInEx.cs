/*
 * Stand-in for BepInEx, the mod loader, which is served by no registry: only the members the
 * plugin uses. Config and Logger are ready before Awake, as under the real loader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>BepInEx/config/&lt;GUID&gt;.cfg under the working directory.</summary>
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx the setter also raises SettingChanged and,
        /// with SaveOnConfigSet on, saves the file.
        /// </summary>
        public T Value { get; set; }

        internal ConfigEntry(T value) { Value = value; }
    }

    /// <summary>An INI-like file: "[Section]" lines, then "Key = Value" lines; "#" starts a comment.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, Func<object> Value, string Description)> bound =
            new List<(string, string, Func<object>, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) written[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// The entry holds what the file says under [section] for key, else the default; the file is
        /// then written back with every bound entry, so a user finds each setting to edit.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (written.TryGetValue((section, key), out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch { }
            }
            var entry = new ConfigEntry<T>(value);
            bound.Add((section, key, () => entry.Value, description));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var b in group)
                {
                    lines.Add("");
                    // Only a one-hash description line is written. BepInEx writes the description
                    // after two hashes and adds setting-type and default-value lines.
                    lines.Add("# " + b.Description);
                    lines.Add($"{b.Key} = {Convert.ToString(b.Value(), CultureInfo.InvariantCulture)}");
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to standard output, whereas a BepInEx log source hands messages to the
        /// registered listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
