// Stand-in for the engine's UnityEvent: listeners added, removed and invoked in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
  public delegate void UnityAction();
  public delegate void UnityAction<T0>(T0 arg0);

  public abstract class UnityEventBase
  {
  }

  /// <summary>
  /// Only runtime listeners; Unity also invokes persistent ones set in the inspector.
  /// </summary>
  public abstract class UnityEventBase<TAction> : UnityEventBase where TAction : Delegate
  {
    protected readonly List<TAction> listeners = new();
    public void AddListener(TAction call) => listeners.Add(call);
    public void RemoveListener(TAction call) => listeners.Remove(call);
  }

  public class UnityEvent : UnityEventBase<UnityAction>
  {
    public void Invoke()
    {
      foreach (var listener in listeners.ToArray()) listener();
    }
  }

  public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
  {
    public void Invoke(T0 arg0)
    {
      foreach (var listener in listeners.ToArray()) listener(arg0);
    }
  }
}
