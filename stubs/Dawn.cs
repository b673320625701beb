// Stand-in for DawnLib: namespaced keys, registries that the game fills and freezes, the current
// save and contract as persistent data kept in JSON files in the game folder, and the save event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dawn
{
  public class NamespacedKey : IEquatable<NamespacedKey>
  {
    public string Namespace { get; }
    public string Key { get; }

    protected NamespacedKey(string @namespace, string key)
    {
      Namespace = @namespace;
      Key = key;
    }

    public static NamespacedKey From(string @namespace, string key) => new(@namespace, key);
    public bool Equals(NamespacedKey other) => other is not null && other.Namespace == Namespace && other.Key == Key;
    public override bool Equals(object obj) => obj is NamespacedKey other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Namespace, Key);
    public override string ToString() => $"{Namespace}:{Key}";
  }

  public class NamespacedKey<T> : NamespacedKey
  {
    private NamespacedKey(string @namespace, string key) : base(@namespace, key)
    {
    }

    public static NamespacedKey<T> Vanilla(string key) => new("lethal_company", key);
  }

  public class Registry<T>
  {
    private readonly Dictionary<NamespacedKey, T> items = new();
    public bool IsFrozen { get; private set; }
    public event Action OnFreeze;

    public void Register(NamespacedKey<T> key, T value)
    {
      if (IsFrozen) throw new InvalidOperationException("The registry is frozen");
      items[key] = value;
    }

    public bool TryGetValue(NamespacedKey<T> key, out T value) => items.TryGetValue(key, out value);

    public void Freeze()
    {
      IsFrozen = true;
      OnFreeze?.Invoke();
    }
  }

  public static class LethalContent
  {
    public static Registry<DawnUnlockableItemInfo> Unlockables { get; set; } = new();
  }

  public class DawnUnlockableItemInfo
  {
    public UnlockableItem UnlockableItem { get; }
    public DawnUnlockableItemInfo(UnlockableItem unlockableItem) => UnlockableItem = unlockableItem;
  }

  /// <summary>
  /// Values by key, kept as JSON. Set writes the file at once, or when the open edit context is
  /// disposed.
  /// </summary>
  public class PersistentDataContainer
  {
    private readonly JsonObject data;
    private int openEdits;
    public string FilePath { get; }

    public PersistentDataContainer(string filePath)
    {
      FilePath = Path.GetFullPath(filePath);
      data = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)).AsObject() : new JsonObject();
    }

    public bool Has(NamespacedKey key) => data.ContainsKey(key.ToString());

    public bool TryGet<T>(NamespacedKey key, out T value)
    {
      value = default;
      if (!data.TryGetPropertyValue(key.ToString(), out var node)) return false;
      try
      {
        value = node.Deserialize<T>();
        return true;
      }
      catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
      {
        return false;
      }
    }

    public void Set<T>(NamespacedKey key, T value)
    {
      data[key.ToString()] = JsonSerializer.SerializeToNode(value);
      if (openEdits == 0) Save();
    }

    public IDisposable CreateEditContext()
    {
      openEdits++;
      return new EditContext(this);
    }

    public void Save() => File.WriteAllText(FilePath, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    private sealed class EditContext : IDisposable
    {
      private PersistentDataContainer container;
      public EditContext(PersistentDataContainer container) => this.container = container;

      public void Dispose()
      {
        if (container == null) return;
        if (--container.openEdits == 0) container.Save();
        container = null;
      }
    }
  }

  public static class DawnLib
  {
    private static readonly Dictionary<string, PersistentDataContainer> containers = new();

    public static PersistentDataContainer GetCurrentSave() => Container("DawnSave.json");
    public static PersistentDataContainer GetCurrentContract() => Container("DawnContract.json");

    private static PersistentDataContainer Container(string fileName)
    {
      string path = Path.GetFullPath(fileName);
      if (!containers.TryGetValue(path, out var container)) containers[path] = container = new PersistentDataContainer(path);
      return container;
    }
  }

  public static class DawnSaveEvents
  {
    public static event Action<PersistentDataContainer> OnCollectData;
    public static void CollectData(PersistentDataContainer save) => OnCollectData?.Invoke(save);
  }
}
