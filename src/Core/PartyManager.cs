/*
 * Holds every party, a player-to-party index, and pending invites and join requests, and applies
 * each party action. The Try methods check the actor's rights, change the dictionaries, then
 * usually Save, raise a WeldeTorApi event and Broadcast fresh snapshots to members. Awake sets
 * Instance and loads saved parties, Start registers the RPC handlers, and Update prunes stale
 * invites and requests every five seconds. Invites and join requests are keyed by the player they
 * concern, so each player has at most one of each pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeTor.Integrations;
using WeldeTor.Network;
using WeldeTor.Persistence;
using UnityEngine;

namespace WeldeTor.Core;

public sealed class PartyManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; PartyCommands dereferences it with the null-forgiving operator.
    /// </summary>
    internal static PartyManager? Instance;
    private readonly Dictionary<string, Party> parties = new(StringComparer.Ordinal);
    /// <summary>
    /// Player id to PartyId; it must mirror each party's Members, and every add path checks it
    /// first so a player belongs to at most one party.
    /// </summary>
    private readonly Dictionary<long, string> membership = new();
    /// <summary>
    /// Keyed by the invited player, so a second invite to the same player replaces the first.
    /// </summary>
    private readonly Dictionary<long, Invite> invites = new();
    /// <summary>
    /// Keyed by the requester, so requesting another party overwrites the earlier request.
    /// </summary>
    private readonly Dictionary<long, JoinRequest> joinRequests = new();
    /// <summary>
    /// Time.time threshold; it starts at zero, so the first Update runs a cleanup.
    /// </summary>
    private float nextCleanup;

    private void Awake()
    {
        Instance = this;
        // Fills both parties and membership before any RPC handler can query them.
        PartyPersistence.Load(parties, membership);
    }

    private void Start()
    {
        PartyRpc.Register();
        Plugin.Info("persistence ready; networking ready; FCW integration " + (FcwBridge.Available ? "YES" : "NO"));
    }

    private void Update()
    {
        // Cleanup removes expired or invalid pending invites and join requests without every-frame work.
        if (Time.time < nextCleanup) return;
        // With a five-second interval, a request expiring at second 12 can linger until the
        // cleanup at second 15; GetJoinRequests filters it out meanwhile.
        nextCleanup = Time.time + 5f;
        // ToArray materialises the keys first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (long expiredPlayer in invites.Where(pair => pair.Value.ExpiresUtc <= DateTime.UtcNow || !IsOnline(pair.Key)).Select(pair => pair.Key).ToArray()) invites.Remove(expiredPlayer);
        // Collecting ids means each affected party's leader gets one refreshed list even when
        // several of its requests lapse together.
        HashSet<string> expiredJoinPartyIds = new(StringComparer.Ordinal);
        // A request is also stale once its sender has joined any party.
        foreach (long expiredPlayer in joinRequests.Where(pair => pair.Value.ExpiresUtc <= DateTime.UtcNow || !IsOnline(pair.Key) || membership.ContainsKey(pair.Key)).Select(pair => pair.Key).ToArray())
        {
            expiredJoinPartyIds.Add(joinRequests[expiredPlayer].PartyId);
            joinRequests.Remove(expiredPlayer);
            Plugin.Info("[Join] Join request expired or requester disconnected: " + expiredPlayer);
        }

        foreach (string partyId in expiredJoinPartyIds)
            if (parties.TryGetValue(partyId, out Party? expiredParty)) PartyRpc.SendJoinRequests(expiredParty);
    }

    /// <summary>
    /// Name checks run after sanitising, so " A\n " becomes "A", which has length 1 and is
    /// rejected. An out-of-range visibility silently becomes Public rather than failing.
    /// </summary>
    internal bool TryCreate(long owner, string name, PartyVisibility visibility, out string message)
    {
        if (membership.ContainsKey(owner)) { message = "You are already in a party."; return false; }
        name = SanitizeName(name);
        if (name.Length < 2 || name.Length > 48) { message = "Party name must be 2-48 characters."; return false; }
        if (!Enum.IsDefined(typeof(PartyVisibility), visibility)) visibility = PartyVisibility.Public;
        Party party = new()
        {
            PartyId = "FP-" + Guid.NewGuid().ToString("N"),
            Name = name,
            LeaderSteamId = owner,
            CreatedUtc = DateTime.UtcNow,
            Visibility = visibility
        };
        // The leader counts as a member, so MaxMembers includes them.
        party.Members[owner] = new PartyMember { PlayerId = owner, Name = PlayerName(owner), JoinedUtc = DateTime.UtcNow };
        // Both indexes are updated together to keep membership consistent with Members.
        parties.Add(party.PartyId, party);
        membership.Add(owner, party.PartyId);
        Save();
        WeldeTorApi.RaiseCreated(party);
        Broadcast(party);
        message = "Party created.";
        return true;
    }

    /// <summary>
    /// Only the leader may switch modes; leaving RequestToJoin discards that party's pending
    /// requests, and SendJoinRequests then pushes the emptied list.
    /// </summary>
    internal bool TrySetJoinMode(long actor, PartyVisibility visibility, out string message)
    {
        if (!TryGetActorParty(actor, out Party party) || party.LeaderSteamId != actor) { message = "Only the leader may change join mode."; return false; }
        if (!Enum.IsDefined(typeof(PartyVisibility), visibility)) { message = "Invalid join mode."; return false; }
        party.Visibility = visibility;
        if (visibility != PartyVisibility.RequestToJoin)
            foreach (long requester in joinRequests.Where(pair => pair.Value.PartyId == party.PartyId).Select(pair => pair.Key).ToArray()) joinRequests.Remove(requester);
        Save();
        Broadcast(party);
        PartyRpc.SendJoinRequests(party);
        Plugin.Info("[Mode] Join mode changed to " + visibility);
        message = "Join mode changed to " + JoinModeLabel(visibility) + ".";
        return true;
    }


    /// <summary>
    /// Only the visibility check lives here; TryAdd does the rest, such as full party, already a
    /// member, or offline.
    /// </summary>
    internal bool TryJoin(long actor, string partyId, out string message)
    {
        if (!parties.TryGetValue(partyId, out Party? party)) { message = "Party no longer exists."; return false; }
        if (party.Visibility != PartyVisibility.Public) { message = "This party is not open for direct joining."; return false; }
        bool joined = TryAdd(partyId, actor, out message);
        if (joined) Plugin.Info("[Join] Public join accepted: " + actor + " -> " + party.Name);
        return joined;
    }

    /// <summary>
    /// A live request to the same party is rejected as a duplicate, but an expired one, or one
    /// aimed at another party, is simply overwritten.
    /// </summary>
    internal bool TryRequestJoin(long actor, string partyId, out string message)
    {
        if (membership.ContainsKey(actor)) { message = "You are already in a party."; return false; }
        if (!IsOnline(actor)) { message = "Your player is not available on the server."; return false; }
        if (!parties.TryGetValue(partyId, out Party? party)) { message = "Party no longer exists."; return false; }
        if (party.Visibility != PartyVisibility.RequestToJoin) { message = "This party does not accept join requests."; return false; }
        if (joinRequests.TryGetValue(actor, out JoinRequest? existing) && existing.PartyId == partyId && existing.ExpiresUtc > DateTime.UtcNow) { message = "Your join request is already pending."; return false; }
        joinRequests[actor] = new JoinRequest
        {
            PartyId = partyId,
            PlayerId = actor,
            ExpiresUtc = DateTime.UtcNow.AddSeconds(Mathf.Max(10, Plugin.Settings.JoinRequestTimeoutSeconds.Value))
        };
        // The leader gets a direct notice, then SendJoinRequests refreshes the party's pending
        // list.
        PartyRpc.Send(party.LeaderSteamId, PartyRpc.JoinRequestIncoming, PlayerName(actor), party.Name);
        PartyRpc.SendJoinRequests(party);
        Plugin.Info("[Join] Join request sent: " + actor + " -> " + party.Name);
        message = "Join request sent.";
        return true;
    }

    /// <summary>
    /// The request is removed before any accept attempt, so a failed add does not leave it pending.
    /// The requester is told the outcome either way, and a decline still returns true.
    /// </summary>
    internal bool TryRespondJoinRequest(long actor, long requester, bool accept, out string message)
    {
        if (!TryGetActorParty(actor, out Party party) || party.LeaderSteamId != actor) { message = "Only the leader may answer join requests."; return false; }
        if (!joinRequests.TryGetValue(requester, out JoinRequest? request) || request.PartyId != party.PartyId) { message = "Join request is no longer available."; return false; }
        // A stale request is cleared right away instead of waiting for the next Update pass.
        if (request.ExpiresUtc <= DateTime.UtcNow || !IsOnline(requester)) { joinRequests.Remove(requester); PartyRpc.SendJoinRequests(party); message = "Join request expired."; return false; }

        joinRequests.Remove(requester);
        if (!accept)
        {
            PartyRpc.Send(requester, PartyRpc.Result, "Your join request was declined.", "");
            PartyRpc.SendJoinRequests(party);
            message = "Join request declined.";
            return true;
        }

        bool joined = TryAdd(party.PartyId, requester, out string joinMessage);
        PartyRpc.Send(requester, PartyRpc.Result, joined ? "Your join request was accepted." : joinMessage, "");
        PartyRpc.SendJoinRequests(party);
        if (joined) Plugin.Info("[Join] Join request accepted: " + requester + " -> " + party.Name);
        message = joined ? "Join request accepted." : joinMessage;
        return joined;
    }

    /// <summary>
    /// Checks run in order: permission, self-invite, same party, another party, online. Visibility
    /// is not consulted, so invites add players in every join mode.
    /// </summary>
    internal bool TryInvite(long actor, long target, out string message)
    {
        if (!TryGetActorParty(actor, out Party party) || !CanInvite(party, actor)) { message = "You do not have permission to invite."; return false; }
        if (actor == target) { message = "You cannot invite yourself."; return false; }
        if (party.Members.ContainsKey(target)) { message = "That player is already in your party."; return false; }
        if (membership.ContainsKey(target)) { message = "Target is already in another party."; return false; }
        if (!IsOnline(target)) { message = "Target is offline."; return false; }
        // Same 10-second floor as join requests; this replaces any earlier invite to this player.
        invites[target] = new Invite { PartyId = party.PartyId, Inviter = actor, Target = target, ExpiresUtc = DateTime.UtcNow.AddSeconds(Mathf.Max(10, Plugin.Settings.InviteTimeoutSeconds.Value)) };
        PartyRpc.Send(target, PartyRpc.InviteIncoming, party.PartyId, PlayerName(actor), party.Name);
        Plugin.Info("[Invite] Invite sent to " + PlayerName(target));
        message = "Invite sent to " + PlayerName(target) + ".";
        return true;
    }

    /// <summary>
    /// The invite is consumed before the remaining checks, so an expired, orphaned or
    /// no-longer-permitted invite cannot be accepted by retrying.
    /// </summary>
    internal bool TryRespondInvite(long actor, string partyId, bool accept, out string message)
    {
        if (!invites.TryGetValue(actor, out Invite? invite) || invite.Target != actor || invite.PartyId != partyId) { message = "That invite is no longer valid."; return false; }
        invites.Remove(actor);
        if (!accept) { message = "Party invitation declined."; return true; }
        if (invite.ExpiresUtc <= DateTime.UtcNow) { message = "That invite has expired."; return false; }
        if (!parties.TryGetValue(invite.PartyId, out Party? party)) { message = "Party no longer exists."; return false; }
        // The inviter is checked again because they may have left, or MembersCanInvite may have
        // been switched off since sending.
        if (!party.Members.ContainsKey(invite.Inviter) || !CanInvite(party, invite.Inviter)) { message = "The inviter no longer has permission."; return false; }
        return TryAdd(invite.PartyId, actor, out message);
    }

    internal bool TryLeave(long actor, out string message)
    {
        if (!TryGetActorParty(actor, out Party party)) { message = "You are not in a party."; return false; }
        // RemoveMember handles leader succession and disbands the party if it empties.
        RemoveMember(party, actor);
        message = "You left the party.";
        return true;
    }

    internal bool TryKick(long actor, long target, out string message)
    {
        // Only the leader may kick, never themself, and only a current member.
        if (!TryGetActorParty(actor, out Party party) || party.LeaderSteamId != actor || target == actor || !party.Members.ContainsKey(target)) { message = "You cannot kick that player."; return false; }
        RemoveMember(party, target);
        // Sent after RemoveMember, which already sent the target an empty snapshot.
        PartyRpc.Send(target, PartyRpc.Result, "You were removed from the party.", "");
        message = "Player removed.";
        return true;
    }

    internal bool TryTransferLeader(long actor, long target, out string message)
    {
        if (!TryGetActorParty(actor, out Party party) || party.LeaderSteamId != actor) { message = "Only the leader may transfer leadership."; return false; }
        if (target == actor || !party.Members.ContainsKey(target)) { message = "Select another party member."; return false; }
        party.LeaderSteamId = target;
        Save();
        WeldeTorApi.RaiseLeaderChanged(party);
        Broadcast(party);
        message = "Leadership transferred to " + PlayerName(target) + ".";
        return true;
    }

    internal bool TryDisband(long actor, out string message)
    {
        if (!TryGetActorParty(actor, out Party party) || party.LeaderSteamId != actor) { message = "Only the leader may disband."; return false; }
        Disband(party);
        message = "Party disbanded.";
        return true;
    }

    /// <summary>
    /// Shared by public join, accepted join requests and accepted invites. A MaxMembers of zero or
    /// less means no cap, for example max 4 with 4 members is full. On success it clears the
    /// player's pending invite and request.
    /// </summary>
    private bool TryAdd(string partyId, long playerId, out string message)
    {
        if (membership.ContainsKey(playerId)) { message = "You are already in a party."; return false; }
        if (!parties.TryGetValue(partyId, out Party? party)) { message = "Party no longer exists."; return false; }
        int max = Plugin.Settings.MaxMembers.Value;
        if (max > 0 && party.Members.Count >= max) { message = "Party is full."; return false; }
        if (!IsOnline(playerId)) { message = "Player is offline."; return false; }
        // Read before the removal below, so the party the player had asked to join can still be
        // refreshed afterwards.
        string previousPartyId = joinRequests.TryGetValue(playerId, out JoinRequest? request) ? request.PartyId : string.Empty;
        joinRequests.Remove(playerId);
        invites.Remove(playerId);
        party.Members.Add(playerId, new PartyMember { PlayerId = playerId, Name = PlayerName(playerId), JoinedUtc = DateTime.UtcNow });
        membership[playerId] = partyId;
        Save();
        WeldeTorApi.RaiseJoined(party, playerId);
        Broadcast(party);
        // Only a request to a different, still-existing party needs its leader's list refreshed;
        // the joined party is already covered by Broadcast.
        if (!string.IsNullOrEmpty(previousPartyId) && previousPartyId != partyId && parties.TryGetValue(previousPartyId, out Party? previousParty))
            PartyRpc.SendJoinRequests(previousParty);
        message = "Joined " + party.Name + ".";
        return true;
    }

    /// <summary>
    /// The removed player gets an empty snapshot, which clears their party view.
    /// </summary>
    private void RemoveMember(Party party, long playerId)
    {
        party.Members.Remove(playerId);
        membership.Remove(playerId);
        joinRequests.Remove(playerId);
        invites.Remove(playerId);
        PartyRpc.Send(playerId, PartyRpc.PartySnapshot, "", "");
        if (playerId == party.LeaderSteamId && party.Members.Count > 0)
        {
            // Succession puts assistants first, then the earliest JoinedUtc; with a non-assistant
            // who joined first and an assistant who joined second, the assistant leads.
            party.LeaderSteamId = party.Members.Values.OrderByDescending(member => member.Assistant).ThenBy(member => member.JoinedUtc).First().PlayerId;
            WeldeTorApi.RaiseLeaderChanged(party);
        }
        // The last member leaving disbands the party instead, so RaiseLeft and Broadcast are
        // skipped on that path.
        if (party.Members.Count == 0) { Disband(party); return; }
        Save();
        WeldeTorApi.RaiseLeft(party, playerId);
        Broadcast(party);
    }

    private void Disband(Party party)
    {
        // The ids are copied first so members can still be notified after the party and their
        // membership entries are gone.
        long[] members = party.Members.Keys.ToArray();
        // Party.Members itself is left intact; only the index, requests, invites and the party
        // entry are dropped.
        foreach (long member in members) membership.Remove(member);
        foreach (long requester in joinRequests.Where(pair => pair.Value.PartyId == party.PartyId).Select(pair => pair.Key).ToArray()) joinRequests.Remove(requester);
        foreach (long invitedPlayer in invites.Where(pair => pair.Value.PartyId == party.PartyId).Select(pair => pair.Key).ToArray()) invites.Remove(invitedPlayer);
        parties.Remove(party.PartyId);
        Save();
        WeldeTorApi.RaiseDisbanded(party);
        PartyRpc.SendMany(members, PartyRpc.PartySnapshot, "", "");
    }

    internal void Broadcast(Party party)
    {
        // Encoded once and sent to every member, followed by the leader's join-request refresh.
        string encoded = PartySnapshot.From(party).Encode();
        foreach (long member in party.Members.Keys) PartyRpc.Send(member, PartyRpc.PartySnapshot, encoded, "");
        PartyRpc.SendJoinRequests(party);
    }

    /// <summary>
    /// A live view of the dictionary values; enumerating it while a party is added or removed
    /// throws.
    /// </summary>
    internal IEnumerable<Party> Parties => parties.Values;

    /// <summary>
    /// The filters repeat Update's rules so stale entries stay hidden between cleanups; the query
    /// runs lazily each time it is enumerated.
    /// </summary>
    internal IEnumerable<JoinRequestEntry> GetJoinRequests(string partyId)
    {
        return joinRequests
            .Where(pair => pair.Value.PartyId == partyId && pair.Value.ExpiresUtc > DateTime.UtcNow && IsOnline(pair.Key) && !membership.ContainsKey(pair.Key))
            .Select(pair => new JoinRequestEntry { PlayerId = pair.Key, PlayerName = PlayerName(pair.Key) });
    }

    /// <summary>
    /// Returns nothing to players who cannot invite. Players already in any party are excluded,
    /// GroupBy drops duplicate ids, and Distance is 0 when the actor's own Player is not found.
    /// </summary>
    internal IEnumerable<OnlinePlayerEntry> GetEligibleOnlinePlayers(long actor)
    {
        if (!TryGetActorParty(actor, out Party party) || !CanInvite(party, actor)) return Array.Empty<OnlinePlayerEntry>();
        Player? actorPlayer = Player.GetAllPlayers().FirstOrDefault(player => player.GetPlayerID() == actor);
        return Player.GetAllPlayers()
            .Where(player => player != null && player.GetPlayerID() != actor && !membership.ContainsKey(player.GetPlayerID()))
            .GroupBy(player => player.GetPlayerID())
            .Select(group => group.First())
            .Select(player => new OnlinePlayerEntry
            {
                PlayerId = player.GetPlayerID(),
                Name = player.GetPlayerName(),
                ClanTag = FcwBridge.GetClanTag(player.GetPlayerID()),
                Distance = actorPlayer == null ? 0f : Vector3.Distance(actorPlayer.transform.position, player.transform.position)
            })
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal bool TryGetParty(long playerId, out Party party)
    {
        party = null!;
        // Succeeds only if the index entry exists and its party still does.
        return membership.TryGetValue(playerId, out string? partyId) && parties.TryGetValue(partyId, out party);
    }
    internal Party? Get(string partyId) => parties.TryGetValue(partyId, out Party party) ? party : null;

    private bool TryGetActorParty(long playerId, out Party party) => TryGetParty(playerId, out party);
    /// <summary>
    /// The leader can always invite; other members can only when MembersCanInvite is on.
    /// </summary>
    private static bool CanInvite(Party party, long playerId) => party.LeaderSteamId == playerId || (Plugin.Settings.MembersCanInvite.Value && party.Members.ContainsKey(playerId));

    internal static string PlayerName(long playerId)
    {
        Player? player = Player.GetAllPlayers().FirstOrDefault(candidate => candidate.GetPlayerID() == playerId);
        // An offline player comes out as their numeric id, for example "76561".
        return player != null ? player.GetPlayerName() : playerId.ToString();
    }

    /// <summary>
    /// Scans every Player on each call, and the Try methods call it repeatedly.
    /// </summary>
    internal static bool IsOnline(long playerId) => Player.GetAllPlayers().Any(player => player.GetPlayerID() == playerId);

    private static string SanitizeName(string value)
    {
        // A null name becomes empty, so it fails the length check rather than throwing.
        return new string((value ?? "").Where(character => !char.IsControl(character)).ToArray()).Trim();
    }

    internal static string JoinModeLabel(PartyVisibility visibility)
    {
        return visibility switch
        {
            PartyVisibility.RequestToJoin => "REQUEST TO JOIN",
            PartyVisibility.Public => "PUBLIC",
            _ => "INVITE ONLY"
        };
    }

    private sealed class Invite
    {
        internal string PartyId = "";
        internal long Inviter;
        internal long Target;
        internal DateTime ExpiresUtc;
    }

    private sealed class JoinRequest
    {
        internal string PartyId = "";
        internal long PlayerId;
        internal DateTime ExpiresUtc;
    }

    /// <summary>
    /// Nothing is written when Persist is off, and only the party collection is passed.
    /// </summary>
    private void Save() { if (Plugin.Settings.Persist.Value) PartyPersistence.Save(parties.Values); }
}
