/*
 * Sets up the mod's settings and Harmony hooks, then drives everything from Unity's per-frame
 * Update. Update builds a SharedMapServer once per hosted world and a SharedMapClient whenever a
 * new Minimap appears, and ticks both. The nested Patches class wires the game into those two
 * objects: it registers the map RPCs on each new connection and forwards minimap events (placing,
 * removing and clicking pins, fog and exploration checks) to Client. It also saves server state
 * before world saves and on shutdown. Every hook checks that Client or Server exists and matches
 * the running instance, so hooks do nothing until Update has built the objects.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MELVINEX.SharedMap;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "melvinex.sharedmap";
    public const string PluginName = "MELVINEX Shared Map";
    public const string PluginVersion = "2.2.0";

    /// <summary>
    /// Assigned in Awake; the null! initializers only satisfy nullable analysis, so nothing may
    /// read these before Awake runs.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> ShareExploration = null!;
    internal static ConfigEntry<bool> SharePins = null!;
    internal static ConfigEntry<bool> ForcePublicPosition = null!;
    internal static ConfigEntry<float> DuplicateRadius = null!;
    internal static ConfigEntry<bool> ShowSharedMap = null!;
    internal static ConfigEntry<KeyCode> PrivateMarkerKey = null!;
    internal static ConfigEntry<KeyCode> PublishMarkerKey = null!;
    internal static ConfigEntry<Color> PublicMarkerColor = null!;
    internal static ConfigEntry<float> SendInterval = null!;
    internal static ConfigEntry<int> MaxMessagesPerTick = null!;
    internal static ConfigEntry<int> MaxSendQueueBytes = null!;

    /// <summary>
    /// Rebuilt by Update and read by the Harmony hooks through null-conditionals, so hooks and RPCs
    /// arriving before creation are silently ignored.
    /// </summary>
    internal static SharedMapServer? Server;
    internal static SharedMapClient? Client;

    /// <summary>
    /// Remembers which ZNet the current Server was built for, so a new world session (a new ZNet
    /// instance) gets a fresh SharedMapServer while repeated frames reuse the existing one.
    /// </summary>
    private static ZNet? _serverZNet;
    private Harmony? _harmony;

    private void Awake()
    {
        Log = Logger;
        ShareExploration = Config.Bind("General", "ShareExploration", true,
            "Server setting: share explored map areas between all players who have the mod.");
        SharePins = Config.Bind("General", "SharePins", true,
            "Server setting: allow public markers (the 5 player pin icons). Anyone can cross them out; only the owner's account or an admin can delete them. Deletions are logged on the server.");
        ForcePublicPosition = Config.Bind("General", "ForcePublicPosition", false,
            "Server setting: every player is shown on the map (vanilla 'Visible on map' forced on), including players without the mod. Players with the mod get the checkbox ticked and locked.");
        DuplicateRadius = Config.Bind("General", "DuplicateRadius", 20f,
            new ConfigDescription("Server setting: a new public marker with the same icon and name as an existing one within this many metres is deleted (the older one stays). 0 = off.",
                new AcceptableValueRange<float>(0f, 100f)));
        ShowSharedMap = Config.Bind("Client", "ShowSharedMap", true,
            "Show the shared map: everyone's exploration (lighter fog) and public markers. Off hides them without changing your own exploration, private markers or cartography-table data. Also the 'Shared map' checkbox on the large map.");
        PrivateMarkerKey = Config.Bind("Client", "PrivateMarkerKey", KeyCode.LeftControl,
            "Hold this key while double-clicking the map to place a private marker. A plain double-click places a public one.");
        PublishMarkerKey = Config.Bind("Client", "PublishMarkerKey", KeyCode.LeftShift,
            "Hold this key and left-click a private marker, or a greyed-out cartography table marker, to make it public. A plain left-click on a greyed-out marker makes it your own private one (vanilla).");
        PublicMarkerColor = Config.Bind("Client", "PublicMarkerColor", new Color(1f, 0.85f, 0.55f, 1f),
            "Tint of public marker icons, to tell them apart from private ones (white = no tint).");
        SendInterval = Config.Bind("Network", "SendInterval", 0.25f,
            new ConfigDescription("Seconds between send batches.",
                new AcceptableValueRange<float>(0.05f, 5f)));
        MaxMessagesPerTick = Config.Bind("Network", "MaxMessagesPerTick", 4,
            new ConfigDescription("Max map messages sent per connection per batch.",
                new AcceptableValueRange<int>(1, 64)));
        MaxSendQueueBytes = Config.Bind("Network", "MaxSendQueueBytes", 5120,
            new ConfigDescription("Hold map traffic while a connection's send queue is above this (vanilla stops world sync at 10240), so the map never crowds out gameplay data.",
                new AcceptableValueRange<int>(1024, 65536)));
        _harmony = new Harmony(PluginGuid);
        // Only the attributes on the nested Patches class are applied.
        _harmony.CreateClassProcessor(typeof(Patches)).Patch();
    }

    private void Update()
    {
        ZNet znet = ZNet.instance;
        if (znet == null)
        {
            return;
        }
        // Needs ZNet.World as well; if the world is not set yet, the check simply repeats on a
        // later frame.
        if (znet.IsServer() && _serverZNet != znet && ZNet.World != null)
        {
            _serverZNet = znet;
            Server = new SharedMapServer(ZNet.World);
        }
        // Dedicated servers never get a client; the reference comparison rebuilds Client whenever
        // the game creates a new Minimap instance.
        if (!znet.IsDedicated() && Minimap.instance != null)
        {
            if (Client?.Minimap != Minimap.instance)
            {
                Client = new SharedMapClient(Minimap.instance);
            }
        }
        // Server ticks before Client each frame; on a listen server both run in the same process.
        Server?.Tick();
        Client?.Tick();
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchAll(PluginGuid);
    }

    private static class Patches
    {
        /// <summary>
        /// Runs after every new connection: a server registers the client-to-server message names
        /// on that peer, a client registers the server-to-client names. Each lambda captures its
        /// own loop value of method, and Server or Client is looked up at call time, so a message
        /// arriving before the object exists is dropped.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static void RegisterRpcs(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                foreach (string method in new[] { Protocol.Hello, Protocol.ClientExplored, Protocol.ClientPins })
                {
                    peer.m_rpc.Register<ZPackage>(method, (rpc, pkg) => Server?.Handle(peer.m_uid, method, pkg));
                }
                return;
            }
            foreach (string method in new[] { Protocol.Welcome, Protocol.Band, Protocol.PinList, Protocol.SyncDone, Protocol.ServerExplored, Protocol.ServerPins })
            {
                peer.m_rpc.Register<ZPackage>(method, (rpc, pkg) => Client?.Handle(method, pkg));
            }
        }

        /// <summary>
        /// After vanilla handles a peer's player data, the peer whose rpc matches is forced
        /// visible; because this runs on every sync, a player unticking the option is overridden at
        /// the next update.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_ServerSyncedPlayerData")]
        private static void ForcePublicRefPos(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() || !ForcePublicPosition.Value)
            {
                return;
            }
            foreach (ZNetPeer peer in __instance.GetPeers())
            {
                if (peer.m_rpc == rpc)
                {
                    peer.m_publicRefPos = true;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
        private static void PinPlaced(Minimap __instance)
        {
            if (Client?.Minimap == __instance)
            {
                Client!.OnPinPlaced(SharedMapClient.NamePin(__instance));
            }
        }

        /// <summary>
        /// Returning false skips the vanilla removal, so on the client's own minimap AllowRemove
        /// alone decides whether a pin may be removed.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Minimap.PinData) })]
        private static bool RemovePin(Minimap __instance, Minimap.PinData pin)
        {
            return Client?.Minimap != __instance || Client!.AllowRemove(pin);
        }

        /// <summary>
        /// The position-based overload is bracketed by the UserRemoving flag, so any pin removal
        /// made while it runs can tell it was started by the user.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Vector3), typeof(float) })]
        private static void UserRemoveStart(Minimap __instance)
        {
            if (Client?.Minimap == __instance)
            {
                Client!.UserRemoving = true;
            }
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so UserRemoving never stays true after
        /// the call.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Vector3), typeof(float) })]
        private static void UserRemoveEnd()
        {
            if (Client != null)
            {
                Client.UserRemoving = false;
            }
        }

        /// <summary>
        /// BeginExcludePublic's return value is carried in __state to the matching finalizer; other
        /// Minimap instances get null.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "GetMapData")]
        private static void ProfileSaveStart(Minimap __instance, out List<Minimap.PinData>? __state)
        {
            __state = Client?.Minimap == __instance ? Client!.BeginExcludePublic() : null;
        }

        /// <summary>
        /// As a finalizer, EndExcludePublic runs even if GetMapData throws, so the Begin/End pair
        /// always closes.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Minimap), "GetMapData")]
        private static void ProfileSaveEnd(List<Minimap.PinData>? __state)
        {
            SharedMapClient.EndExcludePublic(__state);
        }

        /// <summary>
        /// Same Begin/End bracket as the profile save, applied around GetSharedMapData.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "GetSharedMapData")]
        private static void TableWriteStart(Minimap __instance, out List<Minimap.PinData>? __state)
        {
            __state = Client?.Minimap == __instance ? Client!.BeginExcludePublic() : null;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Minimap), "GetSharedMapData")]
        private static void TableWriteEnd(List<Minimap.PinData>? __state)
        {
            SharedMapClient.EndExcludePublic(__state);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "ResetSharedMapData")]
        private static void SharedMapDataReset(Minimap __instance)
        {
            if (Client?.Minimap == __instance)
            {
                Client!.OnSharedMapDataReset();
            }
        }

        /// <summary>
        /// Returning false skips vanilla left-click handling; for the client's minimap
        /// OnMapLeftClick decides whether vanilla runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static bool MapLeftClick(Minimap __instance)
        {
            return Client?.Minimap != __instance || Client!.OnMapLeftClick();
        }

        /// <summary>
        /// Runs after every vanilla Minimap update, so the shared fade is applied on top of what
        /// vanilla just drew.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void MinimapUpdate(Minimap __instance)
        {
            if (Client?.Minimap == __instance)
            {
                Client!.ApplySharedFade();
            }
        }

        /// <summary>
        /// Runs after vanilla refreshes pin icons, so the tint is applied to the icons vanilla has
        /// just set.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static void TintPins(Minimap __instance)
        {
            if (Client?.Minimap == __instance)
            {
                Client!.TintPublicPins();
            }
        }

        /// <summary>
        /// Can only turn false into true: areas vanilla already reports as explored are never
        /// hidden, and the shared layer only adds to them.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "IsExplored")]
        private static void IsExplored(Minimap __instance, Vector3 worldPos, ref bool __result)
        {
            if (!__result && Client?.Minimap == __instance)
            {
                __result = Client!.IsInShownLayer(worldPos);
            }
        }

        /// <summary>
        /// A prefix, so shared map state is written before vanilla saves the world.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        private static void SaveWorld()
        {
            Server?.Save();
        }

        /// <summary>
        /// Saves, then clears Server so the next hosted session's Update builds a new one instead
        /// of reusing stale state.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static void ZNetDestroyed()
        {
            Server?.Save();
            Server = null;
        }
    }
}
