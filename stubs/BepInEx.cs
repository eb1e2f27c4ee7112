// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its config file and
// log, and the UnpatchSelf that the loader's own Harmony build has. A small working replacement: the
// config file is really read, clamped and written; the log prints to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string dependencyGuid, DependencyFlags flags) { DependencyGUID = dependencyGuid; Flags = flags; }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, Func<string> value, ConfigDescription description)> entries =
            new List<(string, string, Func<string>, ConfigDescription)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        // The value already in the file wins over the default; either is clamped to the range.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = defaultValue;
            if (values.TryGetValue((section, key), out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            if (description?.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);

            var entry = new ConfigEntry<T> { Value = value };
            // A second Bind of the same section and key adds another entry, so the key is written
            // twice; BepInEx returns the entry already bound.
            entries.Add((section, key, () => Text(entry.Value), description));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            string section = null;
            foreach (var (entrySection, key, value, description) in entries)
            {
                if (entrySection != section) writer.WriteLine($"{(section == null ? "" : "\n")}[{section = entrySection}]");
                writer.WriteLine($"\n## {description?.Description}");
                if (description?.AcceptableValues != null) writer.WriteLine($"# {description.AcceptableValues.ToDescriptionString()}");
                writer.WriteLine($"{key} = {value()}");
            }
        }

        internal static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it; in BepInEx the setter clamps to the acceptable
        /// values, raises SettingChanged and, with SaveOnConfigSet, writes the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        /// <summary>
        /// The bounds are not checked here; BepInEx throws when minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;

        public override string ToDescriptionString() => $"Acceptable value range: From {ConfigFile.Text(min)} to {ConfigFile.Text(max)}";
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch this Harmony instance applied, and no one else's.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
