/*
 * Holds one whiteboard point and converts it between a fixed nine-byte save layout and Netcode
 * serialization. X and Y are unsigned 16-bit coordinates, Flags marks a stroke start or eraser
 * use, and colour and RadiusTenths take one byte each. ReadBytes checks nothing, so
 * HasValidSaveValues is what screens points read back from saved bytes.
 */
using System;
using DrawableWhiteboard.NetcodePatcher;
using Unity.Netcode;

namespace DrawableWhiteboard.Behaviours;

internal struct WhiteboardPoint : INetworkSerializable, IEquatable<WhiteboardPoint>
{
    /// <summary>
    /// 2 + 2 + 5 × 1 = 9 bytes, matching offsets 0 to 8 in ReadBytes and WriteBytes.
    /// </summary>
    internal const int SaveSize = sizeof(ushort) + sizeof(ushort) + sizeof(byte) +
        sizeof(byte) + sizeof(byte) + sizeof(byte) + sizeof(byte);
    internal const byte StrokeStartFlag = 1 << 0;
    internal const byte EraserFlag = 1 << 1;
    /// <summary>
    /// Mask of every known flag bit, value 3.
    /// </summary>
    internal const byte KnownFlags = StrokeStartFlag | EraserFlag;
    internal const byte MinimumRadiusTenths = 10;
    internal const byte MaximumRadiusTenths = 200;

    public ushort X;
    public ushort Y;
    public byte Flags;
    public byte Red;
    public byte Green;
    public byte Blue;
    public byte RadiusTenths;

    public WhiteboardPoint(ushort x, ushort y, byte flags, byte red, byte green, byte blue, byte radiusTenths)
    {
        X = x;
        Y = y;
        Flags = flags;
        Red = red;
        Green = green;
        Blue = blue;
        RadiusTenths = radiusTenths;
    }

    public readonly bool StartsStroke => (Flags & StrokeStartFlag) != 0;
    public readonly bool Erases => (Flags & EraserFlag) != 0;

    public readonly bool HasValidSaveValues
    {
        get
        {
            // Any bit outside the mask rejects the point: Flags 4 fails, while 3 passes.
            if ((Flags & ~KnownFlags) != 0) return false;
            // Inclusive range, so 10 and 200 pass while 9 and 201 fail.
            return RadiusTenths >= MinimumRadiusTenths && RadiusTenths <= MaximumRadiusTenths;
        }
    }

    public static WhiteboardPoint ReadBytes(byte[] bytes, int byteIndex)
    {
        // Little-endian, low byte first: bytes 44 and 1 give 44 + 1 × 256 = 300. The array must
        // reach byteIndex + 8.
        var x = (ushort)(bytes[byteIndex] | (bytes[byteIndex + 1] << 8));
        var y = (ushort)(bytes[byteIndex + 2] | (bytes[byteIndex + 3] << 8));

        return new WhiteboardPoint(x, y,
            bytes[byteIndex + 4], bytes[byteIndex + 5], bytes[byteIndex + 6],
            bytes[byteIndex + 7], bytes[byteIndex + 8]);
    }

    public readonly void WriteBytes(byte[] bytes, int byteIndex)
    {
        // Casting to byte keeps the low eight bits, so X = 300 writes 44 and then 1.
        bytes[byteIndex] = (byte)X;
        bytes[byteIndex + 1] = (byte)(X >> 8);
        bytes[byteIndex + 2] = (byte)Y;
        bytes[byteIndex + 3] = (byte)(Y >> 8);
        bytes[byteIndex + 4] = Flags;
        bytes[byteIndex + 5] = Red;
        bytes[byteIndex + 6] = Green;
        bytes[byteIndex + 7] = Blue;
        bytes[byteIndex + 8] = RadiusTenths;
    }

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        // Field order must be the same on writer and reader, and here it mirrors the WriteBytes
        // layout.
        serializer.SerializeValue(ref X);
        serializer.SerializeValue(ref Y);
        serializer.SerializeValue(ref Flags);
        serializer.SerializeValue(ref Red);
        serializer.SerializeValue(ref Green);
        serializer.SerializeValue(ref Blue);
        serializer.SerializeValue(ref RadiusTenths);
    }

    public readonly bool Equals(WhiteboardPoint other) =>
        X == other.X && Y == other.Y && Flags == other.Flags && Red == other.Red &&
        Green == other.Green && Blue == other.Blue && RadiusTenths == other.RadiusTenths;

    public override readonly bool Equals(object obj) => obj is WhiteboardPoint point && Equals(point);

    /// <summary>
    /// Combines the same seven fields that Equals compares, so equal points hash equally.
    /// </summary>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Flags, Red, Green, Blue, RadiusTenths);
}
