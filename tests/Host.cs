using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace AdvancedWard.Tests
{
    /// <summary>The host's part for the tests: loads the plugin once, as BepInEx does, starts a
    /// fresh game session for each test, and does what other players' peers would send.</summary>
    internal static class Host
    {
        internal static string LoadLog = "";

        internal static void LoadPlugin()
        {
            if (Plugin.Instance != null) return;
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { Chainloader.LoadPlugins(typeof(Plugin).Assembly.Location); }
            finally { Console.SetOut(console); }
            LoadLog = log.ToString();
        }

        /// <summary>A listen server (or a client) with the local player at the origin, facing +z.</summary>
        internal static Player Start(bool server = true, long playerId = 100L)
        {
            LoadPlugin();
            // A frame without a session, as back at the menu: the plugin lets go of the last one.
            Session.Stop();
            Time.Step();
            Session.Start(server);
            if (!server) ZNet.instance.AddPeer(9999L);
            return Session.SpawnLocalPlayer(playerId, "Player" + playerId, Vector3.zero);
        }

        internal static void Frames(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.1f) Time.Step(0.1f);
        }

        internal static GameObject Spawn(string prefab, Vector3 position, float yaw = 0f) =>
            ZNetScene.instance.Spawn(prefab, position, Quaternion.Euler(0f, yaw, 0f));

        internal static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();

        /// <summary>A placed, enabled Ward; a given state is sent to the server by its creator.</summary>
        internal static PrivateArea SpawnWard(Vector3 position, long creator, WardState state = null, float yaw = 0f)
        {
            PrivateArea ward = Spawn("guard_stone", position, yaw).GetComponent<PrivateArea>();
            ward.GetComponent<Piece>().SetCreator(creator);
            ward.Setup("Player" + creator);
            if (state != null) SetState(ward, creator, state);
            return ward;
        }

        internal static void SetState(PrivateArea ward, long sender, WardState state)
        {
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == sender)
                ZRoutedRpc.instance.InvokeRoutedRPC(Net.RpcSetWardState, Zdo(ward).m_uid, JsonUtility.ToJson(state));
            else
                Receive(PeerOf(sender), Net.RpcSetWardState, Zdo(ward).m_uid, JsonUtility.ToJson(state));
        }

        /// <summary>The connected peer of another player, added on first use.</summary>
        internal static ZNetPeer PeerOf(long playerId) =>
            ZNet.instance.GetPeers().FirstOrDefault(p => p.m_playerID == playerId) ?? ZNet.instance.AddPeer(playerId + 5000L, playerId);

        /// <summary>A routed call from another peer, arriving on its connection.</summary>
        internal static void Receive(ZNetPeer from, string method, params object[] args) =>
            Receive(from, from.m_uid, ZDOID.None, method, args);

        internal static void Receive(ZNetPeer from, long claimedSender, ZDOID target, string method, params object[] args)
        {
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_senderPeerID = claimedSender,
                m_targetPeerID = ZNet.GetUID(),
                m_targetZDO = target,
                m_methodHash = method.GetStableHashCode(),
                m_parameters = new ZPackage(args)
            };
            var package = new ZPackage();
            data.Serialize(package);
            ZRoutedRpc.instance.RPC_RoutedRPC(from.m_rpc, package);
        }

        internal static ItemDrop.ItemData Item(string prefab, int stack)
        {
            ItemDrop.ItemData item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        internal static Piece.Requirement Needs(string prefab, int amount) =>
            new Piece.Requirement { m_resItem = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>(), m_amount = amount };
    }
}
