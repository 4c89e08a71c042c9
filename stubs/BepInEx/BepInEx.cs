// Stand-in for BepInEx (plug-in base class, attributes, paths, logging, config, chainloader): the host can't be had here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Logging {

[Flags]
public enum LogLevel {
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug
}

public class LogEventArgs : EventArgs {
    public LogEventArgs(object data, LogLevel level, ILogSource source) {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; protected set; }
    public LogLevel Level { get; protected set; }
    public ILogSource Source { get; protected set; }

    public override string ToString() => $"[{Level}:{Source?.SourceName}] {Data}";
}

public interface ILogSource : IDisposable {
    string SourceName { get; }
    event EventHandler<LogEventArgs> LogEvent;
}

public interface ILogListener : IDisposable {
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class ManualLogSource : ILogSource {
    public ManualLogSource(string sourceName) {
        SourceName = sourceName;
    }

    public string SourceName { get; }
    public event EventHandler<LogEventArgs> LogEvent;

    public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void Dispose() => Logger.Sources.Remove(this);
}

public class ConsoleLogListener : ILogListener {
    public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    public void Dispose() { }
}

public static class Logger {
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
    public static ICollection<ILogSource> Sources { get; } = new LogSourceCollection();
    // Stand-in only: every event from a registered source, in order, for tests and the example to read.
    public static List<LogEventArgs> Logged { get; } = new List<LogEventArgs>();
    static readonly ManualLogSource InternalSource = CreateLogSource("BepInEx");

    public static ManualLogSource CreateLogSource(string sourceName) {
        var source = new ManualLogSource(sourceName);
        Sources.Add(source);
        return source;
    }

    internal static void Log(LogLevel level, object data) => InternalSource.Log(level, data);

    static void Dispatch(object sender, LogEventArgs eventArgs) {
        ILogListener[] listeners;
        lock (Logged) {
            Logged.Add(eventArgs);
            listeners = Listeners.ToArray();
        }
        foreach (ILogListener listener in listeners) listener.LogEvent(sender, eventArgs);
    }

    sealed class LogSourceCollection : Collection<ILogSource> {
        protected override void InsertItem(int index, ILogSource item) {
            if (item == null) throw new ArgumentNullException(nameof(item));
            item.LogEvent += Dispatch;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, ILogSource item) {
            this[index].LogEvent -= Dispatch;
            item.LogEvent += Dispatch;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index) {
            this[index].LogEvent -= Dispatch;
            base.RemoveItem(index);
        }

        protected override void ClearItems() {
            foreach (ILogSource source in this) source.LogEvent -= Dispatch;
            base.ClearItems();
        }
    }
}

}

namespace BepInEx.Configuration {

public class ConfigDefinition : IEquatable<ConfigDefinition> {
    public ConfigDefinition(string section, string key) {
        Section = section ?? throw new ArgumentNullException(nameof(section));
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
    public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
        Tags = tags;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public static ConfigDescription Empty { get; } = new ConfigDescription("");
}

public abstract class AcceptableValueBase {
    protected AcceptableValueBase(Type valueType) {
        ValueType = valueType;
    }

    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) {
        if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
        if (minValue == null) throw new ArgumentNullException(nameof(minValue));
        if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }

    public override object Clamp(object value) {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
        " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
}

public abstract class ConfigEntryBase {
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription) {
        ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value) {
        try {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        } catch (Exception e) {
            Logging.Logger.Log(LogLevel.Warning, $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
        }
    }

    protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    internal void WriteDescription(StringBuilder writer) {
        if (!string.IsNullOrEmpty(Description.Description)) writer.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
        writer.AppendLine("# Setting type: " + SettingType.Name);
        writer.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null) writer.AppendLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum) writer.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase {
    T _typedValue;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription) {
        _typedValue = ClampValue(defaultValue);
    }

    public event EventHandler SettingChanged;

    public T Value {
        get => _typedValue;
        set {
            value = ClampValue(value);
            if (Equals(_typedValue, value)) return;
            _typedValue = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue {
        get => Value;
        set => Value = (T)value;
    }
}

// The plain "key = value" text under [Section] headers that BepInEx's .cfg files use.
public class ConfigFile {
    readonly object _ioLock = new object();
    readonly BepInPlugin _ownerMetadata;
    int _saveSuspended;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
        if (configPath == null) throw new ArgumentNullException(nameof(configPath));
        ConfigFilePath = Path.GetFullPath(configPath);
        _ownerMetadata = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return Entries.Keys.ToList(); } }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) {
        if (!TomlTypeConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        lock (_ioLock) {
            if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}.");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string stored)) {
                _saveSuspended++;
                try { entry.SetSerializedValue(stored); } finally { _saveSuspended--; }
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }

    public void Reload() {
        lock (_ioLock) {
            OrphanedEntries.Clear();
            string section = string.Empty;
            _saveSuspended++;
            try {
                foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            } finally {
                _saveSuspended--;
            }
        }
    }

    public void Save() {
        lock (_ioLock) {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var text = new StringBuilder();
            if (_ownerMetadata != null) {
                text.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                text.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                text.AppendLine();
            }
            var rows = Entries.Select(e => (Definition: e.Key, Entry: e.Value, Stored: (string)null))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Stored: o.Value)));
            foreach (var section in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                text.AppendLine("[" + section.Key + "]");
                foreach (var row in section) {
                    text.AppendLine();
                    row.Entry?.WriteDescription(text);
                    text.AppendLine(row.Definition.Key + " = " + (row.Entry != null ? row.Entry.GetSerializedValue() : row.Stored));
                }
                text.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase) {
        if (changedEntryBase == null) throw new ArgumentNullException(nameof(changedEntryBase));
        lock (_ioLock) {
            if (SaveOnConfigSet && _saveSuspended == 0) Save();
        }
    }
}

