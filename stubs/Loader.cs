// Stand-in for the BepInEx loader: the plug-in attribute, the base class that gives a plug-in its log
// and its config, a log written to the console, and a config read from the plug-in's .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute {
    public readonly string GUID, Name, Version;

    public BepInPlugin(string guid, string name, string version) {
      GUID = guid;
      Name = name;
      Version = version;
    }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour {
    public ManualLogSource Logger { get; }
    public ConfigFile Config { get; }

    protected BaseUnityPlugin() {
      var info = GetType().GetCustomAttribute<BepInPlugin>();
      Logger = new ManualLogSource(info.Name);
      Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }
  }
}

namespace BepInEx.Logging {
  public class ManualLogSource {
    private readonly string source;

    public ManualLogSource(string name) {
      source = name;
    }

    private void Log(string level, object data) => Console.WriteLine("[{0,-7}:{1,10}] {2}", level, source, data);
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
  }
}

namespace BepInEx.Configuration {
  // Values are read once, from lines "[Section]" and "Key = value"; a missing file leaves the defaults.
  public class ConfigFile {
    private readonly Dictionary<string, string> values = new Dictionary<string, string>();

    public ConfigFile(string path) {
      if (!File.Exists(path)) return;
      var section = "";
      foreach (var raw in File.ReadAllLines(path)) {
        var line = raw.Trim();
        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
        else if (line.Contains('=') && !line.StartsWith("#")) values[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
      }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
      var entry = new ConfigEntry<T> { Value = defaultValue };
      if (values.TryGetValue(section + "." + key, out var text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
      return entry;
    }
  }

  public class ConfigEntry<T> {
    public T Value;
  }
}
