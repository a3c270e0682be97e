// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute and base class, the config file (BepInEx's .cfg format),
// the log source (BepInEx's console line format), Paths; plus PluginHost, the host entry that loads a plug-in as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder of the working directory.</summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>Host entry (not BepInEx API): loads a plug-in the way BepInEx's IL2CPP chainloader does.</summary>
    public static class PluginHost
    {
        /// <summary>Finds the [BepInPlugin] class in the assembly, gives it its Log and Config, calls Load().</summary>
        public static BasePlugin Load(Assembly asm)
        {
            var type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BasePlugin).IsAssignableFrom(t));
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Log = Logger.CreateLogSource(meta.Name);
            plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Logger.CreateLogSource("   BepInEx").LogInfo($"Loading [{meta.Name} {meta.Version}]");
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }
        public abstract void Load();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>BepInEx's MonoBehaviour helpers (the overlay imports the namespace; it calls none of them).</summary>
    public static class MonoBehaviourExtensions { }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist in this stub, while BepInEx's LogLevel is a flags enum that also has
    /// None, Fatal, Message, Debug and All, with LogFatal, LogMessage and LogDebug methods on the
    /// log source to match.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }

    /// <summary>Writes BepInEx's console lines: "[Info   :Source] text".</summary>
    public class ManualLogSource
    {
        static readonly object Gate = new();
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Writes straight to standard output under a lock, whereas BepInEx raises the source's
        /// LogEvent and leaves the writing to its registered log listeners, such as the console and
        /// disk logs.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            lock (Gate) Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max)
        {
            if (min.CompareTo(max) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = min; MaxValue = max;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags argument is dropped here, while BepInEx keeps it in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type t, object defaultValue, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = t; DefaultValue = defaultValue; Description = desc ?? ConfigDescription.Empty; }
        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.FromText(text, SettingType); }
            catch (Exception e) { Console.Out.WriteLine($"[Warning:  BepInEx] Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { _value = Clamp(defaultValue); }
        public T Value
        {
            get => _value;
            // Each changed value rewrites the file at once and no SettingChanged event is raised,
            // unlike BepInEx, where saving on set depends on the file's SaveOnConfigSet and
            // SettingChanged fires for the entry and the file.
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    /// <summary>A BepInEx .cfg file: values present in the file are read on Bind, the file is (re)written with every setting.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        readonly Dictionary<(string, string), string> _orphans = new();
        readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath; _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue((section, key), out var have)) return (ConfigEntry<T>)have;
                var e = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
                _entries[(section, key)] = e;
                if (_orphans.Remove((section, key), out var text)) e.SetSerializedValue(text);
                Save();
                return e;
            }
        }

        public void Reload()
        {
            lock (_entries)
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var key = line[..eq].Trim();
                    var val = line[(eq + 1)..].Trim();
                    if (_entries.TryGetValue((section, key), out var e)) e.SetSerializedValue(val);
                    else _orphans[(section, key)] = val;
                }
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                var sb = new StringBuilder();
                if (_owner != null) sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
                foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append($"[{group.Key}]\n\n");
                    foreach (var e in group)
                    {
                        if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ToText(e.DefaultValue)}\n");
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        sb.Append($"{e.Definition.Key} = {e.GetSerializedValue()}\n\n");
                    }
                }
                foreach (var o in _orphans) sb.Append($"[{o.Key.Item1}]\n{o.Key.Item2} = {o.Value}\n\n");
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal static string ToText(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString()
        };

        internal static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
