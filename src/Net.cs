/*
 * Defines the mod's routed RPC names and network helpers built on ZNet, ZRoutedRpc and ZDOMan. The
 * helpers send to the server, show center-screen notices from server to client, and map a sender
 * uid to a player id or a position. Three Harmony patches wrap routed RPC handling. The first
 * registers the handlers whenever a ZRoutedRpc is constructed. The second records on a
 * thread-static field which connection is dispatching, and on the server a Deserialize postfix
 * uses that connection to overwrite the sender id the packet claims.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace AdvancedWard
{
    internal static class Net
    {
        internal const string RpcSetWardState = "AdvancedWard_SetWardState";
        internal const string RpcRequestContainer = "AdvancedWard_RequestContainer";
        internal const string RpcHandOverContainer = "AdvancedWard_HandOverContainer";
        internal const string RpcNotice = "AdvancedWard_Notice";

        // Server -> client user message shown in the center of the screen.
        internal static void Notify(long peer, string message)
        {
            // Peer 0 is treated as having no recipient.
            if (ZRoutedRpc.instance == null || peer == 0L)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcNotice, message ?? string.Empty);
        }

        internal static void OnNotice(long sender, string message)
        {
            // Trust only a server-originated notice.
            if (sender != ServerUid() || Player.m_localPlayer == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            // Text longer than 200 characters is cut to its first 200.
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message.Length > 200 ? message.Substring(0, 200) : message);
        }

        internal static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        internal static bool IsDedicated
        {
            get { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
        }

        /// <summary>
        /// On the server this is its own uid, and on a client the server peer's uid; it is 0 when
        /// there is no network or no server peer.
        /// </summary>
        internal static long ServerUid()
        {
            if (ZNet.instance == null)
            {
                return 0L;
            }

            if (ZNet.instance.IsServer())
            {
                return ZNet.GetUID();
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null ? server.m_uid : 0L;
        }

        internal static void SendToServer(string method, params object[] parameters)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(method, parameters);
        }

        /// <summary>
        /// Resolution depends on role. The local uid maps to the local player. On the server it is
        /// the peer's player id, or the id stored in its character ZDO when that is still 0. On a
        /// client, loaded players are scanned. 0 means unknown.
        /// </summary>
        internal static long PlayerIdOf(long senderUid)
        {
            if (senderUid == 0L || ZNet.instance == null)
            {
                return 0L;
            }

            if (senderUid == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }

            if (ZNet.instance.IsServer())
            {
                ZNetPeer peer = ZNet.instance.GetPeer(senderUid);
                if (peer == null)
                {
                    return 0L;
                }

                if (peer.m_playerID != 0L)
                {
                    return peer.m_playerID;
                }

                ZDO character = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                return character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            }

            if (ZDOMan.instance == null)
            {
                return 0L;
            }

            // Finds only players present in the local scene whose ZDO is owned by that uid.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null)
                {
                    continue;
                }

                ZDO zdo = ZDOMan.instance.GetZDO(player.GetZDOID());
                if (zdo != null && zdo.GetOwner() == senderUid)
                {
                    return player.GetPlayerID();
                }
            }

            return 0L;
        }

        /// <summary>
        /// Uses the peer's character ZDO position; it is null without a network, for an unknown
        /// peer, or when that ZDO is not loaded.
        /// </summary>
        internal static Vector3? PositionOf(long senderUid)
        {
            if (ZNet.instance == null)
            {
                return null;
            }

            if (senderUid == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Vector3?)null;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(senderUid);
            if (peer == null || ZDOMan.instance == null)
            {
                return null;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo != null ? zdo.GetPosition() : (Vector3?)null;
        }
    }

    /// <summary>
    /// Registers the mod's routed RPCs whenever a ZRoutedRpc is created.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new[] { typeof(bool) })]
    internal static class RoutedRpcRegistrationPatch
    {
        // Runs after every ZRoutedRpc construction, so each new instance has the mod's handlers.
        private static void Postfix(ZRoutedRpc __instance)
        {
            __instance.Register<ZDOID, string>(Net.RpcSetWardState, WardState.OnServerSetState);

            __instance.Register<ZDOID>(Net.RpcRequestContainer, SharedStorage.OnServerRequestContainer);

            // The sender is checked against the real server inside the handler.
            __instance.Register<string>(Net.RpcNotice, Net.OnNotice);
        }
    }

    /// <summary>
    /// Remembers the connection whose routed RPC is currently being
    /// dispatched on this thread.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class RoutedRpcConnectionPatch
    {
        /// <summary>
        /// ThreadStatic so a dispatch on one thread never sees another thread's connection.
        /// </summary>
        [ThreadStatic]
        internal static ZRpc Current;

        private static void Prefix(ZRpc __0)
        {
            // __0 is the connection the routed packet arrived on; it stays set until Finalizer
            // clears it after the dispatch.
            Current = __0;
        }

        // A throwing dispatch must not leak a stale connection into the next
        // routed packet on the same thread.
        private static Exception Finalizer(Exception __exception)
        {
            Current = null;
            return __exception;
        }
    }

    /// <summary>
    /// Server: replace the claimed m_senderPeerID with the uid of the
    /// connection the routed RPC actually arrived on.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc.RoutedRPCData), "Deserialize")]
    internal static class RoutedRpcSenderPatch
    {
        /// <summary>
        /// The explicit ZRpc parameter type picks this GetPeer overload; if it is null, the
        /// correction is disabled.
        /// </summary>
        private static readonly System.Reflection.MethodInfo GetPeerByRpc =
            HarmonyLib.AccessTools.Method(typeof(ZNet), nameof(ZNet.GetPeer), new[] { typeof(ZRpc) });

        private static void Postfix(ZRoutedRpc.RoutedRPCData __instance)
        {
            ZRpc rpc = RoutedRpcConnectionPatch.Current;
            // Does nothing on clients, and outside an RPC_RoutedRPC dispatch, such as for locally
            // built RPC data.
            if (rpc == null || __instance == null || ZNet.instance == null || !ZNet.instance.IsServer() || GetPeerByRpc == null)
            {
                return;
            }

            ZNetPeer peer = GetPeerByRpc.Invoke(ZNet.instance, new object[] { rpc }) as ZNetPeer;
            if (peer == null || peer.m_uid == __instance.m_senderPeerID)
            {
                return;
            }

            Plugin.LogWarning("Routed RPC from peer " + peer.m_uid + " claimed sender " + __instance.m_senderPeerID + "; sender corrected.");
            // A mismatched claimed id is logged, then replaced, so handlers see the uid of the
            // real connection.
            __instance.m_senderPeerID = peer.m_uid;
        }
    }
}
