// Stand-in for the BepInEx mod loader: plugin attributes, the loader's plugin list, the config
// file (Bind writes each entry with its description, ranges clamp, a set value is saved) and
// keyboard shortcuts read from Input.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Flags is ignored in this stub, whereas BepInEx keeps it in the attribute's Flags
        /// property.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }

    // The folder the loader keeps config files in; the host sets it before loading plugins.
    public static class Paths
    {
        /// <summary>
        /// Anyone can set this here, so the host can choose the folder. In BepInEx only the loader
        /// sets it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static TextWriter Out { get; set; } = TextWriter.Null;
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Out.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Out.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        /// <summary>
        /// This stub has no check that minValue is not above maxValue. BepInEx's
        /// AcceptableValueRange throws ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        internal override string Describe() => $"# Acceptable value range: From {min} to {max}";
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, whereas BepInEx keeps them in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Default;
        internal ConfigDescription Description;
        internal ConfigFile File;
        internal abstract string Text { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T Value
        {
            get => value;
            // A changed value is saved here, but no SettingChanged event is raised, unlike
            // BepInEx's config entries.
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                File.Save();
            }
        }
        internal void Init(T value) => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        internal override string Text => Converter.Write(value);
        internal override void Parse(string text)
        {
            try { Init((T)Converter.Read(text, typeof(T))); } catch (FormatException) { } catch (ArgumentException) { }
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> loaded = new();
        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored here, and the file is first written by Bind. BepInEx saves the
        /// file from the constructor when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    loaded[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key) is { } known) return known;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, File = this, Default = Converter.Write(defaultValue) };
            entry.Init(defaultValue);
            if (loaded.TryGetValue((section, key), out string text)) entry.Parse(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (ConfigEntryBase e in group)
                {
                    w.WriteLine($"## {e.Description.Description}");
                    w.WriteLine($"# Default value: {e.Default}");
                    if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.Describe());
                    w.WriteLine($"{e.Key} = {e.Text}");
                    w.WriteLine();
                }
            }
        }
    }

    static class Converter
    {
        internal static string Write(object v) => v switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => v.ToString()
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut))
            {
                KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            return Enum.Parse(type, text);
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];
        bool ModifiersHeld() => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public override bool Equals(object o) => o is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
