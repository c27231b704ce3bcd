/*
 * The other side of one connection, speaking the stand-in game's connection protocol directly, so
 * that a test can send the mod's messages as an old or odd peer would and see what comes back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using MELVINEX.SharedMap;
using UnityEngine;
using Xunit;

internal sealed class FakePeer : IDisposable
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private readonly ZSocket _socket;

    /// <summary>Each message that arrived: its method and when, in seconds.</summary>
    public readonly List<(string Method, double Time)> Received = new();

    public FakePeer(Socket socket, long uid, params string[] methods)
    {
        _socket = new ZSocket(socket);
        Rpc = new ZRpc(_socket);
        foreach (string method in methods)
        {
            Rpc.Register<ZPackage>(method, (_, _) => Received.Add((method, Clock.Elapsed.TotalSeconds)));
        }
        ZPackage info = new();
        info.Write(uid);
        info.Write("Fake");
        info.Write(uid.ToString());
        Invoke("PeerInfo", info);
    }

    private ZRpc Rpc { get; }

    /// <summary>A client of the server at port that has said hello with the given protocol version (none: no hello).</summary>
    public static FakePeer Join(int port, long uid, int? version = Protocol.Version)
    {
        Socket socket = new(SocketType.Stream, ProtocolType.Tcp);
        socket.Connect("127.0.0.1", port);
        FakePeer peer = new(socket, uid, Protocol.Welcome, Protocol.Band, Protocol.PinList, Protocol.SyncDone, Protocol.ServerExplored, Protocol.ServerPins);
        if (version != null)
        {
            peer.Invoke(Protocol.Hello, Package(version.Value));
        }
        return peer;
    }

    /// <summary>Sends at once.</summary>
    public void Invoke(string method, ZPackage pkg)
    {
        Rpc.Invoke(method, pkg);
        _socket.Flush();
    }

    public void Send(string method, params PinOp[] pins) => Invoke(method, Protocol.EncodePinOps(new List<PinOp>(pins)));

    public void Send(string method, params int[] sortedIndices) => Invoke(method, Protocol.EncodeIndices(new List<int>(sortedIndices)));

    public static ZPackage Package(params object[] values)
    {
        ZPackage pkg = new();
        foreach (object value in values)
        {
            switch (value)
            {
                case int i: pkg.Write(i); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                case float f: pkg.Write(f); break;
            }
        }
        return pkg;
    }

    public static PinOp Pin(string name, float x, float z, int type = 2) =>
        new() { Kind = PinOpKind.Upsert, Type = type, Pos = new Vector3(x, 0f, z), Name = name, OwnerId = "Steam_1", OwnerName = "A" };

    /// <summary>A save file as the server writes it (version 2) or wrote it before owner ids (version 1).</summary>
    public static void WriteMap(string path, int version, IEnumerable<int> explored, params PinOp[] pins)
    {
        int[] words = new int[Protocol.Words];
        foreach (int index in explored)
        {
            Protocol.Set(words, index);
        }
        byte[] bytes = new byte[Protocol.ExploredBytes];
        Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
        ZPackage inner = new();
        inner.Write(Protocol.MapSize);
        inner.Write(bytes);
        inner.Write(pins.Length);
        foreach (PinOp pin in pins)
        {
            if (version == 2)
            {
                pin.Write(inner);
                continue;
            }
            inner.Write(false);
            inner.Write(pin.Type);
            inner.Write(pin.Pos);
            inner.Write(pin.Name);
            inner.Write(pin.Checked);
            inner.Write(pin.Author);
            inner.Write(pin.OwnerName);
        }
        ZPackage outer = new();
        outer.Write("MELVINEXSharedMap");
        outer.Write(version);
        outer.WriteCompressed(inner);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, outer.GetArray());
    }

    /// <summary>Runs the connection for a while, or until the count of messages is reached.</summary>
    public void Pump(double seconds, int until = int.MaxValue)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds && Received.Count < until)
        {
            Rpc.Update();
            _socket.Flush();
            Thread.Sleep(10);
        }
    }

    public List<string> Methods => Received.ConvertAll(r => r.Method.Replace("MELVINEXSharedMap_", ""));

    public void Dispose() => _socket.Close();
}
