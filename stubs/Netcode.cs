// Stand-in for Unity Netcode for GameObjects: a host (client 0, listening) that spawns network
// objects, network variables and lists, server RPCs (the host's own run at once with sender 0; a
// remote client's are delivered with its id after their serializable arguments went through
// BufferSerializer), client disconnects, and the record of registered serializers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Netcode
{
  public class NetworkManager : MonoBehaviour
  {
    public static NetworkManager Singleton { get; private set; }
    public bool IsListening { get; private set; }
    public bool IsServer { get; private set; }
    public ulong LocalClientId { get; private set; }
    public event Action<ulong> OnClientDisconnectCallback;

    /// <summary>
    /// Only marks this manager as the listening server and as client 0, then returns true. Unlike
    /// Netcode's StartHost, no transport is started and no configuration is checked.
    /// </summary>
    public bool StartHost()
    {
      Singleton = this;
      IsListening = IsServer = true;
      LocalClientId = 0;
      return true;
    }

    /// <summary>
    /// Only raises the callback with the id and closes no connection, whereas Netcode also drops
    /// the client.
    /// </summary>
    public void DisconnectClient(ulong clientId) => OnClientDisconnectCallback?.Invoke(clientId);

    /// <summary>
    /// A remote client's call of a server RPC reaching the host.
    /// </summary>
    public void DeliverRpc(NetworkBehaviour target, string methodName, ulong senderClientId, params object[] args)
    {
      var method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      var parameters = method.GetParameters();
      var values = new object[parameters.Length];
      for (int i = 0, next = 0; i < parameters.Length; i++)
        values[i] = parameters[i].ParameterType == typeof(RpcParams)
          ? new RpcParams { Receive = new RpcReceiveParams { SenderClientId = senderClientId } }
          : args[next++] is INetworkSerializable value ? RoundTrip(value) : args[next - 1];
      if (IsListening && target.IsSpawned) method.Invoke(target, values);
    }

    private static object RoundTrip(INetworkSerializable value)
    {
      var stream = new MemoryStream();
      value.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(stream)));
      stream.Position = 0;
      var copy = (INetworkSerializable)Activator.CreateInstance(value.GetType());
      copy.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(stream)));
      return copy;
    }
  }

  public class NetworkObject : MonoBehaviour
  {
    public ulong OwnerClientId { get; private set; }

    public void Spawn() => SpawnWithOwnership(NetworkManager.Singleton.LocalClientId);

    public void SpawnWithOwnership(ulong clientId)
    {
      OwnerClientId = clientId;
      foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
      {
        behaviour.IsSpawned = true;
        behaviour.OnNetworkSpawn();
      }
    }

    public void Despawn()
    {
      foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
      {
        behaviour.OnNetworkDespawn();
        behaviour.IsSpawned = false;
      }
    }
  }

  public abstract class NetworkBehaviour : MonoBehaviour
  {
    public bool IsSpawned { get; internal set; }
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsServer => IsSpawned && NetworkManager != null && NetworkManager.IsServer;
    public ulong OwnerClientId => GetComponentInParent<NetworkObject>()?.OwnerClientId ?? 0;

    public virtual void OnNetworkSpawn()
    {
    }

    public virtual void OnNetworkDespawn()
    {
    }

    public virtual void OnDestroy()
    {
    }
  }

  public enum NetworkVariableReadPermission
  {
    Everyone,
    Owner
  }

  public enum NetworkVariableWritePermission
  {
    Server,
    Owner
  }

  public class NetworkVariable<T>
  {
    public delegate void OnValueChangedDelegate(T previousValue, T newValue);

    public OnValueChangedDelegate OnValueChanged;
    private T value;

    /// <summary>
    /// The permissions are ignored, so any caller may set Value, unlike Netcode, which refuses a
    /// write without write permission.
    /// </summary>
    public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
      NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) => this.value = value;

    public T Value
    {
      get => value;
      set
      {
        if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
        T previous = this.value;
        this.value = value;
        OnValueChanged?.Invoke(previous, value);
      }
    }
  }

  /// <summary>
  /// A plain local list with no change event that sends nothing, unlike Netcode's NetworkList with
  /// its OnListChanged.
  /// </summary>
  public class NetworkList<T> : IEnumerable<T> where T : unmanaged, IEquatable<T>
  {
    private readonly List<T> items = new();
    public int Count => items.Count;

    public T this[int index]
    {
      get => items[index];
      set => items[index] = value;
    }

    public void Add(T item) => items.Add(item);
    public void Clear() => items.Clear();
    public void RemoveAt(int index) => items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public enum SendTo
  {
    Server,
    NotServer,
    Owner,
    Everyone
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class RpcAttribute : Attribute
  {
    /// <summary>
    /// The target is ignored and calling an RPC method just runs it in place, unlike Netcode, which
    /// sends the call to the chosen target.
    /// </summary>
    public RpcAttribute(SendTo target)
    {
    }
  }

  public struct RpcReceiveParams
  {
    public ulong SenderClientId;
  }

  public struct RpcParams
  {
    public RpcReceiveParams Receive;
  }

  public interface INetworkSerializable
  {
    void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
  }

  public interface IReaderWriter
  {
    void SerializeValue<TValue>(ref TValue value) where TValue : unmanaged;
  }

  public readonly struct BufferSerializerWriter : IReaderWriter
  {
    private readonly Stream stream;
    public BufferSerializerWriter(Stream stream) => this.stream = stream;
    public void SerializeValue<TValue>(ref TValue value) where TValue : unmanaged => stream.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
  }

  public readonly struct BufferSerializerReader : IReaderWriter
  {
    private readonly Stream stream;
    public BufferSerializerReader(Stream stream) => this.stream = stream;
    public void SerializeValue<TValue>(ref TValue value) where TValue : unmanaged => stream.ReadExactly(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
  }

  public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
  {
    private readonly TReaderWriter implementation;
    public BufferSerializer(TReaderWriter implementation) => this.implementation = implementation;
    public void SerializeValue<TValue>(ref TValue value) where TValue : unmanaged => implementation.SerializeValue(ref value);
  }

  public static class NetworkVariableSerializationTypes
  {
    /// <summary>
    /// Each registration as "Kind<Type>", in the order made.
    /// </summary>
    public static readonly List<string> Registered = new();

    /// <summary>
    /// These only add a line to Registered, whereas Netcode installs the serializer or equality
    /// checker for the type.
    /// </summary>
    public static void InitializeSerializer_UnmanagedByMemcpy<T>() where T : unmanaged => Registered.Add($"Serializer_UnmanagedByMemcpy<{typeof(T).Name}>");
    public static void InitializeEqualityChecker_UnmanagedIEquatable<T>() where T : unmanaged, IEquatable<T> => Registered.Add($"EqualityChecker_UnmanagedIEquatable<{typeof(T).Name}>");
    public static void InitializeSerializer_UnmanagedINetworkSerializable<T>() where T : unmanaged, INetworkSerializable => Registered.Add($"Serializer_UnmanagedINetworkSerializable<{typeof(T).Name}>");
  }
}
