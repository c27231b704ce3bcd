/*
 * Stand-in for the game's network layer and world (host program): ZNet hosts or joins a game over
 * TCP, ZNetPeer is the other side of one connection, ZRpc carries packages by method name and
 * ZSocket frames them and keeps a real send queue that is written out once a frame. On connecting
 * both sides send their uid, player name and platform id ("PeerInfo"); a peer is ready once that
 * has arrived. World is the hosted world's name, uid and save paths under the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

public class ZSocket
{
    private readonly Socket _socket;
    private readonly List<byte> _sendQueue = new();
    private readonly List<byte> _received = new();
    private readonly byte[] _buffer = new byte[65536];
    private bool _connected = true;

    /// <summary>The remote player's platform id, from its PeerInfo.</summary>
    internal string HostName = "";

    public ZSocket(Socket socket)
    {
        _socket = socket;
        _socket.NoDelay = true;
        _socket.Blocking = false;
    }

    public bool IsConnected() => _connected;

    public string GetHostName() => HostName;

    /// <summary>Bytes queued by Send and not yet written to the connection.</summary>
    public int GetSendQueueSize() => _sendQueue.Count;

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        _sendQueue.AddRange(BitConverter.GetBytes(data.Length));
        _sendQueue.AddRange(data);
    }

    /// <summary>Writes as much of the queue as the connection takes now.</summary>
    public void Flush()
    {
        try
        {
            while (_connected && _sendQueue.Count > 0)
            {
                int sent = _socket.Send(CollectionsMarshal.AsSpan(_sendQueue));
                _sendQueue.RemoveRange(0, sent);
            }
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock)
        {
        }
        catch (SocketException)
        {
            Close();
        }
    }

    /// <summary>The next whole package that has arrived, or null.</summary>
    public ZPackage Recv()
    {
        try
        {
            while (_connected && _socket.Available > 0)
            {
                int read = _socket.Receive(_buffer);
                _received.AddRange(new ArraySegment<byte>(_buffer, 0, read));
            }
            if (_connected && _socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0)
            {
                Close();
            }
        }
        catch (SocketException)
        {
            Close();
        }
        if (_received.Count < 4)
        {
            return null;
        }
        int length = BitConverter.ToInt32(CollectionsMarshal.AsSpan(_received)[..4]);
        if (_received.Count < 4 + length)
        {
            return null;
        }
        byte[] data = CollectionsMarshal.AsSpan(_received).Slice(4, length).ToArray();
        _received.RemoveRange(0, 4 + length);
        return new ZPackage(data);
    }

    public void Close()
    {
        _connected = false;
        _socket.Close();
    }
}

public class ZRpc
{
    private readonly ZSocket _socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _handlers = new();

    public ZRpc(ZSocket socket) => _socket = socket;

    public void Register<T>(string name, Action<ZRpc, T> handler) where T : ZPackage =>
        _handlers[name] = (rpc, pkg) => handler(rpc, (T)pkg);

    public void Invoke(string method, ZPackage pkg)
    {
        ZPackage message = new();
        message.Write(method);
        message.Write(pkg.GetArray());
        _socket.Send(message);
    }

    /// <summary>Hands each package that has arrived to its method's handler; unknown methods are dropped.</summary>
    public void Update()
    {
        for (ZPackage message = _socket.Recv(); message != null; message = _socket.Recv())
        {
            string method = message.ReadString();
            ZPackage data = new(message.ReadByteArray());
            if (_handlers.TryGetValue(method, out Action<ZRpc, ZPackage> handler))
            {
                handler(this, data);
            }
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZSocket m_socket;
    public ZRpc m_rpc;
    public bool m_publicRefPos;

    public ZNetPeer(ZSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_uid != 0 && m_socket.IsConnected();
}

public class ZNet
{
    public static ZNet instance;
    public static World World;

    private static readonly long s_uid = Random.Shared.NextInt64(1, long.MaxValue);

    private readonly bool _server;
    private readonly bool _dedicated;
    private readonly string _playerName;
    private readonly string _platformId;
    private readonly string _adminListPath;
    private readonly List<ZNetPeer> _peers = new();
    private TcpListener _listener;
    private bool _publicReferencePosition;
    private float _nextPlayerData;

    public ZNet(bool server, bool dedicated, string playerName, string platformId, string adminListPath)
    {
        (_server, _dedicated, _playerName, _platformId, _adminListPath) = (server, dedicated, playerName, platformId, adminListPath);
        instance = this;
    }

    public static long GetUID() => s_uid;

    public bool IsServer() => _server;

    public bool IsDedicated() => _dedicated;

    public ZNetPeer GetPeer(long uid) => _peers.Find(p => p.m_uid == uid);

    public List<ZNetPeer> GetPeers() => _peers.FindAll(p => p.IsReady());

    public ZNetPeer GetServerPeer() => _server ? null : _peers.FirstOrDefault();

    public void SetPublicReferencePosition(bool pub) => _publicReferencePosition = pub;

    /// <summary>True for a platform id listed in the game folder's adminlist.txt, one a line.</summary>
    public bool IsAdmin(string hostName) =>
        File.Exists(_adminListPath) && File.ReadLines(_adminListPath).Any(line => line.Trim() == hostName);

    /// <summary>Returns the port it listens on (a free one for port 0).</summary>
    public int Host(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Connect(string host, int port)
    {
        Socket socket = new(SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(host, port);
        AddPeer(socket);
    }

    private void AddPeer(Socket socket)
    {
        ZNetPeer peer = new(new ZSocket(socket));
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) =>
        {
            peer.m_uid = pkg.ReadLong();
            peer.m_playerName = pkg.ReadString();
            peer.m_socket.HostName = pkg.ReadString();
            OnNewConnection(peer);
        });
        _peers.Add(peer);
        ZPackage info = new();
        info.Write(s_uid);
        info.Write(_playerName);
        info.Write(_platformId);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        Console.WriteLine($"Connected: {peer.m_playerName} ({peer.m_socket.GetHostName()})");
        if (_server)
        {
            peer.m_rpc.Register<ZPackage>("ServerSyncedPlayerData", RPC_ServerSyncedPlayerData);
        }
    }

    /// <summary>A client's player data; here only its "Visible on map" state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data)
    {
        ZNetPeer peer = _peers.Find(p => p.m_rpc == rpc);
        if (peer != null)
        {
            peer.m_publicRefPos = data.ReadBool();
        }
    }

    /// <summary>
    /// Accepts new connections, hands on what arrived, drops closed connections and, on a client,
    /// sends the player data about once a second.
    /// </summary>
    public void Update()
    {
        while (_listener != null && _listener.Pending())
        {
            AddPeer(_listener.AcceptSocket());
        }
        foreach (ZNetPeer peer in _peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected())
            {
                _peers.Remove(peer);
                Console.WriteLine($"Disconnected: {peer.m_playerName}");
            }
        }
        ZNetPeer server = GetServerPeer();
        if (server != null && server.IsReady() && Time.time >= _nextPlayerData)
        {
            _nextPlayerData = Time.time + 1f;
            ZPackage data = new();
            data.Write(_publicReferencePosition);
            server.m_rpc.Invoke("ServerSyncedPlayerData", data);
        }
    }

    /// <summary>Writes out the send queues, once a frame.</summary>
    public void Flush()
    {
        foreach (ZNetPeer peer in _peers)
        {
            peer.m_socket.Flush();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld()
    {
        if (World != null)
        {
            World.Save();
            Console.WriteLine($"World saved: {World.GetDBPath()}");
        }
    }

    /// <summary>The game quits: connections close.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in _peers)
        {
            peer.m_socket.Flush();
            peer.m_socket.Close();
        }
        _peers.Clear();
        _listener?.Stop();
        if (instance == this)
        {
            instance = null;
        }
    }
}

public enum FileSource
{
    Local,
    Cloud,
}

public static class FileSourceHelper
{
    public static bool IsCloud(FileSource source) => source == FileSource.Cloud;

    public static bool IsNotCloud(FileSource source) => !IsCloud(source);
}

public class World
{
    /// <summary>The game folder; worlds live in its worlds_local.</summary>
    public static string Root = "";

    public string m_name;
    public long m_uid;
    public FileSource m_fileSource = FileSource.Local;

    /// <summary>
    /// A world keeps its uid in NAME.fwl, made on its first start; a second line "Cloud" marks a
    /// world saved in the cloud.
    /// </summary>
    public static World Load(string name)
    {
        World world = new() { m_name = name };
        string meta = Path.ChangeExtension(world.GetDBPath(), ".fwl");
        if (File.Exists(meta))
        {
            string[] lines = File.ReadAllLines(meta);
            world.m_uid = long.Parse(lines[0]);
            world.m_fileSource = lines.Length > 1 ? Enum.Parse<FileSource>(lines[1]) : FileSource.Local;
            return world;
        }
        world.m_uid = Random.Shared.NextInt64(1, long.MaxValue);
        Directory.CreateDirectory(Path.GetDirectoryName(meta));
        File.WriteAllText(meta, world.m_uid.ToString());
        return world;
    }

    public string GetDBPath() => Path.Combine(Root, "worlds_local", m_name + ".db");

    public string GetSaveDirectory(FileSource source) => Path.Combine(Root, "worlds_local", m_name);

    /// <summary>The stand-in world has no objects of its own; its database file only records the save time.</summary>
    public void Save() => File.WriteAllText(GetDBPath(), DateTime.Now.ToString("O"));
}
