// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject, the serialization attributes and Instantiate's cloning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
  public class Object
  {
    internal bool destroyed;
    private string objectName = "";

    public virtual string name { get => objectName; set => objectName = value; }

    public static bool operator ==(Object a, Object b)
    {
      bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
      return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o != null;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

    /// <summary>
    /// The object is torn down at once here, children first, and each awoken component gets
    /// OnDestroy. Unity instead delays destruction until the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
      if (obj == null) return;
      if (obj is GameObject gameObject)
      {
        foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
        foreach (var component in gameObject.components.ToArray()) DestroyComponent(component);
        gameObject.transform.SetParent(null, false);
        EngineLoop.objects.Remove(gameObject);
      }
      else if (obj is Component component)
      {
        DestroyComponent(component);
        component.gameObject.components.Remove(component);
      }
      obj.destroyed = true;
    }

    private static void DestroyComponent(Component component)
    {
      if (component.awoken) EngineLoop.Send(component, "OnDestroy");
      component.destroyed = true;
    }

    /// <summary>
    /// The clone keeps the source's name unchanged. Unity appends "(Clone)" to the root's name.
    /// Only Awake is sent to the new hierarchy.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
      var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
      var map = new Dictionary<Object, Object>();
      var clone = CloneHierarchy(source, map);
      foreach (var (from, to) in map.ToArray())
        if (from is Component fromComponent && fromComponent is not Transform) CopyFields(fromComponent, (Component)to, map);
      clone.transform.SetParent(parent, worldPositionStays);
      if (clone.activeInHierarchy) EngineLoop.Awaken(clone);
      return (T)map[original];
    }

    private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
    {
      var clone = new GameObject(source.name, source.transform is RectTransform ? typeof(RectTransform) : null)
      {
        tag = source.tag,
        layer = source.layer
      };
      clone.activeSelfField = source.activeSelf;
      map[source] = clone;
      map[source.transform] = clone.transform;
      clone.transform.SetLocalPositionAndRotation(source.transform.localPosition, source.transform.localRotation);
      if (source.transform is RectTransform rect) ((RectTransform)clone.transform).sizeDelta = rect.sizeDelta;
      foreach (var component in source.components.Skip(1))
      {
        var copy = (Component)Activator.CreateInstance(component.GetType(), true);
        clone.Attach(copy);
        map[component] = copy;
      }
      foreach (var child in source.transform.children)
        CloneHierarchy(child.gameObject, map).transform.SetParent(clone.transform, false);
      return clone;
    }

    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
      for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
          if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
          var value = field.GetValue(from);
          if (value is Object o && o is not null && map.TryGetValue(o, out var mapped)) value = mapped;
          else if (value is UnityEventBase) value = Activator.CreateInstance(value.GetType());
          field.SetValue(to, value);
        }
    }
  }

  public sealed class GameObject : Object
  {
    internal readonly List<Component> components = new();
    internal bool activeSelfField = true;
    public string tag = "Untagged";
    public int layer;

    public GameObject(string name, params Type[] types)
    {
      this.name = name;
      Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
      EngineLoop.objects.Add(this);
      foreach (var type in types)
        if (type != null && type != typeof(RectTransform)) AddComponent(type);
    }

    public Transform transform => (Transform)components[0];
    public bool activeSelf => activeSelfField;
    public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only Awake is sent, to components not yet awoken. Unity also sends OnEnable or OnDisable,
    /// which this stub never calls.
    /// </summary>
    public void SetActive(bool value)
    {
      activeSelfField = value;
      if (activeInHierarchy) EngineLoop.Awaken(this);
    }

    internal void Attach(Component component)
    {
      component.owner = this;
      components.Add(component);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
      var component = (Component)Activator.CreateInstance(type, true);
      Attach(component);
      if (activeInHierarchy) EngineLoop.Awaken(this);
      return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

    /// <summary>
    /// Only an exact name matches here. Unity's Find also accepts a slash-separated path.
    /// </summary>
    public static GameObject Find(string name) =>
      EngineLoop.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
  }

  public class Component : Object
  {
    internal GameObject owner;
    internal bool awoken;

    public GameObject gameObject => owner;
    public Transform transform => owner.transform;
    public override string name { get => owner.name; set => owner.name = value; }

    public T GetComponent<T>() => owner.GetComponent<T>();

    public bool TryGetComponent<T>(out T component)
    {
      component = GetComponent<T>();
      return component != null;
    }

    public bool CompareTag(string tag) => owner.tag == tag;

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
      var found = new List<T>();
      Collect(transform, includeInactive, found);
      return found.ToArray();
    }

    private static void Collect<T>(Transform at, bool includeInactive, List<T> found)
    {
      if (!includeInactive && !at.gameObject.activeInHierarchy) return;
      found.AddRange(at.gameObject.components.OfType<T>());
      foreach (var child in at.children) Collect(child, includeInactive, found);
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T GetComponentInParent<T>()
    {
      for (var at = transform; at is not null; at = at.parent)
        if (at.GetComponent<T>() is T found) return found;
      return default;
    }
  }

  public class Behaviour : Component
  {
    /// <summary>
    /// This is a plain field, so toggling it sends no OnEnable or OnDisable, unlike Unity's
    /// property. It only gates Update and LateUpdate in the loop.
    /// </summary>
    public bool enabled = true;
  }

  public class MonoBehaviour : Behaviour
  {
  }

  public class ScriptableObject : Object
  {
    /// <summary>
    /// No Awake or OnEnable reaches the new instance here, unlike Unity's CreateInstance.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
  }

  [AttributeUsage(AttributeTargets.Field)]
  public sealed class SerializeField : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
  public sealed class HeaderAttribute : Attribute
  {
    public HeaderAttribute(string header)
    {
    }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class CreateAssetMenuAttribute : Attribute
  {
    public string menuName { get; set; }
    public string fileName { get; set; }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
  {
  }

  /// <summary>
  /// The engine's player loop: one Frame computes this frame's input edges, routes the pointer to
  /// the UI, then runs Update and LateUpdate on every active, enabled behaviour.
  /// </summary>
  public static class EngineLoop
  {
    public const float FrameTime = 0.02f;
    internal static readonly List<GameObject> objects = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    public static void Frame()
    {
      InputSystem.InputSystem.Update();
      EventSystems.EventSystem.current?.Process();
      // Only Update and LateUpdate run. Start is never sent, whereas Unity calls it before a
      // behaviour's first Update.
      foreach (var message in new[] { "Update", "LateUpdate" })
        foreach (var gameObject in objects.ToArray())
          foreach (var component in gameObject.components.ToArray())
            if (component is Behaviour { enabled: true } && !component.destroyed && gameObject.activeInHierarchy)
              Send(component, message);
      Time.unscaledTime += FrameTime;
    }

    /// <summary>
    /// Destroys every object and clears the engine's static state, for a new session in the same
    /// process.
    /// </summary>
    public static void Reset()
    {
      foreach (var gameObject in objects.ToArray())
        if (gameObject.transform.parent is null) Object.Destroy(gameObject);
      objects.Clear();
      Time.unscaledTime = 0f;
      RenderTexture.active = null;
      EventSystems.EventSystem.current = null;
      InputSystem.InputSystem.Reset();
    }

    internal static void Awaken(GameObject root)
    {
      foreach (var component in root.transform.GetComponentsInChildren<Component>().ToArray())
      {
        if (component.awoken || component.destroyed) continue;
        component.awoken = true;
        Send(component, "Awake");
      }
    }

    internal static void Send(Component component, string message)
    {
      var key = (component.GetType(), message);
      if (!messages.TryGetValue(key, out var method))
      {
        for (var type = component.GetType(); method == null && type != null; type = type.BaseType)
          method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
        messages[key] = method;
      }
      try
      {
        method?.Invoke(component, null);
      }
      catch (TargetInvocationException e)
      {
        Console.WriteLine($"[Error  :Engine] {message} of {component.GetType().Name} threw {e.InnerException}");
      }
    }
  }
}
