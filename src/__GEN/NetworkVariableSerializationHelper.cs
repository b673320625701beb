/*
 * Registers Netcode network-variable serializers and equality checkers for byte and
 * WhiteboardPoint when the runtime loads, so network variables of these types can be serialized
 * and compared for changes.
 */
using DrawableWhiteboard.Behaviours;
using Unity.Netcode;
using UnityEngine;

namespace __GEN
{
    internal class NetworkVariableSerializationHelper
    {
        [RuntimeInitializeOnLoadMethod]
        internal static void InitializeSerialization()
        {
            NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedByMemcpy<byte>();
            NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<byte>();
            NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedINetworkSerializable<WhiteboardPoint>();
            NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<WhiteboardPoint>();
        }
    }
}
