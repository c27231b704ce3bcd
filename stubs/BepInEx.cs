/*
 * Stand-in for BepInEx (host mod loader): the plugin attribute and base class, the paths, the
 * settings file (ConfigFile, ConfigEntry, ranges) and the log source. Bind reads a value from
 * ConfigPath/<GUID>.cfg where the file has one and writes the defaults with their descriptions;
 * setting a value saves the file. The runner loads the plugins (Runner.LoadPlugins).
 */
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

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is kept as the given string here, unlike BepInEx's own BepInPlugin, which parses
        /// it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The game folder's BepInEx/config.</summary>
        public static string ConfigPath = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        /// <summary>Values read from the file, by "section.key".</summary>
        private readonly Dictionary<string, string> _stored = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith('#') && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    _stored[section + "." + line[..split].Trim()] = line[(split + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The file's value where it has a readable one, else the default; then the file is saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = new(this, section, key, defaultValue, description);
            if (_stored.TryGetValue(section + "." + key, out string stored))
            {
                try
                {
                    entry.SetSilently((T)ConfigEntryBase.Parse(stored, typeof(T)));
                }
                catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
                {
                    // An unreadable value keeps the default and is written back over.
                }
            }
            // Binding the same section and key again adds a second entry here, and Save writes
            // both. BepInEx instead returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder text = new();
            // Only bound entries are written, in bind order, so keys read from the file but never
            // bound are lost on save. BepInEx also writes such orphaned entries back and orders
            // sections by name.
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    entry.WriteTo(text);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description) =>
            (ConfigFile, Section, Key, Description) = (file, section, key, description);

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        public abstract object DefaultValue { get; }

        internal void WriteTo(StringBuilder text)
        {
            text.Append("## ").AppendLine(Description.Description);
            text.Append("# Setting type: ").AppendLine(BoxedValue.GetType().Name);
            text.Append("# Default value: ").AppendLine(Format(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                text.AppendLine("# " + Description.AcceptableValues.ToDescriptionString());
            }
            text.Append(Key).Append(" = ").AppendLine(Format(BoxedValue)).AppendLine();
        }

        /// <summary>Invariant numbers, enum names, and colours as RRGGBBAA in hex.</summary>
        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => Mathf.RoundToInt(Math.Clamp(v, 0f, 1f) * 255f).ToString("X2"))),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        internal static object Parse(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Color))
            {
                byte[] rgba = Convert.FromHexString(text.TrimStart('#'));
                return new Color(rgba[0] / 255f, rgba[1] / 255f, rgba[2] / 255f, rgba.Length > 3 ? rgba[3] / 255f : 1f);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            SetSilently(defaultValue);
        }

        public override object DefaultValue { get; }
        public override object BoxedValue => _value;

        /// <summary>A new value is kept in range and saved to the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Every set saves here and raises no event. BepInEx's ConfigEntry ignores a value
                // equal to the current one and otherwise fires SettingChanged before saving.
                SetSilently(value);
                ConfigFile.Save();
            }
        }

        internal void SetSilently(T value) =>
            _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks that minValue is below maxValue here. BepInEx's AcceptableValueRange
        /// throws an ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            $"Acceptable value range: From {ConfigEntryBase.Format(MinValue)} to {ConfigEntryBase.Format(MaxValue)}";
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

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
