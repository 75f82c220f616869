// Stand-in for the BepInEx 5 loader (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): only the members the plug-in and the start call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInExRootPath resolves "BepInEx" against the process's working directory here, whereas
        /// BepInEx sets it from the game's own folder.
        /// </summary>
        public static string BepInExRootPath => Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This enum lacks BepInEx's All member, which combines every level.
    /// </summary>
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // The source is right-aligned in 10 columns, as BepInEx prints it ("[Info   :   BepInEx]").
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (WriteLock)
            {
                Console.Out.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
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
        public abstract string ToDescriptionString();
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

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description) => Value = defaultValue;

        public T Value
        {
            get => _value;
            // Setting Value here only clamps and stores it. BepInEx also raises SettingChanged
            // and, with its default SaveOnConfigSet, rewrites the config file.
            set
            {
                var range = Description?.AcceptableValues;
                _value = range == null ? value : (T)range.Clamp(value);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _bindOrder = new List<ConfigEntryBase>();
        // Raw "key = value" texts the file held, by (section, key), plus their order in the file.
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key)> _fileOrder = new List<(string, string)>();
        private bool _loaded;

        // saveOnInit is accepted for the signature; the file is written whenever a binding it lacks is added.
        public ConfigFile(string configPath, bool saveOnInit) => ConfigFilePath = configPath;

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            Load();
            var id = (section, key);
            if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[id] = entry;
            _bindOrder.Add(entry);
            if (_fileValues.TryGetValue(id, out var raw))
            {
                if (TryRead(typeof(T), raw, out var parsed)) entry.Value = (T)parsed;
            }
            else
            {
                Save();
            }
            return entry;
        }

        private void Load()
        {
            if (_loaded) return;
            _loaded = true;
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                if (!_fileValues.ContainsKey(id)) _fileOrder.Add(id);
                _fileValues[id] = line.Substring(eq + 1).Trim();
            }
        }

        private void Save()
        {
            var sb = new StringBuilder();
            var sections = _bindOrder.Select(e => e.Definition.Section).Concat(_fileOrder.Select(k => k.Section)).Distinct();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in _bindOrder.Where(e => e.Definition.Section == section))
                {
                    var text = entry.Description?.Description;
                    if (!string.IsNullOrEmpty(text))
                        foreach (var descLine in text.Replace("\r", "").Split('\n'))
                            sb.Append("## ").Append(descLine).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(entry.DefaultValue)).Append('\n');
                    var range = entry.Description?.AcceptableValues;
                    if (range != null) sb.Append(range.ToDescriptionString()).Append('\n');
                    var id = (section, entry.Definition.Key);
                    // A key the file already held is written back with its raw text from the file,
                    // not with the entry's current value. BepInEx writes each bound entry's
                    // current value.
                    var value = _fileValues.TryGetValue(id, out var raw) ? raw : Write(entry.BoxedValue);
                    sb.Append(entry.Definition.Key).Append(" = ").Append(value).Append("\n\n");
                }
                foreach (var id in _fileOrder.Where(k => k.Section == section && !_entries.ContainsKey(k)))
                    sb.Append(id.Key).Append(" = ").Append(_fileValues[id]).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false")
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
            : value?.ToString() ?? "";

        /// <summary>
        /// Only string, bool, int and float are read back. A stored value of any other type, or one
        /// that fails to parse, leaves the entry at its default, whereas BepInEx's converter also
        /// handles enums and other types.
        /// </summary>
        private static bool TryRead(Type type, string text, out object value)
        {
            var inv = CultureInfo.InvariantCulture;
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, inv, out var i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, inv, out var f)) value = f;
            return value != null;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static UnityEngine.GameObject _manager;
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Plug-ins come only from the exported types of the one given assembly, in the order
        /// reflection lists them, with no dependency sorting and no duplicate-GUID check. BepInEx
        /// scans its plugins folder and does both.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (_manager == null)
            {
                _manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetExportedTypes())
            {
                if (!type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                plugins.Add((BaseUnityPlugin)_manager.AddComponent(type));
            }
            return plugins;
        }
    }
}
