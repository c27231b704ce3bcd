/*
 * Defines the wire format shared by server and client. PinOp is one pin change and writes and
 * reads its fields in a fixed order. PinKey identifies a pin by icon type and position rounded to
 * half a metre. Protocol holds the exploration grid sizes and RPC names, bit helpers for the
 * flattened bitset, delta-varint coding of sorted pixel indices, and coding of pin-op lists. Both
 * payload kinds travel inside a compressed ZPackage, and Take slices pending lists into
 * per-message batches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MELVINEX.SharedMap;

internal sealed class PinOp
{
    public PinOpKind Kind;
    public int Type;
    public Vector3 Pos;
    public string Name = "";
    public bool Checked;
    public string Author = "";
    public string OwnerId = "";
    public string OwnerName = "";

    public PinKey Key => new(Type, Pos);

    /// <summary>
    /// Field order must match Read exactly; null strings are written as empty, so the reader always
    /// gets a string.
    /// </summary>
    public void Write(ZPackage pkg)
    {
        pkg.Write((byte)Kind);
        pkg.Write(Type);
        pkg.Write(Pos);
        pkg.Write(Name ?? "");
        pkg.Write(Checked);
        pkg.Write(Author ?? "");
        pkg.Write(OwnerId ?? "");
        pkg.Write(OwnerName ?? "");
    }

    public static PinOp Read(ZPackage pkg) => new()
    {
        Kind = (PinOpKind)pkg.ReadByte(),
        Type = pkg.ReadInt(),
        Pos = pkg.ReadVector3(),
        Name = pkg.ReadString(),
        Checked = pkg.ReadBool(),
        Author = pkg.ReadString(),
        OwnerId = pkg.ReadString(),
        OwnerName = pkg.ReadString(),
    };

    /// <summary>
    /// MemberwiseClone is enough for an independent copy because every field is a value type or an
    /// immutable string.
    /// </summary>
    public PinOp With(PinOpKind kind)
    {
        PinOp op = (PinOp)MemberwiseClone();
        op.Kind = kind;
        return op;
    }
}

/// <summary>Normalized pin position key (0.5 m granularity).</summary>
internal readonly struct PinKey : IEquatable<PinKey>
{
    public readonly int Type, X, Z;

    public PinKey(int type, int x, int z) => (Type, X, Z) = (type, x, z);

    /// <summary>
    /// Coordinates are doubled and rounded, and height is ignored: x 10.3 gives 20.6, which rounds
    /// to 21, and 10.4 gives 20.8, which also rounds to 21, so both share a key. Mathf.RoundToInt
    /// rounds halves to even, so 10.25 gives 20.5, which rounds to 20.
    /// </summary>
    public PinKey(int type, Vector3 pos)
        : this(type, Mathf.RoundToInt(pos.x * 2f), Mathf.RoundToInt(pos.z * 2f))
    {
    }

    public static PinKey Of(Minimap.PinData pin) => new((int)pin.m_type, pin.m_pos);

    public bool Equals(PinKey other) => Type == other.Type && X == other.X && Z == other.Z;
    public override bool Equals(object? obj) => obj is PinKey other && Equals(other);
    /// <summary>
    /// Mixes all three fields; equality compares them one by one, so pins of different icon types
    /// never collide.
    /// </summary>
    public override int GetHashCode() => ((Type * 397) ^ X) * 397 ^ Z;

    /// <summary>
    /// Reads already-rounded values as three ints, not a Vector3.
    /// </summary>
    public static PinKey Read(ZPackage pkg) => new(pkg.ReadInt(), pkg.ReadInt(), pkg.ReadInt());
}

/// <summary>
/// Wire format and shared constants for the map traffic.
///
/// Exploration is a 2048x2048 bitset flattened to 131072 32-bit words, sent as 32 bands
/// of 64 rows (4096 words each).  Bits are sent as a delta-varint index list inside a
/// compressed package.
/// </summary>
internal static class Protocol
{
    public const int Version = 2;
    public const int MapSize = 2048;
    public const int Pixels = MapSize * MapSize;
    /// <summary>
    /// 2048 × 2048 pixels at 32 bits per word is 131072 words.
    /// </summary>
    public const int Words = Pixels / 32;
    /// <summary>
    /// Byte length of the explored bitset in the server's save file: 131072 words of 4 bytes.
    /// </summary>
    public const int ExploredBytes = Words * 4;
    public const int BandRows = 64;
    /// <summary>
    /// 2048 rows in bands of 64 makes 32 bands.
    /// </summary>
    public const int BandCount = MapSize / BandRows;
    public const int BandWords = BandRows * MapSize / 32;          // 4096
    public const int BandPixels = BandRows * MapSize;              // 131072
    public const int MaxIndicesPerMessage = 16 * 1024;
    public const int MaxPinOpsPerMessage = 200;

    public const string Hello = "MELVINEXSharedMap_Hello";
    public const string ClientExplored = "MELVINEXSharedMap_ClientExplored";
    public const string ClientPins = "MELVINEXSharedMap_ClientPins";
    public const string Welcome = "MELVINEXSharedMap_Welcome";
    public const string Band = "MELVINEXSharedMap_Band";
    public const string PinList = "MELVINEXSharedMap_PinList";
    public const string SyncDone = "MELVINEXSharedMap_SyncDone";
    public const string ServerExplored = "MELVINEXSharedMap_ServerExplored";
    public const string ServerPins = "MELVINEXSharedMap_ServerPins";

    /// <summary>
    /// Only the five player icon types can be public; every other pin type stays local.
    /// </summary>
    public static bool IsSharedType(Minimap.PinType type) =>
        type is Minimap.PinType.Icon0 or Minimap.PinType.Icon1 or Minimap.PinType.Icon2 or Minimap.PinType.Icon3
             or Minimap.PinType.Icon4;

    /// <summary>
    /// index &gt;&gt; 5 picks the word and index &amp; 31 the bit: index 70 is word 2, bit 6.
    /// </summary>
    public static bool IsSet(int[] words, int index) => (words[index >> 5] & (1 << (index & 31))) != 0;

    public static void Set(int[] words, int index) => words[index >> 5] |= 1 << (index & 31);

    /// <summary>
    /// The unsigned shift keeps a set sign bit from refilling the word, and the loop ends as soon
    /// as no set bits remain. Word 0b101 at wordIndex 3 adds 96 and 98.
    /// </summary>
    public static void AddBits(int word, int wordIndex, List<int> into)
    {
        for (int bit = 0; word != 0; bit++, word >>>= 1)
        {
            if ((word & 1) != 0)
            {
                into.Add(wordIndex * 32 + bit);
            }
        }
    }

    /// <summary>Whitespace-normalized lowercase name.</summary>
    public static string NormalizeName(string name) =>
        string.Join(" ", (name ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>Purely numeric ids get the Steam_ prefix.</summary>
    public static string NormalizeId(string hostName)
    {
        if (string.IsNullOrEmpty(hostName))
        {
            return "";
        }
        foreach (char c in hostName)
        {
            if (!char.IsDigit(c))
            {
                return hostName;
            }
        }
        return "Steam_" + hostName;
    }

    /// <summary>Strictly increasing indices, delta + varint coded, inside a compressed package.</summary>
    public static ZPackage EncodeIndices(List<int> sorted)
    {
        // A 32-bit value needs at most five 7-bit groups, so this buffer never overflows.
        byte[] raw = new byte[sorted.Count * 5];
        int cursor = 0;
        // Starting at -1 makes the first delta index + 1, so indices 0, 5, 300 give deltas 1, 5,
        // 295. The value 295 is 2 × 128 + 39 and encodes as bytes 167, 2.
        int previous = -1;
        foreach (int index in sorted)
        {
            uint delta = (uint)(index - previous);
            previous = index;
            // Low 7 bits go first; the high bit marks that another byte follows.
            while (delta >= 128)
            {
                raw[cursor++] = (byte)(delta | 128);
                delta >>= 7;
            }
            raw[cursor++] = (byte)delta;
        }
        byte[] trimmed = new byte[cursor];
        Buffer.BlockCopy(raw, 0, trimmed, 0, cursor);
        ZPackage inner = new();
        // The count goes first so the decoder knows how many indices to expect.
        inner.Write(sorted.Count);
        inner.Write(trimmed);
        ZPackage outer = new();
        outer.WriteCompressed(inner);
        return outer;
    }

    public static List<int> DecodeIndices(ZPackage pkg)
    {
        ZPackage inner = pkg.ReadCompressedPackage();
        int count = inner.ReadInt();
        byte[] data = inner.ReadByteArray();
        // Each index takes at least one byte, so the capacity is bounded by the data length even
        // if the claimed count is huge or negative.
        List<int> result = new(Math.Max(0, Math.Min(count, data.Length)));
        int cursor = 0;
        int previous = -1;
        while (result.Count < count && cursor < data.Length)
        {
            uint delta = 0;
            int shift = 0;
            byte b;
            do
            {
                b = data[cursor++];
                delta |= (uint)(b & 127) << shift;
                shift += 7;
            } while ((b & 128) != 0 && cursor < data.Length);
            previous += (int)delta;
            // A value outside the grid ends decoding, and the indices already read are returned.
            if (previous < 0 || previous >= Pixels)
            {
                break;
            }
            result.Add(previous);
        }
        return result;
    }

    public static ZPackage EncodePinOps(List<PinOp> ops)
    {
        ZPackage inner = new();
        inner.Write(ops.Count);
        foreach (PinOp op in ops)
        {
            op.Write(inner);
        }
        ZPackage outer = new();
        outer.WriteCompressed(inner);
        return outer;
    }

    public static List<PinOp> DecodePinOps(ZPackage pkg)
    {
        ZPackage inner = pkg.ReadCompressedPackage();
        int count = inner.ReadInt();
        // The capacity is capped, but the loop is not; it stops at the claimed count or when the
        // package runs out of bytes.
        List<PinOp> result = new(Math.Max(0, Math.Min(count, MaxPinOpsPerMessage)));
        for (int i = 0; i < count && inner.GetPos() < inner.Size(); i++)
        {
            result.Add(PinOp.Read(inner));
        }
        return result;
    }

    /// <summary>Removes and returns up to <paramref name="max"/> items from the front of the list.</summary>
    public static List<T> Take<T>(List<T> list, int max)
    {
        // If max exceeds the list length, the whole list is taken; an empty list yields an empty
        // chunk. GetRange copies the items before RemoveRange shifts the rest forward.
        int count = Math.Min(max, list.Count);
        List<T> chunk = list.GetRange(0, count);
        list.RemoveRange(0, count);
        return chunk;
    }
}
