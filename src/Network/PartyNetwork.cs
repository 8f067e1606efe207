/*
 * Connects the party feature to the game's routed RPC layer. PartyNetwork retries registration
 * every frame and, on the server, asks PartyManager every 1.5 seconds to broadcast each party.
 * PartyRpc registers request handlers that run only on the server: they map the sending peer to a
 * player id, call the matching PartyManager operation and return its message as a Result. It also
 * registers client handlers that pass snapshots, invites and notices to PartyHud. Outgoing sends
 * map a player id back to a peer uid, so a player with no matching peer receives nothing.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using WeldeTor.Core;
using WeldeTor.UI;
using UnityEngine;

namespace WeldeTor.Network {
    internal sealed class PartyNetwork : MonoBehaviour {
        private float next;
        private void Update() {
            // Called every frame so handlers attach as soon as ZRoutedRpc.instance exists, and
            // again if the instance is replaced. Register returns at once when nothing has
            // changed.
            PartyRpc.Register();
            if (Time.time < next) return;
            next = Time.time + 1.5f;
            // Only the server broadcasts party state; a client's Update does nothing more than
            // keep registration current.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                foreach (var party in PartyManager.Instance.Parties) PartyManager.Instance.Broadcast(party);
        }
    }

    internal static class PartyRpc {
        /// <summary>
        /// RPC names. Sender and receiver match on these exact strings, so both sides must use the
        /// same value.
        /// </summary>
        internal const string Create = "FP_CreateParty", Invite = "FP_Invite", InviteIncoming = "FP_InviteIncoming", InviteResponse = "FP_InviteResponse", Join = "FP_Join", Leave = "FP_Leave", Kick = "FP_Kick", Disband = "FP_Disband", RequestBrowser = "FP_RequestBrowser", BrowserSnapshot = "FP_BrowserSnapshot", PartySnapshot = "FP_PartySnapshot", Chat = "FP_Chat", Result = "FP_Result", Ping = "FP_Ping",
            SetJoinMode = "FP_SetJoinMode", RequestJoin = "FP_RequestJoin", JoinRequestIncoming = "FP_JoinRequestIncoming", JoinRequestResponse = "FP_JoinRequestResponse", JoinRequestsSnapshot = "FP_JoinRequestsSnapshot", RequestOnlinePlayers = "FP_RequestOnlinePlayers", OnlinePlayersSnapshot = "FP_OnlinePlayersSnapshot", TransferLeader = "FP_TransferLeader";
        /// <summary>
        /// The instance the handlers were last attached to. Comparing by reference makes Register
        /// run once for each ZRoutedRpc instance.
        /// </summary>
        private static ZRoutedRpc? registered;

        internal static void Register() {
            if (registered == ZRoutedRpc.instance || ZRoutedRpc.instance == null) return;
            registered = ZRoutedRpc.instance;
            var rpc = ZRoutedRpc.instance;
            // Request handlers are wrapped in Server, so they do nothing on a client and
            // PartyManager receives the resolved player id rather than the peer uid. The out
            // message goes back to the requester as a Result.
            rpc.Register<string, int>(Create, (sender, name, mode) => Server(sender, playerId => { PartyManager.Instance.TryCreate(playerId, name, SafeVisibility(mode), out var message); SendResult(playerId, message); }));
            rpc.Register<long>(Invite, (sender, target) => Server(sender, playerId => { PartyManager.Instance.TryInvite(playerId, target, out var message); SendResult(playerId, message); }));
            rpc.Register<string, bool>(InviteResponse, (sender, partyId, accept) => Server(sender, playerId => { PartyManager.Instance.TryRespondInvite(playerId, partyId, accept, out var message); SendResult(playerId, message); }));
            rpc.Register<string>(Join, (sender, partyId) => Server(sender, playerId => { PartyManager.Instance.TryJoin(playerId, partyId, out var message); SendResult(playerId, message); }));
            rpc.Register(Leave, (long sender) => Server(sender, playerId => { PartyManager.Instance.TryLeave(playerId, out var message); SendResult(playerId, message); }));
            rpc.Register<long>(Kick, (sender, target) => Server(sender, playerId => { PartyManager.Instance.TryKick(playerId, target, out var message); SendResult(playerId, message); }));
            rpc.Register(Disband, (long sender) => Server(sender, playerId => { PartyManager.Instance.TryDisband(playerId, out var message); SendResult(playerId, message); }));
            // Browser and online-player requests are answered with an encoded snapshot instead of
            // a Result. The trailing empty string fills the second string argument that the client
            // handler is registered with.
            rpc.Register(RequestBrowser, (long sender) => Server(sender, playerId => Send(playerId, BrowserSnapshot, PartyDirectory.EncodeBrowser(PartyManager.Instance.Parties), "")));
            rpc.Register<int>(SetJoinMode, (sender, mode) => Server(sender, playerId => { PartyManager.Instance.TrySetJoinMode(playerId, SafeVisibility(mode), out var message); SendResult(playerId, message); }));
            rpc.Register<string>(RequestJoin, (sender, partyId) => Server(sender, playerId => { PartyManager.Instance.TryRequestJoin(playerId, partyId, out var message); SendResult(playerId, message); }));
            rpc.Register<long, bool>(JoinRequestResponse, (sender, requester, accept) => Server(sender, playerId => { PartyManager.Instance.TryRespondJoinRequest(playerId, requester, accept, out var message); SendResult(playerId, message); }));
            // Eligible players are computed for the requesting player id, so each requester can
            // get a different list.
            rpc.Register(RequestOnlinePlayers, (long sender) => Server(sender, playerId => Send(playerId, OnlinePlayersSnapshot, PartyDirectory.EncodeOnlinePlayers(PartyManager.Instance.GetEligibleOnlinePlayers(playerId)), "")));
            rpc.Register<long>(TransferLeader, (sender, target) => Server(sender, playerId => { PartyManager.Instance.TryTransferLeader(playerId, target, out var message); SendResult(playerId, message); }));
            // Client-side handlers have no server check; they run wherever the call arrives and
            // forward to PartyHud.
            rpc.Register<string, string, string>(InviteIncoming, (_, partyId, inviterName, partyName) => PartyHud.ReceiveInvite(partyId, inviterName, partyName));
            rpc.Register<string, string>(JoinRequestIncoming, (_, playerName, partyName) => PartyHud.ReceiveJoinRequest(playerName, partyName));
            // An empty payload passes null to clear the HUD snapshot; otherwise it is decoded. The
            // fully qualified type name is needed because PartySnapshot is also a string constant
            // in this class.
            rpc.Register<string, string>(PartySnapshot, (_, payload, __) => PartyHud.SetSnapshot(string.IsNullOrEmpty(payload) ? null : WeldeTor.Network.PartySnapshot.Decode(payload)));
            rpc.Register<string, string>(BrowserSnapshot, (_, payload, __) => PartyHud.SetBrowser(payload));
            rpc.Register<string, string>(OnlinePlayersSnapshot, (_, payload, __) => PartyHud.SetOnlinePlayers(payload));
            rpc.Register<string, string>(JoinRequestsSnapshot, (_, payload, __) => PartyHud.SetJoinRequests(payload));
            rpc.Register<string, string>(Chat, (_, from, text) => PartyHud.ShowNotice("[Party] " + from + ": " + text));
            rpc.Register<string, string>(Result, (_, message, __) => PartyHud.ShowNotice(message));
            // Logs every RPC name once for each registration.
            Plugin.Info("networking ready (" + string.Join(", ", new[] { Create, Invite, InviteIncoming, InviteResponse, Join, Leave, Kick, Disband, RequestBrowser, BrowserSnapshot, PartySnapshot, Chat, Result, Ping, SetJoinMode, RequestJoin, JoinRequestIncoming, JoinRequestResponse, JoinRequestsSnapshot, RequestOnlinePlayers, OnlinePlayersSnapshot, TransferLeader }) + ")");
        }

        /// <summary>
        /// Pending join requests for a party are sent only to its leader.
        /// </summary>
        internal static void SendJoinRequests(Party party) {
            Send(party.LeaderSteamId, JoinRequestsSnapshot, PartyDirectory.EncodeJoinRequests(PartyManager.Instance.GetJoinRequests(party.PartyId)), "");
        }

        /// <summary>
        /// Does nothing when the player has no reachable peer or the RPC layer is gone; the params
        /// values are passed on unchanged.
        /// </summary>
        internal static void Send(long playerId, string rpc, params object[] values) {
            if (!TryPeer(playerId, out long peer) || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, rpc, values);
        }
        /// <summary>
        /// Sends the same values to each player in turn; Send skips players it cannot reach.
        /// </summary>
        internal static void SendMany(IEnumerable<long> playerIds, string rpc, params object[] values) {
            foreach (long playerId in playerIds) Send(playerId, rpc, values);
        }
        /// <summary>
        /// Client-to-server call. Returns false when there is no RPC instance or no server peer,
        /// and true once the call is handed to ZRoutedRpc. On a host the target is the local uid,
        /// so the call reaches its own server handlers.
        /// </summary>
        internal static bool Client(string rpc, params object[] values) {
            if (ZRoutedRpc.instance == null) return false;
            long server = GetServerPeer();
            if (server == 0) return false; ZRoutedRpc.instance.InvokeRoutedRPC(server, rpc, values); return true;
        }

        /// <summary>
        /// Result takes two strings; the second is an empty placeholder that matches the client
        /// handler's signature.
        /// </summary>
        private static void SendResult(long playerId, string message) => Send(playerId, Result, message, "");
        /// <summary>
        /// Guard for request handlers: skips the call unless this process is the server, and drops
        /// it when the sender resolves to player id 0.
        /// </summary>
        private static void Server(long sender, Action<long> action) {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long playerId = Resolve(sender); if (playerId == 0) { Plugin.Debug("Rejected RPC from unresolvable sender " + sender); return; }
            action(playerId);
        }
        /// <summary>
        /// A client-sent int that is not a defined PartyVisibility value becomes Public.
        /// </summary>
        private static PartyVisibility SafeVisibility(int value) => Enum.IsDefined(typeof(PartyVisibility), value) ? (PartyVisibility)value : PartyVisibility.Public;
        /// <summary>
        /// Maps a peer uid to a player id in three steps. The local uid maps to the local player.
        /// Otherwise the player id is read from the peer's character ZDO. Failing that, live Player
        /// objects are scanned for one whose ZDO matches the peer's character. Returns 0 when
        /// nothing matches or a lookup throws.
        /// </summary>
        private static long Resolve(long sender) {
            try {
                if (sender == ZNet.GetUID() && Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerID();
                // GetPeer is tried first; the scan over GetPeers is a second lookup by uid.
                var peer = ZNet.instance?.GetPeer(sender) ?? ZNet.instance?.GetPeers().FirstOrDefault(candidate => candidate != null && candidate.m_uid == sender);
                if (peer != null && ZDOMan.instance != null) { long id = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0; if (id != 0) return id; }
                foreach (Player player in UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None)) { var zdo = player.GetComponent<ZNetView>()?.GetZDO(); if (peer != null && zdo != null && zdo.m_uid == peer.m_characterID) return player.GetPlayerID(); }
            } catch (Exception ex) { Plugin.Debug("Sender resolve failed: " + ex.Message); }
            return 0;
        }
        /// <summary>
        /// The reverse of Resolve: finds the peer whose character ZDO holds this player id, then
        /// falls back to the local player on the host. Exceptions are logged and reported as not
        /// found.
        /// </summary>
        private static bool TryPeer(long playerId, out long peerId) {
            peerId = 0; try {
                foreach (var peer in ZNet.instance.GetPeers()) { long id = ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0; if (id == playerId) { peerId = peer.m_uid; return true; } }
                if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId) { peerId = ZNet.GetUID(); return true; }
            } catch (Exception ex) { Plugin.Debug("Peer lookup failed: " + ex.Message); }
            return false;
        }
        /// <summary>
        /// On the server the target is its own uid; on a client it is the server peer's uid, or 0
        /// when there is none.
        /// </summary>
        private static long GetServerPeer() { if (ZNet.instance != null && ZNet.instance.IsServer()) return ZNet.GetUID(); return ZNet.instance?.GetServerPeer()?.m_uid ?? 0; }
    }
}
