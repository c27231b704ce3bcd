/*
 * The rules the jobs rest on, through the plugin as the stand-in game loads it: the server's save
 * file, the handshake and the traffic limits. Odd peers and old save files are made by the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MELVINEX.SharedMap;
using Xunit;

/// <summary>
/// Each test builds a game folder, often through NewWorld, which gives world Midgard uid 42. It
/// writes the save files the case needs, runs a real server, and checks its log lines and the files
/// it leaves. Where exact traffic matters, FakePeer connections stand in for a client or for the
/// server, and the test checks which messages arrive and when.
/// </summary>
public class RuleTests
{
    private static string MainFile(string dir) => Path.Combine(dir, "worlds_local", "Midgard", "melvinex.sharedmap");
    private static string OldFile(string dir) => Path.Combine(dir, "worlds_local", "Midgard.txcsharedmap");
    /// <summary>
    /// The backup name carries the world name and NewWorld's uid 42.
    /// </summary>
    private static string Backup(string dir) => Path.Combine(dir, "BepInEx", "config", "MELVINEX.SharedMap", "Midgard_42.txcsharedmap");

    /// <summary>A game folder whose world Midgard has uid 42 (and the given file source).</summary>
    private static string NewWorld(string settings = null, string source = "Local")
    {
        string dir = GameProcess.NewDir(settings: settings);
        Directory.CreateDirectory(Path.Combine(dir, "worlds_local"));
        // The world file holds the uid, then the file source that decides where the map is kept.
        File.WriteAllText(Path.Combine(dir, "worlds_local", "Midgard.fwl"), $"42\n{source}\n");
        return dir;
    }

    [Fact]
    public void LoadsTheMainFileThenTheOldOneThenTheBackup()
    {
        int port = GameProcess.FreePort();
        string dir = NewWorld();
        // There is no main file yet, so the old file is found before the backup.
        FakePeer.WriteMap(OldFile(dir), 2, new[] { 5 }, FakePeer.Pin("Old", 10, 10));
        FakePeer.WriteMap(Backup(dir), 2, new[] { 5 }, FakePeer.Pin("Backup", 10, 10));
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            server.WaitFor($"Loaded shared map (file v2) from {OldFile(dir)}");
            server.Send("save");
            server.WaitFor($"Saved shared map (1 public markers) to {MainFile(dir)}");
            // After the first save to the main file, the old file is renamed with a .migrated
            // ending.
            server.WaitFor("renamed the old file");
            Assert.True(File.Exists(OldFile(dir) + ".migrated") && !File.Exists(OldFile(dir)));
        }
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            server.WaitFor($"Loaded shared map (file v2) from {MainFile(dir)}");
            // On the next start, the main file is read and the leftover .migrated file is deleted.
            server.WaitFor($"Deleted {OldFile(dir)}.migrated");
            server.Ask("save", "World saved");
            // Nothing has changed since loading, so a world save writes no shared map.
            Assert.DoesNotContain("Saved shared map", server.Output);
        }

        File.WriteAllText(MainFile(dir), "not a map");
        foreach (string day in new[] { "01", "02", "03" })
        {
            // Three leftover broken copies, dated the 1st, 2nd and 3rd.
            File.WriteAllText($"{MainFile(dir)}.broken-202001{day}-000000", "");
        }
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            server.WaitFor($"Failed to load {MainFile(dir)}");
            // The unreadable main file makes the server fall back to the backup, because the old
            // file is gone.
            server.WaitFor($"Loaded shared map (file v2) from {Backup(dir)}");
            server.WaitFor($"Deleted {MainFile(dir)}.broken-20200101-000000");
            string[] broken = Directory.GetFiles(Path.GetDirectoryName(MainFile(dir)), "*.broken-*").Order().ToArray();
            Assert.Equal(2, broken.Length);
            // Two copies remain and the earliest is dated the 3rd, so the copies from the 1st and
            // the 2nd are gone.
            Assert.EndsWith(".broken-20200103-000000", broken[0]);
        }
    }

    [Fact]
    public void RewritesVersion1FilesAndDropsStoredDuplicates()
    {
        int port = GameProcess.FreePort();
        string dir = NewWorld();
        FakePeer.WriteMap(Backup(dir), 2, new[] { 5 });
        // A version 1 file with two Iron pins 190 m apart; they are too far apart to count as
        // duplicates.
        FakePeer.WriteMap(MainFile(dir), 1, new[] { 5, 6 }, FakePeer.Pin("Iron", 10, 10), FakePeer.Pin("Iron", 200, 10));
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            server.WaitFor("(file v1)");
            server.Ask("save", "Saved shared map (2 public markers)");
        }
        ZPackage saved = new(File.ReadAllBytes(MainFile(dir)));
        // The save starts with its tag string, followed by format version 2.
        Assert.Equal(("MELVINEXSharedMap", 2), (saved.ReadString(), saved.ReadInt()));

        // "iron " lies 4 m from Iron and differs only in case and a trailing space, so it is
        // dropped on load; the Iron at 200 m stays.
        FakePeer.WriteMap(MainFile(dir), 2, new[] { 5 }, FakePeer.Pin("Iron", 10, 10), FakePeer.Pin("iron ", 14, 10), FakePeer.Pin("Iron", 200, 10));
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            server.WaitFor("Duplicate marker removed on load: \"iron \"");
            server.Ask("save", "Saved shared map (2 public markers)");
        }
    }

    [Fact]
    public void KeepsACloudWorldsMapInTheConfigFolder()
    {
        string dir = NewWorld(source: "Cloud");
        // For a cloud world the old file beside the world files is ignored; the map is looked for
        // only at the backup path.
        FakePeer.WriteMap(OldFile(dir), 2, new[] { 5 }, FakePeer.Pin("Old", 10, 10));
        using GameProcess server = GameProcess.Server(GameProcess.FreePort(), dir);
        server.WaitFor($"No shared map saved yet ({Backup(dir)})");
    }

    [Fact]
    public void GivesAClientOfAnotherVersionOnlyTheWelcome()
    {
        int port = GameProcess.FreePort();
        using GameProcess server = GameProcess.Server(port);
        server.WaitFor("No shared map saved yet");
        using FakePeer old = FakePeer.Join(port, 7);
        using FakePeer current = FakePeer.Join(port, 8);
        old.Pump(5, until: 3);
        current.Pump(5, until: 3);
        // Only the old peer announces protocol v1; the current peer sends nothing more here.
        old.Invoke(Protocol.Hello, FakePeer.Package(1));
        old.Pump(2);
        server.WaitFor("runs protocol v1, server runs v2: not syncing this player.");
        using GameProcess a = GameProcess.Client(port, "A", "111");
        a.Send("explore 0 0 100");
        a.Send("pin 10 10 2 Iron");
        old.Pump(5);
        current.Pump(1);
        // The old peer only ever receives the welcome sequence, then one more Welcome after its
        // Hello, and none of A's pins or exploration.
        Assert.Equal(new[] { "Welcome", "PinList", "SyncDone", "Welcome" }, old.Methods);
        Assert.Contains("ServerPins", current.Methods);
        Assert.Contains("ServerExplored", current.Methods);
    }

    [Fact]
    public void ClientRefusesAnotherVersionOrMapSize()
    {
        // Two cases: a newer protocol version, and a map size that is not the client's.
        foreach ((int version, int size, string warning) in new[] { (3, 2048, "protocol v3, this client v2"), (2, 1024, "Server map size 1024") })
        {
            int port = GameProcess.FreePort();
            // The test itself listens on the port and plays the server's side for one client.
            TcpListener listener = new(IPAddress.Loopback, port);
            listener.Start();
            using GameProcess client = new(GameProcess.NewDir(), $"--connect 127.0.0.1:{port} --name A --id 111");
            using FakePeer server = new(listener.AcceptSocket(), 99, Protocol.Hello);
            listener.Stop();
            server.Pump(10, until: 1);
            // The Welcome carries the case's version and map size.
            server.Invoke(Protocol.Welcome, FakePeer.Package(version, size, true, true, false, "Steam_111", false, 20f));
            server.Invoke(Protocol.SyncDone, FakePeer.Package(0));
            server.Pump(2);
            client.WaitFor(warning);
            // Either mismatch stops the client from finishing the sync.
            Assert.DoesNotContain("Shared map sync complete", client.Output);
        }
    }

    [Fact]
    public void SendsAtMostMaxMessagesPerFlushSyncFirstThenMarkersThenExploration()
    {
        int port = GameProcess.FreePort();
        // Flushes once a second, with at most two messages each.
        string dir = NewWorld("[Network]\nSendInterval = 1\nMaxMessagesPerTick = 2\n");
        // One explored pixel in each of the first three bands, plus one public marker.
        FakePeer.WriteMap(MainFile(dir), 2, new[] { 0, Protocol.BandPixels, 2 * Protocol.BandPixels }, FakePeer.Pin("Iron", 10, 10));
        using GameProcess server = GameProcess.Server(port, dir);
        server.WaitFor("Loaded shared map");
        using FakePeer first = FakePeer.Join(port, 2);
        first.Pump(10, until: 6);
        using FakePeer second = FakePeer.Join(port, 3);
        second.Pump(5, until: 1);
        // The first peer shares new data while the second is still syncing.
        first.Send(Protocol.ClientExplored, 3 * Protocol.BandPixels);
        first.Send(Protocol.ClientPins, FakePeer.Pin("Copper", 500, 500));
        second.Pump(15, until: 8);

        // The second peer's sync finishes before the new marker, and the marker comes before the
        // new exploration.
        Assert.Equal(new[] { "Welcome", "Band", "Band", "Band", "PinList", "SyncDone", "ServerPins", "ServerExplored" }, second.Methods);
        for (int i = 1; i + 2 < second.Received.Count; i++)
        {
            // Any three messages in a row, from index 1 on, span more than 0.6 s, so no flush
            // sends more than two.
            Assert.True(second.Received[i + 2].Time - second.Received[i].Time > 0.6, $"three messages within one flush from {i}");
        }
    }

    [Fact]
    public void HoldsTrafficWhileTheSendQueueIsFull()
    {
        int port = GameProcess.FreePort();
        // A send queue limit of 1024 bytes, with up to 64 messages allowed per flush.
        string dir = NewWorld("[Network]\nSendInterval = 1\nMaxMessagesPerTick = 64\nMaxSendQueueBytes = 1024\n");
        Random random = new(7);
        // A fixed seed fills about half the pixels of three bands, so the bands come out the same
        // on every run.
        FakePeer.WriteMap(MainFile(dir), 2, Enumerable.Range(0, 3 * Protocol.BandPixels).Where(_ => random.Next(2) == 0));
        using GameProcess server = GameProcess.Server(port, dir);
        server.WaitFor("Loaded shared map");
        using FakePeer peer = FakePeer.Join(port, 2);
        peer.Pump(15, until: 6);

        Assert.Equal(new[] { "Welcome", "Band", "Band", "Band", "PinList", "SyncDone" }, peer.Methods);
        // Each Band arrives in a later flush than the one before, although the message limit would
        // allow all three at once.
        Assert.True(peer.Received[2].Time - peer.Received[1].Time > 0.6 && peer.Received[3].Time - peer.Received[2].Time > 0.6);
    }

    [Fact]
    public void DropsAPeerThatHasGone()
    {
        int port = GameProcess.FreePort();
        using GameProcess server = GameProcess.Server(port);
        using GameProcess b = GameProcess.Client(port, "B", "222");
        using (FakePeer gone = FakePeer.Join(port, 5))
        {
            // The peer with id 5 finishes part of its sync and then disconnects.
            gone.Pump(5, until: 3);
        }
        Thread.Sleep(1500);
        using FakePeer back = FakePeer.Join(port, 5, version: null);
        // This pin is sent before any Hello, so B must never see Ghost.
        back.Send(Protocol.ClientPins, FakePeer.Pin("Ghost", 30, 30));
        back.Pump(3);
        back.Invoke(Protocol.Hello, FakePeer.Package(Protocol.Version));
        back.Send(Protocol.ClientPins, FakePeer.Pin("Real", 60, 60));
        back.Pump(1);
        // Polls until B has a pin, then checks that Ghost is not among B's pins.
        Assert.DoesNotContain(b.PinsUntil(pins => pins.Count > 0), p => p.Contains("Ghost"));
    }
}
