// Stand-in for the BepInEx mod loader: the plug-in base class, the plug-in's config file and its log.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            // The path here is relative to the working directory, whereas BepInEx puts this file
            // under its own config folder (Paths.ConfigPath).
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Configuration
{
    // The plug-in's settings file: Bind reads the user's value from it, and it is written back
    // whenever an entry is bound or a value is set.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> saved = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('='))
                    saved[section + "." + line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key a second time adds a second entry here, unlike BepInEx,
        /// which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (saved.TryGetValue(section + "." + key, out var text))
                try { entry.Assign(Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); } catch { }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            using var w = new StringWriter();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (var e in section)
                {
                    w.WriteLine();
                    w.WriteLine($"## {e.Description.Description}");
                    w.WriteLine($"# Default value: {Text(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) w.WriteLine($"# {e.Description.AcceptableValues}");
                    w.WriteLine($"{e.Key} = {Text(e.BoxedValue)}");
                }
                w.WriteLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, w.ToString());
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        readonly ConfigFile file;
        object value;

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            this.file = file; Section = section; Key = key; Description = description;
            DefaultValue = value = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        // A value outside the entry's acceptable range is clamped.
        internal void Assign(object value) => this.value = Description.AcceptableValues?.Clamp(value) ?? value;

        // Setting the value writes the file.
        public object BoxedValue
        {
            get => value;
            // This stub assigns and saves even when the value is unchanged, and raises no
            // SettingChanged event, unlike BepInEx, which ignores an equal value and raises that
            // event otherwise.
            set
            {
                Assign(value);
                file.Save();
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) { }

        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// These write straight to the console, whereas BepInEx passes log events to its registered
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}
