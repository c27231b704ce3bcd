/*
 * The stand-in game's entry point (host program): it plays the game's part for the mod. It loads
 * the plugins from DIR/BepInEx/plugins as BepInEx does, starts a dedicated server, a listen server
 * or a client over loopback TCP, runs frames and takes the player's actions as commands on
 * standard input, one a line, between frames.
 *
 *   dotnet Game.dll --dir DIR (--dedicated | --server | --connect HOST:PORT)
 *                   [--name NAME] [--id DIGITS] [--world NAME] [--port N]
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Runner
{
    private const float FrameSeconds = 0.02f;

    private static readonly ConcurrentQueue<string> Commands = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static float _waitUntil;
    private static bool _quit;
    /// <summary>Keys to press on the next frame (the Enter after typing a pin's name).</summary>
    private static readonly List<KeyCode> NextFrameKeys = new();

    public static int Main(string[] args)
    {
        Dictionary<string, string> options = new();
        for (int i = 0; i < args.Length; i++)
        {
            bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            options[args[i]] = hasValue ? args[++i] : "";
        }
        if (!options.TryGetValue("--dir", out string dir) || !(options.ContainsKey("--dedicated") || options.ContainsKey("--server") || options.ContainsKey("--connect")))
        {
            Console.Error.WriteLine("usage: Game --dir DIR (--dedicated | --server | --connect HOST:PORT) [--name NAME] [--id DIGITS] [--world NAME] [--port N]");
            return 2;
        }
        Start(dir, options);
        Thread input = new(() =>
        {
            for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                Commands.Enqueue(line);
            }
            Commands.Enqueue("quit");
        }) { IsBackground = true };
        input.Start();
        while (!_quit)
        {
            Frame();
            Thread.Sleep((int)(FrameSeconds * 1000));
        }
        Quit();
        return 0;
    }

    /// <summary>Loads the plugins, then starts the game the options ask for.</summary>
    private static void Start(string dir, IReadOnlyDictionary<string, string> options)
    {
        dir = Path.GetFullPath(dir);
        string name = options.GetValueOrDefault("--name") ?? "Player";
        string id = options.GetValueOrDefault("--id") ?? Random.Shared.Next(100000, 999999).ToString();
        Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
        World.Root = dir;
        PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = new PlatformUserID("Steam_" + id);
        LoadPlugins(Path.Combine(dir, "BepInEx", "plugins"));

        bool dedicated = options.ContainsKey("--dedicated");
        bool server = dedicated || options.ContainsKey("--server");
        ZNet znet = new(server, dedicated, name, id, Path.Combine(dir, "adminlist.txt"));
        if (server)
        {
            ZNet.World = World.Load(options.GetValueOrDefault("--world") ?? "World");
            int port = znet.Host(int.Parse(options.GetValueOrDefault("--port") ?? "2456"));
            Console.WriteLine($"Hosting world {ZNet.World.m_name} on 127.0.0.1:{port}");
        }
        else
        {
            string[] address = options["--connect"].Split(':');
            znet.Connect(address[0], int.Parse(address[1]));
        }
        if (!dedicated)
        {
            Game.instance = new Game(name);
            Player.m_localPlayer = new Player();
            new GameObject("Minimap").AddComponent<Minimap>();
        }
    }

    /// <summary>
    /// As BepInEx does: every public class in the folder's DLLs that derives from BaseUnityPlugin
    /// and has [BepInPlugin] is added to a GameObject of its own.
    /// </summary>
    private static void LoadPlugins(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }
        // Only DLLs directly in the folder are scanned, and plugins load in file order. BepInEx
        // also searches subfolders and sorts plugins by their declared dependencies.
        foreach (string file in Directory.GetFiles(folder, "*.dll"))
        {
            foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
            {
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() is { } info)
                {
                    Console.WriteLine($"Loading plugin {info.Name} {info.Version}");
                    // Each plugin gets a GameObject of its own here. The BepInEx chainloader adds
                    // every plugin component to one shared manager GameObject.
                    new GameObject(info.GUID).AddComponent(type);
                }
            }
        }
    }

    /// <summary>One frame: the commands that are due, the network, every MonoBehaviour's Update, then the send queues.</summary>
    private static void Frame()
    {
        Time.time = (float)Clock.Elapsed.TotalSeconds;
        ZInput.Pressed.UnionWith(NextFrameKeys);
        NextFrameKeys.Clear();
        // While a pin's name popup is open the player is typing, so the next command waits for Enter.
        while (!_quit && Time.time >= _waitUntil && Minimap.instance?.IsNaming != true && Commands.TryDequeue(out string command))
        {
            try
            {
                Execute(command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or InvalidOperationException)
            {
                Console.WriteLine($"Bad command '{command}': {e.Message}");
            }
        }
        ZNet.instance?.Update();
        foreach (MonoBehaviour behaviour in MonoBehaviour.Alive.ToArray())
        {
            behaviour.SendMessage("Update");
        }
        ZNet.instance?.Flush();
        ZInput.Pressed.Clear();
    }

    /// <summary>The game quits: ZNet goes first, then every MonoBehaviour's OnDestroy.</summary>
    private static void Quit()
    {
        _quit = true;
        ZNet.instance?.OnDestroy();
        // Only OnDestroy is sent on quit here. Unity first calls OnApplicationQuit and OnDisable
        // before destroying objects.
        foreach (MonoBehaviour behaviour in MonoBehaviour.Alive.ToArray())
        {
            behaviour.SendMessage("OnDestroy");
        }
        MonoBehaviour.Alive.Clear();
        (Minimap.instance, Player.m_localPlayer, Game.instance, ZNet.World) = (null, null, null, null);
    }

    private static void Execute(string[] words)
    {
        if (words.Length == 0)
        {
            return;
        }
        Minimap map = Minimap.instance;
        switch (words[0])
        {
            case "wait":
                _waitUntil = Time.time + Number(words[1]);
                break;
            case "hold":
                ZInput.Held.Add(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "release":
                ZInput.Held.Remove(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "press":
                ZInput.Pressed.Add(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "players":
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    Console.WriteLine($"player {peer.m_playerName} id {peer.m_socket.GetHostName()} visible {peer.m_publicRefPos}");
                }
                break;
            case "save":
                ZNet.instance.SaveWorld();
                break;
            case "quit":
                _quit = true;
                break;
            case "explore":
                map.Explore(At(words), Number(words[3]));
                break;
            case "explored":
                Color fog = map.FogAt(At(words));
                Console.WriteLine($"explored {words[1]} {words[2]}: {map.IsExplored(At(words))} red {fog.r} green {fog.g} fade {map.SharedFade}");
                break;
            case "toggle":
                string label = string.Join(' ', words.Skip(1));
                Toggle toggle = map.m_largeRoot.GetComponentsInChildren<Toggle>(true)
                    .First(t => t.GetComponentInChildren<TMP_Text>(true)?.text == label);
                if (toggle.interactable)
                {
                    toggle.isOn = !toggle.isOn;
                }
                Console.WriteLine($"{label}: {toggle.isOn}{(toggle.interactable ? "" : " (locked)")}");
                break;
            case "reset":
                map.ResetSharedMapData();
                break;
            case "pin":
                map.OnMapDblClick(At(words), int.TryParse(words[3], out int icon) && icon is >= 0 and <= 4
                    ? Enum.Parse<Minimap.PinType>("Icon" + icon) : Enum.Parse<Minimap.PinType>(words[3], true));
                map.m_nameInput.text = string.Join(' ', words.Skip(4));
                (words.Length > 4 ? NextFrameKeys : (ICollection<KeyCode>)ZInput.Pressed).Add(KeyCode.Return);
                break;
            case "click":
                map.LeftClick(At(words));
                break;
            case "remove":
                Console.WriteLine(map.RemovePin(At(words), map.m_removeRadius) ? "removed" : "not removed");
                break;
            case "pins":
                foreach (Minimap.PinData pin in map.Pins)
                {
                    Console.WriteLine($"pin ({pin.m_pos.x:0.##}, {pin.m_pos.z:0.##}) {pin.m_type} \"{pin.m_name}\" checked {pin.m_checked} save {pin.m_save} owner {pin.m_ownerID} color {pin.m_iconElement?.color}");
                }
                Console.WriteLine($"{map.Pins.Count} pin(s)");
                break;
            case "profile":
            case "table":
                ListMapData(words[0] == "profile" ? map.GetMapData() : map.GetSharedMapData(Array.Empty<byte>()));
                break;
            default:
                Console.WriteLine($"Unknown command '{words[0]}'");
                break;
        }
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static Vector3 At(string[] words) => new(Number(words[1]), 0f, Number(words[2]));

    private static void ListMapData(byte[] data)
    {
        ZPackage pkg = new(data);
        pkg.ReadInt();
        pkg.ReadByteArray();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            Console.WriteLine($"written ({pos.x:0.##}, {pos.z:0.##}) {(Minimap.PinType)pkg.ReadInt()} \"{name}\" checked {pkg.ReadBool()} author {pkg.ReadString()}");
        }
        Console.WriteLine($"{count} pin(s) written");
    }
}
