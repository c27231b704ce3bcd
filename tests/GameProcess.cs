/*
 * Starts the stand-in game as the README does, in a game folder of its own with the mod in
 * BepInEx/plugins, and talks to it through its standard input and output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

internal sealed class GameProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    private int _cursor;

    public GameProcess(string dir, string args)
    {
        Dir = dir;
        ProcessStartInfo start = new("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" --dir \"{dir}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) => { lock (_lines) { if (e.Data != null) _lines.Add(e.Data); } };
        _process.ErrorDataReceived += (_, e) => { lock (_lines) { if (e.Data != null) _lines.Add(e.Data); } };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Dir { get; }

    public string Config => Path.Combine(Dir, "BepInEx", "config", "melvinex.sharedmap.cfg");

    /// <summary>A new game folder with the mod in BepInEx/plugins (or without it), and the settings file's text if given.</summary>
    public static string NewDir(bool withMod = true, string settings = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "sharedmap-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        if (settings != null)
        {
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "melvinex.sharedmap.cfg"), settings);
        }
        if (withMod)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "MELVINEX.SharedMap.dll"), Path.Combine(dir, "BepInEx", "plugins", "MELVINEX.SharedMap.dll"));
        }
        return dir;
    }

    public static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A dedicated server that listens.</summary>
    public static GameProcess Server(int port, string dir = null)
    {
        GameProcess server = new(dir ?? NewDir(), $"--dedicated --world Midgard --port {port}");
        server.WaitFor("Hosting world");
        return server;
    }

    /// <summary>A player who has finished the sync.</summary>
    public static GameProcess Client(int port, string name, string id)
    {
        GameProcess client = new(NewDir(), $"--connect 127.0.0.1:{port} --name {name} --id {id}");
        client.WaitFor("Shared map sync complete");
        return client;
    }

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    /// <summary>The next line after the last one found that contains text.</summary>
    public string WaitFor(string text, double seconds = 20)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            lock (_lines)
            {
                int found = _lines.FindIndex(_cursor, l => l.Contains(text));
                if (found >= 0)
                {
                    _cursor = found + 1;
                    return _lines[found];
                }
            }
            Thread.Sleep(50);
        }
        Assert.Fail($"no line with \"{text}\" within {seconds} s; output:\n{Output}");
        return null;
    }

    public string Output
    {
        get { lock (_lines) { return string.Join("\n", _lines); } }
    }

    /// <summary>Sends the command and returns its answer, the next line that starts with prefix.</summary>
    public string Ask(string command, string prefix)
    {
        Send(command);
        return WaitFor(prefix);
    }

    /// <summary>Asks again until the answer holds want, or fails.</summary>
    public string AskUntil(string command, string prefix, string want, double seconds = 15)
    {
        string answer = Until(() => Ask(command, prefix), a => a.Contains(want), seconds);
        Assert.Contains(want, answer);
        return answer;
    }

    /// <summary>The map's pins, one line each.</summary>
    public List<string> Pins()
    {
        Send("pins");
        WaitFor("pin(s)");
        lock (_lines)
        {
            return _lines.Take(_cursor - 1).Reverse().TakeWhile(l => l.StartsWith("pin (")).Reverse().ToList();
        }
    }

    /// <summary>Asks for the pins again until done holds for them, or fails.</summary>
    public List<string> PinsUntil(Func<List<string>, bool> done, double seconds = 15)
    {
        List<string> pins = Until(Pins, done, seconds);
        Assert.True(done(pins), string.Join("\n", pins));
        return pins;
    }

    /// <summary>Asks every quarter second until done holds or the time is up; the last answer.</summary>
    private static T Until<T>(Func<T> ask, Func<T, bool> done, double seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        T answer = ask();
        while (!done(answer) && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(250);
            answer = ask();
        }
        return answer;
    }

    public void Quit()
    {
        if (!_process.HasExited)
        {
            Send("quit");
        }
        if (!_process.WaitForExit(15000))
        {
            _process.Kill(true);
        }
    }

    public void Dispose() => Quit();
}

/// <summary>A dedicated server with players A (id 111) and B (id 222) who have finished the sync.</summary>
internal sealed class Session : IDisposable
{
    public readonly int Port = GameProcess.FreePort();
    public readonly GameProcess Server, A, B;

    public Session(string dir = null)
    {
        Server = GameProcess.Server(Port, dir);
        A = GameProcess.Client(Port, "A", "111");
        B = GameProcess.Client(Port, "B", "222");
    }

    public void Dispose()
    {
        B.Dispose();
        A.Dispose();
        Server.Dispose();
    }
}
