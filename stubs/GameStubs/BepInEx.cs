// Stand-in for BepInEx 5 (BepInEx.dll), written from what SimpleOrbit calls: the plug-in base
// class, a config file that binds, clamps, saves and reads back a real .cfg file, the plug-in
// list and a console log. Not the real loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// BepInEx keeps Version as a System.Version parsed from this string; this stub keeps the
        /// raw string.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        // The game's folder; the host points it at its working folder.
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Another mod of the run, listed but not loaded here.
        public static void List(string guid, string name = null) =>
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name ?? guid, "1.0.0") };

        // As BepInEx does: the plug-in is listed, then made a component of the manager object,
        // which runs its Awake.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            var manager = UnityEngine.GameObject.Find("BepInEx_Manager") ?? new UnityEngine.GameObject("BepInEx_Manager");
            var plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
            PluginInfos[meta.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        // Every line written, newest last; the host and tests read it.
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;

        void Log(string level, object data)
        {
            // Lines go to the static Lines list and, when Echo is on, straight to the console.
            // BepInEx instead raises the source's LogEvent for its registered log listeners.
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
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

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {Convert.ToString(MinValue, CultureInfo.InvariantCulture)} to {Convert.ToString(MaxValue, CultureInfo.InvariantCulture)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one value is needed");
            AcceptableValues = acceptableValues;
        }
        // A value outside the list falls back to the first one.
        public override object Clamp(object value) =>
            AcceptableValues.Any(a => a.Equals((T)value)) ? value : AcceptableValues[0];
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue;
            Description = desc ?? new ConfigDescription("");
        }

        protected object ClampValue(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // BepInEx logs a warning when the text cannot be converted. This stub drops the
            // failure silently, and the entry keeps its value.
            try { BoxedValue = ConfigFile.FromText(text, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet.
        readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath; _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public IEnumerable<ConfigDefinition> Keys => _entries.Values.Select(e => e.Definition);
        public ConfigEntryBase this[ConfigDefinition key] => _entries[(key.Section, key.Key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[(section, key)] = entry;
            if (_orphans.TryGetValue((section, key), out string text))
            {
                _orphans.Remove((section, key));
                bool keep = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = keep;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            // Unlike BepInEx, this stub raises no ConfigReloaded event after reading the file.
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue((section, key), out var e)) e.SetSerializedValue(value);
                else _orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var all = _entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, (object)e))
                .Concat(_orphans.Select(o => (o.Key.Item1, o.Key.Item2, (object)o.Value)))
                .GroupBy(e => e.Item1).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var group in all)
            {
                sb.Append($"[{group.Key}]\n\n");
                foreach (var (_, key, item) in group)
                {
                    if (item is ConfigEntryBase e)
                    {
                        foreach (string l in e.Description.Description.Split('\n')) sb.Append("## ").Append(l).Append('\n');
                        sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ToText(e.DefaultValue)}\n");
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                        sb.Append($"{key} = {e.GetSerializedValue()}\n\n");
                    }
                    else sb.Append($"{key} = {item}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string ToText(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(v is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        internal static object FromText(string text, Type type)
        {
            // Strings pass through unchanged here, while BepInEx's TOML converter escapes and
            // unescapes backslashes, quotes and control characters. Other types fall to
            // Convert.ChangeType rather than BepInEx's registered converters, which reject types
            // they do not know.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
