/*
 * One test a job of the mod (shared/JOBS.md), each through the plugin as the stand-in game loads
 * it: a dedicated server and players started as the README says, driven by their commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Each test runs game processes through GameProcess, mostly a Session of a dedicated server plus
/// players A and B that have finished the sync. It drives them with console commands and checks the
/// lines they print, the pins they list and the files they write. WaitFor only searches past its
/// last match, so expected lines must be awaited in the order a process prints them. Sharing
/// between processes arrives later, so tests poll with AskUntil or PinsUntil for up to 15 seconds.
/// To check that something has not arrived, a test sleeps a fixed time instead. Disposing a process
/// sends quit and kills it if it has not exited within 15 seconds.
/// </summary>
public class JobTests
{
    /// <summary>PublicMarkerColor's default, as the stand-in prints it.</summary>
    private const string PublicColor = "color RGBA(1, 0.85, 0.55, 1)";

    /// <summary>
    /// Both server runs share one folder and port, so the second run reads the settings file the
    /// first run wrote, after the test has edited it.
    /// </summary>
    [Fact]
    public void LoadsTheModAndItsSettings()
    {
        int port = GameProcess.FreePort();
        string dir = GameProcess.NewDir();
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            // The fresh folder holds no map, so the server reports none; the line must come after
            // "Hosting world", because WaitFor searches on from there.
            server.WaitFor("No shared map saved yet");
            string config = File.ReadAllText(server.Config);
            // Every default the mod writes, plus the range note on MaxMessagesPerTick, must appear
            // in the file.
            foreach (string line in new[]
            {
                "ShareExploration = true", "SharePins = true", "ForcePublicPosition = false", "DuplicateRadius = 20",
                "ShowSharedMap = true", "PrivateMarkerKey = LeftControl", "PublishMarkerKey = LeftShift", "PublicMarkerColor = FFD98CFF",
                "SendInterval = 0.25", "MaxMessagesPerTick = 4", "MaxSendQueueBytes = 5120", "# Acceptable value range: From 1 to 64",
            })
            {
                Assert.Contains(line, config);
            }
        }
        string cfg = Path.Combine(dir, "BepInEx", "config", "melvinex.sharedmap.cfg");
        // Turns exploration sharing off and sets MaxMessagesPerTick to 1000, which is above the 1
        // to 64 range.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("ShareExploration = true", "ShareExploration = false").Replace("MaxMessagesPerTick = 4", "MaxMessagesPerTick = 1000"));
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            using GameProcess client = new(GameProcess.NewDir(), $"--connect 127.0.0.1:{port} --name A --id 111");
            // The client learns the server's ShareExploration setting in the handshake, so it
            // reports False.
            client.WaitFor("Server shares exploration: False");
            // The out-of-range 1000 is clamped to the top of the range and written back to the
            // file.
            Assert.Contains("MaxMessagesPerTick = 64", File.ReadAllText(cfg));
        }
    }

    [Fact]
    public void JoinsAndSyncs()
    {
        using Session session = new();
        (GameProcess server, GameProcess a, GameProcess b) = (session.Server, session.A, session.B);
        // A's log keeps the handshake line, which shows both sharing switches at their default of
        // true.
        Assert.Contains("Server shares exploration: True, markers: True", a.Output);
        server.Send("players");
        // Players are listed with the names and ids given on the client command lines, A before B.
        server.WaitFor("player A id 111");
        server.WaitFor("player B id 222");
    }

    [Fact]
    public void TurnsSharingOffWhenTheServerHasNoMod()
    {
        int port = GameProcess.FreePort();
        using GameProcess server = GameProcess.Server(port, GameProcess.NewDir(withMod: false));
        // The clock starts before the client exists, so the measured time covers the client's
        // whole wait for an answer.
        Stopwatch clock = Stopwatch.StartNew();
        using GameProcess client = new(GameProcess.NewDir(), $"--connect 127.0.0.1:{port} --name A --id 111");
        // The timeout is longer than WaitFor's default of 20 seconds, because the client gives up
        // only after about a minute.
        client.WaitFor("Server did not answer", 75);
        // The client must not give up before 58 seconds or after 75.
        Assert.InRange(clock.Elapsed.TotalSeconds, 58, 75);
    }

    [Fact]
    public void SharesExploration()
    {
        using Session session = new();
        (GameProcess server, GameProcess a, GameProcess b) = (session.Server, session.A, session.B);
        // A explores around point 0 0; the checks at 90 0 and 130 0 show the third number works as
        // a radius of 100.
        a.Send("explore 0 0 100");
        // B polls until the point shows the values of a point explored only by another player.
        b.AskUntil("explored 0 0", "explored 0 0:", "True red 1 green 0");
        // 130 lies outside the radius of 100, so the point stays unexplored.
        Assert.Contains("False", b.Ask("explored 0 130", "explored 0 130:"));
        using GameProcess c = GameProcess.Client(session.Port, "C", "333");
        // C joins after A explored, so C must get the area during its own sync; Client has already
        // waited for that, so no polling is needed.
        Assert.Contains("True red 1 green 0", c.Ask("explored 90 0", "explored 90 0:"));
    }

    [Fact]
    public void ShowsAndHidesTheSharedLayer()
    {
        using Session session = new();
        (GameProcess server, GameProcess a, GameProcess b) = (session.Server, session.A, session.B);
        a.Send("explore 0 0 100");
        a.Send("pin 10 10 2 Iron");
        // Polls until both A's exploration and the fade value 1 are shown.
        b.AskUntil("explored 0 0", "explored 0 0:", "True red 1 green 0 fade 1");
        b.Ask("toggle Shared map", "Shared map: False");
        // Turning "Shared map" off leaves the fade at 1.
        Assert.EndsWith("fade 1", b.Ask("explored 0 0", "explored 0 0:"));

        b.Ask("toggle Server shared map", "Server shared map: False");
        b.Send("explore 1000 0 30");
        // With the server layer hidden, A's area reads as unexplored and the fade drops to 0.
        Assert.EndsWith("False red 1 green 1 fade 0", b.Ask("explored 0 0", "explored 0 0:"));
        // B's own exploration stays visible while the shared layer is hidden.
        Assert.Contains("True red 0", b.Ask("explored 1000 0", "explored 1000 0:"));
        Assert.DoesNotContain(b.Pins(), p => p.Contains("Iron"));
        // The hidden state is saved as ShowSharedMap = false in B's own settings file.
        Assert.Contains("ShowSharedMap = false", File.ReadAllText(b.Config));

        a.Send("explore -500 0 50");
        // A explores while B's layer is hidden; the pause lets that data reach B before the layer
        // comes back.
        System.Threading.Thread.Sleep(4000);
        b.Ask("toggle Server shared map", "Server shared map: True");
        // The area explored while the layer was hidden shows up, and so does the earlier area and
        // A's pin.
        Assert.Contains("True red 1 green 0", b.Ask("explored -500 0", "explored -500 0:"));
        Assert.Contains("True red 1 green 0", b.Ask("explored 0 0", "explored 0 0:"));
        Assert.Contains(b.Pins(), p => p.Contains("\"Iron\""));
    }

    [Fact]
    public void PublishesMarkers()
    {
        using Session session = new();
        (GameProcess server, GameProcess a, GameProcess b) = (session.Server, session.A, session.B);
        // Icon 2 with no key held makes a public marker.
        a.Send("pin 10 10 2 Iron");
        // LeftControl is the default PrivateMarkerKey, so Secret is placed while it is held and
        // stays with A.
        a.Send("hold LeftControl");
        a.Send("pin 50 50 1 Secret");
        a.Send("release LeftControl");
        a.Send("pin 90 90 Boss Troll");
        b.PinsUntil(pins => pins.Any(p => p.Contains("\"Iron\"")));
        // Only Iron reaches B: neither Secret nor the Boss-type Troll is shared.
        string iron = Assert.Single(b.Pins());
        Assert.Contains("Icon2", iron);
        // Public markers take PublicMarkerColor's default color.
        Assert.EndsWith(PublicColor, iron);

        // LeftShift is the default PublishMarkerKey; clicking A's private Secret with it held
        // publishes that marker.
        a.Send("hold LeftShift");
        a.Send("click 50 50");
        a.Send("release LeftShift");
        System.Threading.Thread.Sleep(2000);
        // Takes each pin's name from between the first pair of quotes and sorts the names, so the
        // order of the pin lines does not matter.
        Assert.Equal(new[] { "Iron", "Secret" }, b.Pins().Select(p => p.Split('"')[1]).OrderBy(n => n));
    }

    [Fact]
    public void RefusesDuplicateMarkers()
    {
        using Session session = new();
        (GameProcess server, GameProcess a, GameProcess b) = (session.Server, session.A, session.B);
        a.Send("pin 10 10 2 Iron");
        b.PinsUntil(pins => pins.Any(p => p.Contains("Iron")));
        // The new pin lies 5 metres from Iron (3-4-5), well within the default DuplicateRadius of
        // 20. It has the same icon and a name that differs only in case, so it counts as a
        // duplicate.
        b.Send("pin 14 13 2 iron");
        b.WaitFor("[Center] A public marker \"iron\" with the same icon already exists nearby; yours was removed.");
        server.WaitFor("Duplicate marker removed: \"iron\"");
        // B's copy has been removed, so only A's Iron is left.
        Assert.Single(b.Pins());
    }

    [Fact]
    public void CrossesOutMarkersForEveryone()
    {
        using Session session = new();
        (GameProcess server, GameProcess a, GameProcess b) = (session.Server, session.A, session.B);
        a.Send("pin 10 10 2 Iron");
        // Waits until B holds the marker unchecked, so that the click finds it.
        b.PinsUntil(pins => pins.Any(p => p.Contains("Iron\" checked False")));
        // A click 1 metre off the marker checks it, and the checked state travels back to A.
        b.Send("click 11 10");
        a.PinsUntil(pins => pins.Any(p => p.Contains("Iron\" checked True")));
    }

    [Fact]
    public void LetsOnlyOwnersAndAdminsDeleteMarkers()
    {
        string dir = GameProcess.NewDir();
        // The server's admin list holds 333, so player C is an admin.
        File.WriteAllText(Path.Combine(dir, "adminlist.txt"), "333\n");
        using Session session = new(dir);
        (GameProcess server, GameProcess a, GameProcess b) = (session.Server, session.A, session.B);
        using GameProcess c = GameProcess.Client(session.Port, "C", "333");
        a.Send("pin 10 10 2 Iron");
        a.Send("pin -40 -40 1 Cave");
        // Waits until the later pin has reached C, so both markers exist before anyone deletes
        // one.
        c.PinsUntil(pins => pins.Any(p => p.Contains("Cave")));

        b.Send("remove 10 10");
        b.WaitFor("[Center] Only A or an admin can delete this marker.");
        // B is not A and not an admin, so the next line containing "removed" reads "not removed".
        Assert.Equal("not removed", b.WaitFor("removed"));
        // C is an admin, so C may delete A's marker; the server log marks the deletion as an
        // admin's.
        c.Ask("remove 10 10", "removed");
        server.WaitFor("Marker deleted by C (admin): \"Iron\"");
        // A owns Cave and may delete it.
        a.Ask("remove -40 -40", "removed");
        server.WaitFor("Marker deleted by A: \"Cave\"");
        // Both deletions reach every player, so both maps end empty.
        b.PinsUntil(pins => pins.Count == 0);
        a.PinsUntil(pins => pins.Count == 0);
    }

    [Fact]
    public void KeepsPublicMarkersOutOfOwnSaves()
    {
        using Session session = new();
        (GameProcess server, GameProcess a, GameProcess b) = (session.Server, session.A, session.B);
        a.Send("pin 10 10 2 Iron");
        a.Send("explore 0 0 100");
        b.Send("hold LeftControl");
        // A private marker of B's own, placed with LeftControl held.
        b.Send("pin 70 70 3 Mine");
        b.Send("release LeftControl");
        b.PinsUntil(pins => pins.Any(p => p.Contains("Iron")));
        foreach (string save in new[] { "profile", "table" })
        {
            b.Send(save);
            // For both the profile save and the table save, B writes its own private marker, and
            // the count shows that A's public Iron is left out.
            Assert.Contains("\"Mine\"", b.WaitFor("written ("));
            Assert.Equal("1 pin(s) written", b.WaitFor("pin(s) written"));
        }
        Assert.Equal(2, b.Pins().Count(p => p.Contains("save True")));

        // Waits until A's exploration has reached B, so the reset below acts on shared data.
        b.AskUntil("explored 0 0", "explored 0 0:", "green 0");
        b.Send("reset");
        // After B's reset, A's shared exploration still shows at 0 0.
        Assert.Contains("True red 1 green 0", b.Ask("explored 0 0", "explored 0 0:"));
    }

    [Fact]
    public void ForcesThePublicPosition()
    {
        int port = GameProcess.FreePort();
        using GameProcess server = GameProcess.Server(port, GameProcess.NewDir(settings: "[General]\nForcePublicPosition = true\n"));
        using GameProcess a = GameProcess.Client(port, "A", "111");
        using GameProcess vanilla = new(GameProcess.NewDir(withMod: false), $"--connect 127.0.0.1:{port} --name V --id 999");
        server.WaitFor("Connected: V");
        // A cannot turn visibility off: the toggle stays True and is marked locked.
        Assert.Equal("Visible on map: True (locked)", a.Ask("toggle Visible on map", "Visible on map:"));
        server.AskUntil("players", "player A", "visible True");
        server.AskUntil("players", "player V", "visible True");
    }

    [Fact]
    public void KeepsTheServersMap()
    {
        int port = GameProcess.FreePort();
        string dir = GameProcess.NewDir();
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            using GameProcess a = GameProcess.Client(port, "A", "111");
            a.Send("pin 10 10 2 Iron");
            a.Send("explore 0 0 100");
            // Gives the pin and the exploration time to reach the server before it saves.
            System.Threading.Thread.Sleep(3000);
            server.Send("save");
            server.WaitFor("Saved shared map (1 public markers)");
            // The map is saved into the world's folder.
            Assert.True(File.Exists(Path.Combine(dir, "worlds_local", "Midgard", "melvinex.sharedmap")));
            // One backup copy goes into the mod's config folder.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "BepInEx", "config", "MELVINEX.SharedMap")));
        }
        using (GameProcess server = GameProcess.Server(port, dir))
        {
            // The second run reads the map saved by the first run.
            server.WaitFor("Loaded shared map (file v2)");
            using GameProcess b = GameProcess.Client(port, "B", "222");
            Assert.Contains("True", b.Ask("explored 0 0", "explored 0 0:"));
            b.PinsUntil(pins => pins.Any(p => p.Contains("Iron")));
            b.Send("remove 10 10");
            // Ownership is saved too: after the restart B still may not delete A's marker.
            b.WaitFor("Only A or an admin can delete this marker.");
        }
    }
}