static class TomlTypeConverter {
    public static bool CanConvert(Type type) => type == typeof(string) || type.IsEnum || typeof(IConvertible).IsAssignableFrom(type);

    public static string ConvertToString(object value, Type valueType) {
        if (value == null) return "";
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        if (valueType == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        if (valueType.IsEnum) return value.ToString();
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static object ConvertToValue(string value, Type valueType) {
        if (valueType == typeof(bool)) return bool.Parse(value);
        if (valueType == typeof(string)) return value.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
        if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
        return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }
}

}

namespace BepInEx {

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
    }

    public string GUID { get; protected set; }
    public string Name { get; protected set; }
    public Version Version { get; protected set; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute {
    [Flags]
    public enum DependencyFlags {
        HardDependency = 1,
        SoftDependency = 2
    }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
        MinimumVersion = new Version();
    }

    public string DependencyGUID { get; protected set; }
    public DependencyFlags Flags { get; protected set; }
    public Version MinimumVersion { get; protected set; }
}

public class PluginInfo {
    public BepInPlugin Metadata { get; internal set; }
    public IEnumerable<BepInDependency> Dependencies { get; internal set; }
    public string Location { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public string TypeName { get; internal set; }

    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
}

public static class MetadataHelper {
    public static BepInPlugin GetMetadata(Type pluginType) =>
        (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();

    public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());

    public static IEnumerable<BepInDependency> GetDependencies(Type plugin) =>
        plugin.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList();
}

public static class Paths {
    static Paths() {
        SetExecutablePath(Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName));
    }

    // The game folder is the executable's folder; BepInEx lives in its "BepInEx" subfolder unless given.
    public static void SetExecutablePath(string executablePath, string bepinRootPath = null) {
        ExecutablePath = Path.GetFullPath(executablePath);
        ProcessName = Path.GetFileNameWithoutExtension(ExecutablePath);
        GameRootPath = Path.GetDirectoryName(ExecutablePath);
        BepInExRootPath = bepinRootPath != null ? Path.GetFullPath(bepinRootPath) : Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        CachePath = Path.Combine(BepInExRootPath, "cache");
    }

    public static string ExecutablePath { get; private set; }
    public static string ProcessName { get; private set; }
    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string BepInExConfigPath { get; private set; }
    public static string PluginPath { get; private set; }
    public static string CachePath { get; private set; }
}

public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
        BepInPlugin metadata = MetadataHelper.GetMetadata(this);
        if (metadata == null)
            throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
        if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info)) {
            Info = info;
        } else {
            Info = new PluginInfo {
                Metadata = metadata,
                Dependencies = MetadataHelper.GetDependencies(GetType()),
                Location = GetType().Assembly.Location,
                Instance = this,
                TypeName = GetType().FullName
            };
        }
        Logger = Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

}

namespace BepInEx.Bootstrap {

public static class Chainloader {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    public static GameObject ManagerObject { get; private set; }

    // Stand-in only: loads one plug-in the way the chainloader does: its PluginInfo (Location = dllPath)
    // is listed first, then the plug-in component is added to the manager object (constructor, then Awake).
    // Returns null, with the error logged, when the plug-in throws while being created.
    public static T LoadPlugin<T>(string dllPath) where T : BaseUnityPlugin => (T)LoadPlugin(typeof(T), dllPath);

    public static BaseUnityPlugin LoadPlugin(Type pluginType, string dllPath) {
        if (pluginType == null) throw new ArgumentNullException(nameof(pluginType));
        if (dllPath == null) throw new ArgumentNullException(nameof(dllPath));
        if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
            throw new ArgumentException(pluginType.FullName + " is not a loadable BaseUnityPlugin.", nameof(pluginType));
        BepInPlugin metadata = MetadataHelper.GetMetadata(pluginType)
            ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.", nameof(pluginType));
        if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance != null)
            throw new InvalidOperationException($"A plug-in with GUID {metadata.GUID} is already loaded.");
        var info = new PluginInfo {
            Metadata = metadata,
            Dependencies = MetadataHelper.GetDependencies(pluginType),
            Location = Path.GetFullPath(dllPath),
            TypeName = pluginType.FullName
        };
        PluginInfos[metadata.GUID] = info;
        if (ManagerObject == null) {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }
        Logging.Logger.Log(LogLevel.Info, $"Loading [{info}]");
        try {
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        } catch (Exception e) {
            PluginInfos.Remove(metadata.GUID);
            Logging.Logger.Log(LogLevel.Error, $"Error loading [{info}] : {e}");
            return null;
        }
        return info.Instance;
    }
}

}
