// Stand-in for HatLib, the maker's library, written from its callers only: config binding into
// BepInEx/config/<guid>.cfg of the game folder, and finding a registry's resource once the registry
// is frozen.
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Dawn;

namespace HatLib.Tools
{
  public class DuskConfigInjector
  {
    private readonly string guid;
    private ConfigFile file;

    public DuskConfigInjector(string guid) => this.guid = guid;

    /// <summary>
    /// The config file of the current game folder, opened again when the folder changes.
    /// </summary>
    private ConfigFile File
    {
      get
      {
        string path = Path.GetFullPath(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        return file?.ConfigFilePath == path ? file : file = new ConfigFile(path, false);
      }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      File.Bind(section, key, defaultValue, description);

    public ConfigEntry<float> Bind(string section, string key, float defaultValue, string description, float min, float max) =>
      File.Bind(section, key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
  }

  public static class DawnFindResource
  {
    public static void OnFreeze<T>(Registry<T> registry, Action callback)
    {
      if (registry.IsFrozen) callback();
      else registry.OnFreeze += callback;
    }

    public static bool Resolve<T, TResult>(Registry<T> registry, NamespacedKey<T> key, Func<T, TResult> selector, string label, out TResult result)
    {
      result = default;
      if (!registry.TryGetValue(key, out T info)) return false;
      result = selector(info);
      return true;
    }
  }
}
