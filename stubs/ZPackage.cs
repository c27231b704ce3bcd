/*
 * Stand-in for the game's ZPackage (host program): a byte buffer that values are written to and
 * read back from in the same order, with nested packages compressed by System.IO.Compression.
 * The mod's protocol and the server's save file go through it.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new MemoryStream())
    {
    }

    public ZPackage(byte[] data) : this(new MemoryStream())
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    private ZPackage(MemoryStream stream)
    {
        _stream = stream;
        _writer = new BinaryWriter(stream);
        _reader = new BinaryReader(stream);
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data ?? "");
    public void Write(float data) => _writer.Write(data);
    public void Write(byte data) => _writer.Write(data);

    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public void Write(Vector3 v)
    {
        _writer.Write(v.x);
        _writer.Write(v.y);
        _writer.Write(v.z);
    }

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public float ReadSingle() => _reader.ReadSingle();
    public byte ReadByte() => _reader.ReadByte();
    public Vector3 ReadVector3() => new(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    /// <summary>A length past the end of the package throws, as a truncated read would.</summary>
    public byte[] ReadByteArray()
    {
        int length = _reader.ReadInt32();
        if (length < 0 || length > _stream.Length - _stream.Position)
        {
            throw new EndOfStreamException($"byte array of {length} bytes past the end of the package");
        }
        return _reader.ReadBytes(length);
    }

    public void WriteCompressed(ZPackage package)
    {
        MemoryStream compressed = new();
        using (DeflateStream deflate = new(compressed, CompressionLevel.Fastest))
        {
            byte[] data = package.GetArray();
            deflate.Write(data, 0, data.Length);
        }
        Write(compressed.ToArray());
    }

    public ZPackage ReadCompressedPackage()
    {
        using DeflateStream deflate = new(new MemoryStream(ReadByteArray()), CompressionMode.Decompress);
        MemoryStream data = new();
        deflate.CopyTo(data);
        return new ZPackage(data.ToArray());
    }

    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;
    public int Size() => (int)_stream.Length;
    public byte[] GetArray() => _stream.ToArray();
}
