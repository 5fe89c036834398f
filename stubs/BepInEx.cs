/*
 * Stand-in for the BepInEx loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging), so
 * the plugin can build and run without the game. Not the real BepInEx: only what src/ calls. The
 * config file is real: Bind reads it and writes every setting back with its description and range,
 * Reload reads it again. The host finds a plugin by its BepInPlugin attribute and adds it to a
 * GameObject; ConfigFolder says where its .cfg goes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored in this stub, while BepInEx keeps it as the plugin's
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Host side: the folder of the plugins' .cfg files.</summary>
        public static string ConfigFolder = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(ConfigFolder, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console as BepInEx does: "[Level  :Source] text".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => System.Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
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
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        internal override string Describe() =>
            "From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, DefaultText;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public event EventHandler SettingChanged;

        /// <summary>A new value is kept within the acceptable range, saved, and announced.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null)
                    value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value))
                    return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text => ConfigFile.ToText(_value);

        internal override void SetText(string text)
        {
            // Text that does not parse is dropped silently here and the value is kept, while
            // BepInEx also logs a warning.
            if (ConfigFile.TryParse(text, out T v))
                Value = v;
        }
    }

    /// <summary>
    /// A .cfg file of [Section] headers and "Key = value" lines; lines starting with # are comments.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _read = new Dictionary<string, string>();
        /// <summary>True while Reload sets the entries, so that setting them does not write the file.</summary>
        private bool _loading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, while BepInEx
        /// returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue)
            {
                Section = section,
                Key = key,
                DefaultText = ToText(defaultValue),
                Description = description
            };
            _entries.Add(entry);
            _loading = true;
            if (_read.TryGetValue(section + "." + key, out string text))
                entry.SetText(text);
            _loading = false;
            Save();
            return entry;
        }

        /// <summary>
        /// Reload raises no ConfigReloaded event here, unlike BepInEx. Only the SettingChanged
        /// events of entries whose values change are raised.
        /// </summary>
        public void Reload()
        {
            Read();
            _loading = true;
            foreach (ConfigEntryBase e in _entries)
            {
                if (_read.TryGetValue(e.Section + "." + e.Key, out string text))
                    e.SetText(text);
            }
            _loading = false;
        }

        public void Save()
        {
            if (_loading)
                return;
            StringBuilder sb = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in _entries)
            {
                if (!sections.Contains(e.Section))
                    sections.Add(e.Section);
            }
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries.FindAll(x => x.Section == section))
                {
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append("# Acceptable value range: ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Read()
        {
            _read = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        internal static string ToText(object value) => value is bool b ? (b ? "true" : "false")
            : value is IFormattable f && !(value is Enum) ? f.ToString(null, CultureInfo.InvariantCulture)
            : value.ToString();

        internal static bool TryParse<T>(string text, out T value)
        {
            try
            {
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                value = default;
                return false;
            }
        }
    }
}
