/*
 * Keeps the server's copy of the shared map: a bitset of explored pixels plus a table of public
 * pins with their owners. Client messages enter through Handle, which applies exploration bits and
 * pin operations and queues the resulting changes on every other registered peer. Tick, called
 * repeatedly, drains those per-peer queues under a message budget and a send-queue limit. The
 * constructor loads the save before anything else runs, and Save writes it back only when the
 * state is dirty. A peer is registered only after a matching-version Hello, and every later
 * message from an unregistered uid is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MELVINEX.SharedMap;

/// <summary>
/// Server state: the explored map and the public pins, one row per pin, each
/// remembered with who created it. Every message is checked against that
/// before it is applied.
///
/// Saved inside the world's folder, with a backup copy in the config folder. A file
/// from the old location next to the world file is read once and renamed after
/// the next successful save.
/// </summary>
internal sealed class SharedMapServer
{
    /// <summary>
    /// Per-player sync state, created by OnHello and dropped when the version mismatches or the
    /// player disconnects.
    /// </summary>
    private sealed class Peer
    {
        public long Uid;
        public string Name;
        public string Id;
        public bool IsAdmin;
        /// <summary>
        /// Full-sync messages built once in OnHello; Flush drains them before any pin or
        /// exploration change, so a client gets the snapshot before deltas.
        /// </summary>
        public readonly Queue<KeyValuePair<string, ZPackage>> Initial = new();
        /// <summary>
        /// Explored-pixel indices found by other players that are not yet sent to this one.
        /// </summary>
        public readonly List<int> Explored = new();
        /// <summary>
        /// Pin operations waiting to be sent to this player: broadcasts from others plus replies
        /// meant only for this player.
        /// </summary>
        public readonly List<PinOp> PinOps = new();
    }

    private const string FileMagic = "MELVINEXSharedMap";
    /// <summary>File name inside the world's save folder.</summary>
    private const string WorldFolderFileName = "melvinex.sharedmap";
    private const int FileVersion = 2;
    /// <summary>Unreadable snapshots kept, the rest are deleted.</summary>
    private const int KeepBrokenFiles = 2;

    private readonly World _world;
    /// <summary>
    /// Bitset of explored pixels; bits are only ever set, except when a failed load clears the
    /// whole array.
    /// </summary>
    private readonly int[]              _explored = new int[Protocol.Words];
    /// <summary>
    /// Stored pins always carry Kind Upsert and an owner name; a Check changes the stored object in
    /// place.
    /// </summary>
    private readonly Dictionary<PinKey, PinOp> _pins = new();
    private readonly Dictionary<long, Peer>    _peers = new();
    /// <summary>
    /// Set only when the map was read from the old file beside the world file; RetireLegacyFile
    /// consumes it once.
    /// </summary>
    private string _legacyPath;
    /// <summary>
    /// Any change sets this; Save writes only while it is true and clears it after the main file is
    /// written.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Starts at zero, so the first Tick flushes at once.
    /// </summary>
    private float _nextFlush;

    /// <summary>
    /// Load must come first because the duplicate pass works on the loaded pins; that pass marks
    /// the state dirty so the cleaned list is saved.
    /// </summary>
    public SharedMapServer(World world)
    {
        _world = world;
        Load();
        RemoveStoredDuplicates();
    }

    /// <summary>
    /// For cloud saves the main file is the config-folder copy, which is why Save then skips the
    /// second copy and Load never looks beside the world file.
    /// </summary>
    string MainPath()   => FileSourceHelper.IsCloud(_world.m_fileSource)
        ? BackupPath()
        : Path.Combine(_world.GetSaveDirectory(_world.m_fileSource), WorldFolderFileName);
    string BackupPath() => Path.Combine(Paths.ConfigPath, "MELVINEX.SharedMap",
        _world.m_name + "_" + _world.m_uid + ".txcsharedmap");
    /// <summary>
    /// Same path as the world's database file, only with the extension changed.
    /// </summary>
    string LegacyPath() => Path.ChangeExtension(_world.GetDBPath(), ".txcsharedmap");

    //-------------------------------- messages ---

    public void Handle(long uid, string method, ZPackage pkg)
    {
        try
        {
            switch (method)
            {
                case Protocol.Hello:         OnHello(uid, pkg); break;
                case Protocol.ClientExplored: OnClientExplored(uid, pkg); break;
                case Protocol.ClientPins:    OnClientPins(uid, pkg); break;
            }
        }
        catch (Exception e)
        {
            // One bad message is no reason to drop the connection.
            Plugin.Log.LogError($"Error handling {method} from {DescribePeer(uid)}: {e}");
        }
    }

    /// <summary>
    /// The welcome goes out even when the versions differ, so the client always learns the server's
    /// version and settings.
    /// </summary>
    void OnHello(long uid, ZPackage pkg)
    {
        int version = pkg.ReadInt();
        var peer = new Peer { Uid = uid, Name = PlayerName(uid), Id = AccountId(uid), IsAdmin = IsAdmin(uid) };

        var welcome = new ZPackage();
        welcome.Write(Protocol.Version);
        welcome.Write(Protocol.MapSize);
        welcome.Write(Plugin.ShareExploration.Value);
        welcome.Write(Plugin.SharePins.Value);
        welcome.Write(Plugin.ForcePublicPosition.Value);
        welcome.Write(peer.Id);
        welcome.Write(peer.IsAdmin);
        welcome.Write(Plugin.DuplicateRadius.Value);
        Send(uid, Protocol.Welcome, welcome);

        // Removing any earlier entry keeps Tick from sending to this player and makes the pin and
        // exploration handlers ignore its messages.
        if (version != Protocol.Version)
        {
            _peers.Remove(uid);
            Plugin.Log.LogWarning($"{DescribePeer(uid)} runs protocol v{version}, server runs v{Protocol.Version}: not syncing this player.");
            return;
        }

        int bands = 0;
        if (Plugin.ShareExploration.Value)
        {
            for (int band = 0; band < Protocol.BandCount; band++)
            {
                // Band b covers words b*BandWords up to (b+1)*BandWords; BlockCopy counts in
                // bytes, hence the *4 on both the offset and the length.
                int offset = band * Protocol.BandWords;
                bool empty = true;
                // The loop stops at the first non-zero word; all-zero bands are skipped, and
                // SyncDone reports how many bands were actually queued.
                for (int i = 0; i < Protocol.BandWords && empty; i++) empty = _explored[offset + i] == 0;
                if (empty) continue;

                var data = new byte[Protocol.BandWords * 4];
                Buffer.BlockCopy(_explored, offset * 4, data, 0, data.Length);
                var payload = new ZPackage();
                payload.Write(band);
                payload.Write(data);
                var outer = new ZPackage();
                outer.WriteCompressed(payload);
                peer.Initial.Enqueue(new KeyValuePair<string, ZPackage>(Protocol.Band, outer));
                bands++;
            }
        }
        if (Plugin.SharePins.Value)
            peer.Initial.Enqueue(new KeyValuePair<string, ZPackage>(
                Protocol.PinList, Protocol.EncodePinOps(_pins.Values.ToList())));
        var done = new ZPackage();
        done.Write(bands);
        peer.Initial.Enqueue(new KeyValuePair<string, ZPackage>(Protocol.SyncDone, done));

        _peers[uid] = peer;   // from here on changes found in Tick go out to it
        Plugin.Log.LogInfo($"{DescribePeer(uid)}{(peer.IsAdmin ? " [admin]" : "")} joined map sharing: sending {bands} map band(s), {_pins.Count} public marker(s).");
    }

    /// <summary>
    /// Only indices whose bit was still clear are forwarded: if a client reports 5 and 9 and 9 is
    /// already set, only 5 is queued for the other peers, and never for the sender.
    /// </summary>
    void OnClientExplored(long uid, ZPackage pkg)
    {
        if (!Plugin.ShareExploration.Value) return;
        if (!_peers.TryGetValue(uid, out _)) return;

        var newlySet = new List<int>();
        foreach (int index in Protocol.DecodeIndices(pkg))
        {
            if (Protocol.IsSet(_explored, index)) continue;
            Protocol.Set(_explored, index);
            newlySet.Add(index);
        }
        if (newlySet.Count == 0) return;
        _dirty = true;

        foreach (var peer in _peers.Values)
            if (peer.Uid != uid) peer.Explored.AddRange(newlySet);
    }

    /// <summary>
    /// Pins whose type is outside the shared set are skipped without any reply.
    /// </summary>
    void OnClientPins(long uid, ZPackage pkg)
    {
        if (!Plugin.SharePins.Value) return;
        if (!_peers.TryGetValue(uid, out Peer peer)) return;

        foreach (var op in Protocol.DecodePinOps(pkg))
        {
            if (!Protocol.IsSharedType((Minimap.PinType)op.Type)) continue;
            var key = op.Key;
            // current stays null when no pin with this key is stored.
            _pins.TryGetValue(key, out PinOp current);

            switch (op.Kind)
            {
                case PinOpKind.Upsert:
                    // A resent Upsert never changes the stored pin, so a client can't take over a
                    // pin's owner or fields this way.
                    if (current != null)
                    {
                        // Already shared - resend it so this client knows it is shared.
                        peer.PinOps.Add(current.With(PinOpKind.Upsert));
                        break;
                    }
                    // With current null the key is not in _pins, so comparing against every stored
                    // pin is enough.
                    var clash = FindDuplicate(op, null);
                    if (clash != null)
                    {
                        // Same type and name within the radius are enough to stop a second copy.
                        Plugin.Log.LogInfo($"Duplicate marker removed: {Describe(op)} placed by {peer.Name} duplicates {Describe(clash)} by {clash.OwnerName}.");
                        // The refusal goes only to the sender; nothing is stored or broadcast.
                        peer.PinOps.Add(op.With(PinOpKind.Duplicate));
                        break;
                    }
                    current = op.With(PinOpKind.Upsert);
                    // The owner comes from the server's own peer record, never from the client's
                    // message.
                    current.OwnerId = peer.Id;
                    current.OwnerName = peer.Name;
                    _pins[key] = current;
                    _dirty = true;
                    Broadcast(uid, current);
                    break;

                // Any registered player may toggle the checked state; no ownership is checked
                // here.
                case PinOpKind.Check:
                    if (current == null) break;
                    current.Checked = op.Checked;
                    _dirty = true;
                    Broadcast(uid, current.With(PinOpKind.Upsert));
                    break;

                case PinOpKind.Remove:
                    if (current == null) break;   // probably sent before this client was synced
                    // An empty OwnerId matches nobody, so such pins can only be deleted by admins.
                    bool owns = !string.IsNullOrEmpty(current.OwnerId) && current.OwnerId == peer.Id;
                    if (!owns && !peer.IsAdmin)
                    {
                        Plugin.Log.LogWarning($"Denied: {peer.Name} tried to delete {Describe(current)}, owned by {current.OwnerName}.");
                        // Resending the stored pin puts it back on the refused client's map.
                        peer.PinOps.Add(current.With(PinOpKind.Upsert));
                        break;
                    }
                    _pins.Remove(key);
                    _dirty = true;
                    Plugin.Log.LogInfo($"Marker deleted by {peer.Name}{(owns ? "" : " (admin)")}: {Describe(current)}, owned by {current.OwnerName}.");
                    Broadcast(uid, current.With(PinOpKind.Remove));
                    break;
            }
        }
    }

    /// <summary>
    /// A shared pin of the same type and name within the duplicate radius,
    /// measured on the ground plane; null when duplicate protection is off.
    /// </summary>
    PinOp FindDuplicate(PinOp pin, PinOp ignore)
    {
        // The first match in enumeration order is returned; with radius 10, pins at x,z (0,0) and
        // (6,8) are exactly 10 apart and count as duplicates because the test is <=.
        float radius = Plugin.DuplicateRadius.Value;
        if (radius <= 0f) return null;   // duplicate protection is off
        string name = NormalizeName(pin.Name);
        foreach (var other in _pins.Values)
            if (other != ignore
                && other.Type == pin.Type
                && NormalizeName(other.Name) == name
                && Utils.DistanceXZ(other.Pos, pin.Pos) <= radius)
                return other;
        return null;
    }

    static string NormalizeName(string name) => Protocol.NormalizeName(name);

    /// <summary>
    /// Pins saved into the file before this check was added can already be
    /// there twice. Keep the first of each pair and forget the rest.
    /// </summary>
    void RemoveStoredDuplicates()
    {
        // Iterates over a copy because pins are removed from _pins during the loop; each pin is
        // compared only with pins already kept, so the first in enumeration order survives.
        var kept = new List<PinOp>();
        foreach (var pin in _pins.Values.ToList())
        {
            float r = Plugin.DuplicateRadius.Value;
            string name = NormalizeName(pin.Name);
            var clash = r <= 0f ? null
                : kept.FirstOrDefault(other => other.Type == pin.Type
                                                && NormalizeName(other.Name) == name
                                                && Utils.DistanceXZ(other.Pos, pin.Pos) <= r);
            if (clash == null) { kept.Add(pin); continue; }

            _pins.Remove(pin.Key);
            _dirty = true;
            Plugin.Log.LogInfo($"Duplicate marker removed on load: {Describe(pin)} by {pin.OwnerName} duplicates {Describe(clash)} by {clash.OwnerName}.");
        }
    }

    /// <summary>Name, type, biome and position of a pin for the log.</summary>
    static string Describe(PinOp pin)
    {
        // The biome reads "?" when no world generator exists; the position is printed as
        // whole-number x and z.
        string biome = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(pin.Pos).ToString()
            : "?";
        string name = string.IsNullOrEmpty(pin.Name) ? "(unnamed)" : "\"" + pin.Name + "\"";
        return $"{name} [{(Minimap.PinType)pin.Type}] in {biome} at ({pin.Pos.x:0}, {pin.Pos.z:0})";
    }

    /// <summary>
    /// Queues the operation on every registered peer except the one it came from.
    /// </summary>
    void Broadcast(long senderUid, PinOp op)
    {
        foreach (var peer in _peers.Values)
            if (peer.Uid != senderUid) peer.PinOps.Add(op);
    }

    //------------------------------------- flushing and saving ---

    /// <summary>Sends the queued messages to every peer at the configured interval.</summary>
    public void Tick()
    {
        // Limits flushing to once per SendInterval seconds, e.g. 0.5 gives at most two flushes per
        // second.
        if (Time.time < _nextFlush) return;
        _nextFlush = Time.time + Plugin.SendInterval.Value;

        // Iterates over a copy because disconnected peers are removed inside the loop.
        foreach (var peer in _peers.Values.ToList())
        {
            // The host's own uid has no network peer, so it is exempt from the disconnect check.
            if (peer.Uid != ZNet.GetUID() && ZNet.instance.GetPeer(peer.Uid) == null)
            {
                _peers.Remove(peer.Uid);   // the player has disconnected
                continue;
            }
            Flush(peer);
        }
    }

    /// <summary>
    /// Each pass sends one message and spends one unit of budget, in priority order: initial sync,
    /// then pin changes, then exploration; with a budget of 3 and two initial messages left, two
    /// initial messages and one pin message go out.
    /// </summary>
    void Flush(Peer peer)
    {
        int budget = Plugin.MaxMessagesPerTick.Value;
        while (budget > 0 && CanSend(peer.Uid))
        {
            if (peer.Initial.Count > 0)
            {
                var msg = peer.Initial.Dequeue();
                Send(peer.Uid, msg.Key, msg.Value);
            }
            else if (peer.PinOps.Count > 0)
            {
                Send(peer.Uid, Protocol.ServerPins, Protocol.EncodePinOps(Protocol.Take(peer.PinOps, Protocol.MaxPinOpsPerMessage)));
            }
            else if (peer.Explored.Count > 0)
            {
                var chunk = Protocol.Take(peer.Explored, Protocol.MaxIndicesPerMessage);
                chunk.Sort();
                Send(peer.Uid, Protocol.ServerExplored, Protocol.EncodeIndices(chunk));
            }
            else break;
            budget--;
        }
    }

    /// <summary>
    /// Only send when the socket can take it, so the send queue stays below
    /// the configured limit.
    /// </summary>
    static bool CanSend(long uid)
    {
        // The host delivers to itself in-process, so there is no socket to fill.
        if (uid == ZNet.GetUID()) return true;
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null
            && peer.IsReady()
            && peer.m_socket.GetSendQueueSize() < Plugin.MaxSendQueueBytes.Value;
    }

    static void Send(long uid, string method, ZPackage pkg)
    {
        // The package is rewound so the local client reads it from the start; if no client exists
        // the message is dropped.
        if (uid == ZNet.GetUID()) { pkg.SetPos(0); Plugin.Client?.Handle(method, pkg); return; }
        ZNet.instance.GetPeer(uid)?.m_rpc.Invoke(method, pkg);
    }

    /// <summary>
    /// Falls back to "host" or to the uid as text when no name can be found.
    /// </summary>
    static string PlayerName(long uid)
    {
        if (uid == ZNet.GetUID()) return Game.instance?.GetPlayerProfile()?.GetName() ?? "host";
        return ZNet.instance.GetPeer(uid)?.m_playerName ?? uid.ToString();
    }

    /// <summary>
    /// The player's platform id: the local user's own id for the host,
    /// the normalized host name of the socket for everyone else.
    /// </summary>
    static string AccountId(long uid)
    {
        // Remote ids are normalized through Protocol.NormalizeId; the host's own id is taken as it
        // is.
        if (uid == ZNet.GetUID()) return Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();
        return Protocol.NormalizeId(ZNet.instance.GetPeer(uid)?.m_socket.GetHostName());
    }

    static bool IsAdmin(long uid)
    {
        // The host is always an admin; a remote player is one when the admin list has its socket's
        // host name.
        if (uid == ZNet.GetUID()) return true;
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
    }

    /// <summary>
    /// Uses the stored peer record when registered, otherwise looks the player up live.
    /// </summary>
    string DescribePeer(long uid)
        => _peers.TryGetValue(uid, out var peer)
            ? $"{peer.Name} ({peer.Id})"
            : $"{PlayerName(uid)} ({AccountId(uid)})";

    /// <summary>
    /// Only writes when something changed since the last save.
    /// </summary>
    public void Save()
    {
        // File layout: magic string, FileVersion, then a compressed block of map size, explored
        // bytes, pin count and pins; TryLoad reads the same order, so a layout change needs a
        // version bump there too.
        if (!_dirty) return;
        try
        {
            var inner = new ZPackage();
            inner.Write(Protocol.MapSize);
            var data = new byte[Protocol.ExploredBytes];
            Buffer.BlockCopy(_explored, 0, data, 0, data.Length);
            inner.Write(data);
            inner.Write(_pins.Count);
            foreach (var pin in _pins.Values) pin.Write(inner);

            var outer = new ZPackage();
            outer.Write(FileMagic);
            outer.Write(FileVersion);
            outer.WriteCompressed(inner);
            byte[] bytes = outer.GetArray();

            string path = MainPath();
            WriteFile(path, bytes);
            // Cleared only after the main write succeeds, so a failed write is retried on the next
            // Save; a failed backup write leaves it cleared.
            _dirty = false;
            Plugin.Log.LogInfo($"Saved shared map ({_pins.Count} public markers) to {path}");

            // A second copy in the config folder; skipped when the main path already is that copy (cloud saves).
            string backup = BackupPath();
            if (!SamePath(backup, path))
            {
                try { WriteFile(backup, bytes); }
                catch (Exception e) { Plugin.Log.LogWarning($"Failed to write the shared map backup {backup}: {e.Message}"); }
            }

            // A save that got into the world's folder no longer has a reason to live next
            // to the world file.
            RetireLegacyFile(path);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Failed to save shared map: {e}");
        }
    }

    /// <summary>
    /// Writing to .tmp first keeps the existing file intact if the write fails; the previous file
    /// stays behind as .old.
    /// </summary>
    static void WriteFile(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        if (File.Exists(path)) File.Copy(path, path + ".old", true);
        File.Copy(tmp, path, true);
        File.Delete(tmp);
    }

    /// <summary>
    /// After a successful save, the old file next to the world file (and its
    /// .old copy) is renamed to .migrated.
    /// </summary>
    void RetireLegacyFile(string mainPath)
    {
        // The field is cleared before renaming, so a failed rename is not tried again in this
        // session.
        if (_legacyPath == null) return;
        string legacy = _legacyPath;
        _legacyPath = null;
        if (SamePath(legacy, mainPath)) return;

        foreach (string file in new[] { legacy, legacy + ".old" })
        {
            try
            {
                if (!File.Exists(file)) continue;
                string moved = file + ".migrated";
                if (File.Exists(moved)) File.Delete(moved);
                File.Move(file, moved);
                Plugin.Log.LogInfo($"Moved the shared map into the world folder; renamed the old file to {moved}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not rename the old shared map file {file}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Compares full paths without regard to case.
    /// </summary>
    static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries the main file, then the old file beside the world file (non-cloud only), then the
    /// backup; the first readable one wins, and an unreadable one is moved aside and the next is
    /// tried.
    /// </summary>
    void Load()
    {
        string main = MainPath();
        var paths = new List<string> { main };
        if (FileSourceHelper.IsNotCloud(_world.m_fileSource)) paths.Add(LegacyPath());
        paths.Add(BackupPath());
        // Removes repeats, e.g. for cloud saves where the main and backup paths are the same.
        paths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        bool loadedMain = false;
        bool loaded = false;
        foreach (string path in paths)
        {
            if (!File.Exists(path)) continue;
            if (!TryLoad(path)) continue;
            loaded = true;
            if (!SamePath(path, main))
            {
                // Loaded from elsewhere: the next successful save puts the map in the
                // main path and retires the original file beside the world file.
                _dirty = true;
                if (SamePath(path, LegacyPath())) _legacyPath = path;
                Plugin.Log.LogInfo($"Loaded the shared map from {path}; it will be saved to {main}.");
            }
            else
            {
                loadedMain = true;
                // Loaded from the main file: if no backup exists yet, the state is marked dirty so
                // the next Save creates one.
                if (File.Exists(BackupPath())) break;   // backup exists; no rewrite needed
                _dirty = true;                          // write a backup copy on the next save
            }
            break;
        }
        if (!loaded) Plugin.Log.LogInfo($"No shared map saved yet ({main}); starting empty.");
        // Cleanup runs even when nothing could be loaded.
        CleanUp(paths, loadedMain);
    }

    /// <summary>
    /// .migrated files from the old layout are not used once the save loads from the main path;
    /// .broken-* copies pile up with every failed load, so only the newest are kept.
    /// </summary>
    static void CleanUp(List<string> paths, bool loadedFromMain)
    {
        foreach (string path in paths)
        {
            // .migrated copies are deleted only once the map has loaded from the main path.
            if (loadedFromMain)
                foreach (string file in new[] { path + ".migrated", path + ".old.migrated" })
                    DeleteFile(file, "the shared map now loads from the world folder");
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                string fileStart = Path.GetFileName(path) + ".broken-";
                var brokenFiles = Directory.GetFiles(dir).Where(file =>
                    Path.GetFileName(file).StartsWith(fileStart, StringComparison.OrdinalIgnoreCase)).ToList();
                // The yyyyMMdd-HHmmss suffix sorts by time under ordinal order, so descending puts
                // the newest first; with four broken copies the two oldest are deleted.
                var extra = brokenFiles
                    .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                    .Skip(KeepBrokenFiles)
                    .ToList();
                foreach (string file in extra)
                    DeleteFile(file, $"keeping the {KeepBrokenFiles} newest unreadable copies");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Shared map cleanup failed for {path}: {e.Message}"); }
        }
    }

    static void DeleteFile(string file, string reason)
    {
        try
        {
            if (!File.Exists(file)) return;
            File.Delete(file);
            Plugin.Log.LogInfo($"Deleted {file} ({reason}).");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not delete {file}: {e.Message}"); }
    }

    /// <summary>
    /// Accepts file versions 1 and 2; any failure moves the file aside and leaves the state empty
    /// so the next candidate starts clean.
    /// </summary>
    bool TryLoad(string path)
    {
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(path));
            if (pkg.ReadString() != FileMagic) throw new InvalidDataException("not a MELVINEX SharedMap file");
            int version = pkg.ReadInt();
            if (version is < 1 or > FileVersion) throw new InvalidDataException($"unsupported file version {version}");

            var inner = pkg.ReadCompressedPackage();
            int size = inner.ReadInt();
            if (size != Protocol.MapSize) throw new InvalidDataException($"map size {size}, expected {Protocol.MapSize}");
            byte[] data = inner.ReadByteArray();
            // Copies at most ExploredBytes; shorter data leaves the remaining words zero, since a
            // failed load clears the array.
            Buffer.BlockCopy(data, 0, _explored, 0, Math.Min(data.Length, Protocol.ExploredBytes));

            int count = inner.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var pin = version == 1 ? ReadV1Pin(inner) : PinOp.Read(inner);
                // Stored pins are forced to Upsert, whatever kind was read from the file.
                pin.Kind = PinOpKind.Upsert;
                _pins[pin.Key] = pin;
            }
            if (version == 1) _dirty = true;   // the next save writes the current format

            int set = 0;
            foreach (int word in _explored)
                for (int bits = word; bits != 0; bits &= bits - 1) set++;
            Plugin.Log.LogInfo($"Loaded shared map (file v{version}) from {path}: {set} explored pixels, {_pins.Count} public markers.");
            return true;
        }
        catch (Exception e)
        {
            // Keep the unreadable file aside rather than losing it.
            string moved = $"{path}.broken-{DateTime.Now:yyyyMMdd-HHmmss}";
            Plugin.Log.LogError($"Failed to load {path} ({e.Message}); moved it to {moved}.");
            try { File.Move(path, moved); }
            catch (Exception m) { Plugin.Log.LogError($"Could not move it: {m.Message}"); }

            // Undoes a partly read file so nothing from it mixes with the next candidate or gets
            // saved.
            Array.Clear(_explored, 0, _explored.Length);
            _pins.Clear();
            _dirty = false;
            return false;
        }
    }

    /// <summary>A pin in file version 1: no owner id yet.</summary>
    static PinOp ReadV1Pin(ZPackage pkg)
    {
        // The leading bool is read and discarded; the field order must stay exactly as the
        // version-1 layout wrote it.
        pkg.ReadBool();
        return new PinOp
        {
            Type = pkg.ReadInt(), Pos = pkg.ReadVector3(), Name = pkg.ReadString(),
            Checked = pkg.ReadBool(), Author = pkg.ReadString(), OwnerName = pkg.ReadString(),
        };
    }
}
