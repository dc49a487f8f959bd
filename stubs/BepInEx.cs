// Stand-in for BepInEx 6 (IL2CPP), the mod loader that hosts PerfKit: only what the plug-in calls,
// plus the host's own part (config file, log, components). No registry serves the real one.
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
    public class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPluginAttribute>()!;
            Log = new ManualLogSource(info.Name);
            // BepInEx keeps the config under the game's folder, the working directory
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")), Log);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public T AddComponent<T>() where T : MonoBehaviour
        {
            // IL2CPP makes the managed side of an injected component through its (IntPtr) constructor
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
            Engine.Components.Add(component);
            return component;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogDebug(object data) => Write("Debug", data);

        // One line a message, as BepInEx's console shows it
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly ManualLogSource _log;
        private readonly Dictionary<(string, string), string> _written = new();
        private readonly List<(string Section, string Key, string Description, object Default, object Value)> _entries = new();

        public ConfigFile(string path, ManualLogSource log)
        {
            _path = path;
            _log = log;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line[1..^1];
                else if (!line.StartsWith("#") && equals > 0)
                    _written[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a key that is already bound adds a second entry here, which is also written to
        /// the file again, while BepInEx returns the entry it already holds.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            if (_written.TryGetValue((section, key), out string? text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    _log.LogWarning($"[{section}] {key} = {text} is not a valid value; using {Format(defaultValue!)}");
                }
            }
            if (description.AcceptableValues != null)
                entry.Value = (T)description.AcceptableValues.Clamp(entry.Value!);
            _entries.Add((section, key, description.Description, defaultValue!, entry.Value!));
            Save();
            return entry;
        }

        /// <summary>
        /// Writes no header, setting-type or acceptable-range lines, and drops keys that were read
        /// from the file but never bound; BepInEx writes those lines and keeps such keys.
        /// </summary>
        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.AddRange(e.Description.Split('\n').Select(d => "## " + d));
                    lines.Add("# Default value: " + Format(e.Default));
                    lines.Add($"{e.Key} = {Format(e.Value)}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, lines);
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)!;
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        public T Value { get; internal set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// No check that min is below max here; BepInEx throws an ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T min, T max)
        {
            _min = min;
            _max = max;
        }

        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }
}
