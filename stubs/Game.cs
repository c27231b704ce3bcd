/*
 * Stand-in for the game's own small pieces (host program): the running game and the player's
 * profile, the local player and its on-screen messages (printed to the console), held keys, the
 * world generator and helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game
{
    public static Game instance;

    private readonly PlayerProfile _profile;

    public Game(string playerName) => _profile = new PlayerProfile(playerName);

    public PlayerProfile GetPlayerProfile() => _profile;
}

public class PlayerProfile
{
    private readonly string _name;

    public PlayerProfile(string name) => _name = name;

    public string GetName() => _name;
}

public class Player
{
    public static Player m_localPlayer;

    /// <summary>The game shows the text on screen; this stand-in prints "[Center] text".</summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class MessageHud
{
    public enum MessageType
    {
        Center = 2,
    }
}

/// <summary>Keys as the runner holds them; no gamepad is attached.</summary>
public static class ZInput
{
    internal static readonly HashSet<KeyCode> Held = new();
    internal static readonly HashSet<KeyCode> Pressed = new();

    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key) || Pressed.Contains(key);

    /// <summary>True only in the frame in which the key went down.</summary>
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Pressed.Contains(key);

    public static bool GetButton(string name) => false;
}

/// <summary>The stand-in game generates no terrain, so no instance exists and the mod logs "?".</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.None;
}

public class Heightmap
{
    public enum Biome
    {
        None = 0,
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    public static int RoundToInt(float value) => Mathf.RoundToInt(value);
}
