// Stand-in for BepInEx (plug-in base class, attributes, paths, logging, config, loader): the host can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Logging {

public enum LogLevel { Error, Warning, Info }

// One logged line, as kept in Logger.Logged.
public class LogEventArgs {
    internal LogEventArgs(object data, LogLevel level) {
        Data = data;
        Level = level;
    }

    public object Data { get; }
    public LogLevel Level { get; }
}

public class ManualLogSource {
    readonly string _sourceName;

    internal ManualLogSource(string sourceName) {
        _sourceName = sourceName;
    }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);

    void Log(LogLevel level, object data) {
        Logger.Logged.Add(new LogEventArgs(data, level));
        Console.WriteLine($"{_sourceName} {level}: {data}");
    }
}

public static class Logger {
    // Stand-in only: every line logged, in order, for tests to read.
    public static List<LogEventArgs> Logged { get; } = new List<LogEventArgs>();
}

}

namespace BepInEx.Configuration {

public class ConfigDescription {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
        AcceptableValues = acceptableValues;
    }

    internal AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase {
    internal abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    readonly T _minValue, _maxValue;

    public AcceptableValueRange(T minValue, T maxValue) {
        _minValue = minValue;
        _maxValue = maxValue;
    }

    internal override object Clamp(object value) =>
        _minValue.CompareTo(value) > 0 ? _minValue : _maxValue.CompareTo(value) < 0 ? _maxValue : value;
}

// Setting a value keeps it within its range and saves the file.
public sealed class ConfigEntry<T> {
    readonly Action<string> _store;
    readonly AcceptableValueBase _range;
    T _value;

    internal ConfigEntry(Action<string> store, AcceptableValueBase range) {
        _store = store;
        _range = range;
    }

    public T Value {
        get => _value;
        set {
            _value = _range == null ? value : (T)_range.Clamp(value);
            _store(Convert.ToString(_value, CultureInfo.InvariantCulture));
        }
    }
}

// The file is "[Section]" lines, each followed by its "Key = value" lines. Values read from it
// that no entry binds are written back as they were.
public class ConfigFile {
    readonly string _path;
    readonly Dictionary<(string Section, string Key), string> _values = new Dictionary<(string Section, string Key), string>();

    internal ConfigFile(string path) {
        _path = path;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (string line in File.ReadAllLines(path)) {
            string text = line.Trim();
            int equals = text.IndexOf('=');
            if (text.StartsWith("[")) section = text.Trim('[', ']');
            else if (equals > 0) _values[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
        }
    }

    // The bound entries.
    public ICollection<(string Section, string Key)> Keys { get; } = new List<(string Section, string Key)>();

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) {
        var name = (section, key);
        var entry = new ConfigEntry<T>(text => {
            _values[name] = text;
            Save();
        }, configDescription.AcceptableValues);
        entry.Value = _values.TryGetValue(name, out string saved) ? (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        Keys.Add(name);
        return entry;
    }

    void Save() {
        var text = new StringBuilder();
        foreach (var section in _values.GroupBy(v => v.Key.Section)) {
            text.AppendLine("[" + section.Key + "]");
            foreach (var value in section) text.AppendLine(value.Key.Key + " = " + value.Value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, text.ToString());
    }
}

}

namespace BepInEx {

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new System.Version(Version);
    }

    internal string GUID { get; }
    internal string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute {
    public BepInDependency(string DependencyGUID) { }
}

public class PluginInfo {
    internal PluginInfo(BepInPlugin metadata, string location) {
        Metadata = metadata;
        Location = location;
    }

    public BepInPlugin Metadata { get; }
    public string Location { get; }
}

// BepInEx's folder is "BepInEx" beside the game's executable.
public static class Paths {
    static string _root = Path.Combine(AppContext.BaseDirectory, "BepInEx");

    // Stand-in only: where the game's executable is.
    public static void SetExecutablePath(string executablePath) =>
        _root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executablePath)), "BepInEx");

    public static string PluginPath => Path.Combine(_root, "plugins");
    internal static string ConfigPath => Path.Combine(_root, "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
        Info = Chainloader.Loading;
        Logger = new ManualLogSource(Info.Metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

}

namespace BepInEx.Bootstrap {

public static class Chainloader {
    // The plug-in being created, for its constructor to take its Info from.
    internal static PluginInfo Loading;

    // Stand-in only: creates a plug-in as the chainloader does, as a component of an object kept
    // across scenes (constructor, then Awake), with the given DLL path as its Info.Location.
    public static T LoadPlugin<T>(string dllPath) where T : BaseUnityPlugin {
        Loading = new PluginInfo((BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin)), Path.GetFullPath(dllPath));
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<T>();
    }
}

}
