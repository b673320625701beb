// Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin with its logger, a log source that
// prints "[Level:Source] message", config entries kept in a BepInEx-style .cfg file, and Paths
// under the game folder (the working directory).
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
  [Flags]
  public enum DependencyFlags
  {
    HardDependency = 1,
    SoftDependency = 2
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class BepInDependency : Attribute
  {
    /// <summary>
    /// Both arguments are ignored in this stub, whereas the BepInEx attribute keeps the GUID and
    /// flags.
    /// </summary>
    public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency)
    {
    }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
      this.GUID = GUID;
      this.Name = Name;
      this.Version = Version;
    }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

    public ManualLogSource Logger { get; }
  }

  public static class Paths
  {
    /// <summary>
    /// BepInEx takes the game root from the folder of the game executable; this stub uses the
    /// working directory.
    /// </summary>
    public static string GameRootPath => Directory.GetCurrentDirectory();
    public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
  }
}

namespace BepInEx.Logging
{
  public enum LogLevel
  {
    Fatal,
    Error,
    Warning,
    Message,
    Info,
    Debug
  }

  public class ManualLogSource
  {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
  }
}

namespace BepInEx.Configuration
{
  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
  }

  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    public T MinValue { get; }
    public T MaxValue { get; }

    /// <summary>
    /// BepInEx throws when minValue is not below maxValue; this stub makes no such check.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
      MinValue = minValue;
      MaxValue = maxValue;
    }

    public override object Clamp(object value) =>
      MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
  }

  public class ConfigDescription
  {
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
      Description = description;
      AcceptableValues = acceptableValues;
    }
  }

  public abstract class ConfigEntryBase
  {
    internal ConfigFile file;
    public string Section { get; internal set; }
    public string Key { get; internal set; }
    public ConfigDescription Description { get; internal set; }
    public object DefaultValue { get; internal set; }
    public abstract object BoxedValue { get; set; }
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase
  {
    private T value;

    public T Value
    {
      get => value;
      // Every set saves the file here, even when the value is unchanged. BepInEx returns early on
      // an unchanged value, raises SettingChanged, and saves only when SaveOnConfigSet is on.
      set
      {
        this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        file.Save();
      }
    }

    public override object BoxedValue
    {
      get => Value;
      set => Value = (T)value;
    }
  }

  /// <summary>
  /// Sections of "Key = Value" lines, each setting after its description, type and default as
  /// comments. A value that does not read as the setting's type falls back to the default.
  /// </summary>
  public class ConfigFile
  {
    private readonly List<ConfigEntryBase> entries = new();
    private readonly Dictionary<(string, string), string> fileValues = new();
    public string ConfigFilePath { get; }

    public ConfigFile(string configPath, bool saveOnInit)
    {
      ConfigFilePath = Path.GetFullPath(configPath);
      string section = "";
      if (File.Exists(ConfigFilePath))
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
          string line = raw.Trim();
          if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
          else if (!line.StartsWith('#') && line.IndexOf('=') is int equals and > 0)
            fileValues[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
      if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Binding the same section and key again adds a second entry in this stub, whereas BepInEx
    /// returns the entry already bound.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      var entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
      entries.Add(entry);
      T value = defaultValue;
      if (fileValues.TryGetValue((section, key), out string text))
        try
        {
          value = (T)Read(text, typeof(T));
        }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
        {
          Console.WriteLine($"[Warning:BepInEx] Config value of {key} is not valid; using the default");
        }
      entry.Value = value;
      return entry;
    }

    internal static string Write(object value) => value switch
    {
      bool b => b ? "true" : "false",
      IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
      _ => value.ToString()
    };

    private static object Read(string text, Type type) =>
      type == typeof(string) ? text :
      type == typeof(bool) ? bool.Parse(text) :
      type.IsEnum ? Enum.Parse(type, text, true) :
      Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

    public void Save()
    {
      var lines = new List<string>();
      foreach (var section in entries.Select(e => e.Section).Concat(fileValues.Keys.Select(k => k.Item1)).Distinct())
      {
        lines.Add($"[{section}]");
        lines.Add("");
        foreach (var entry in entries.Where(e => e.Section == section))
        {
          lines.Add($"## {entry.Description.Description}");
          lines.Add($"# Setting type: {entry.DefaultValue.GetType().Name}");
          lines.Add($"# Default value: {Write(entry.DefaultValue)}");
          if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
          lines.Add($"{entry.Key} = {Write(entry.BoxedValue)}");
          lines.Add("");
        }
        foreach (var ((fileSection, key), text) in fileValues)
          if (fileSection == section && !entries.Any(e => e.Section == section && e.Key == key)) lines.Add($"{key} = {text}");
      }
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
      File.WriteAllLines(ConfigFilePath, lines);
    }
  }
}
