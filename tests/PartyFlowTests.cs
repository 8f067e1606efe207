/*
 * Checks the server side of parties through the RPCs peers send and what comes back: FP_Result
 * texts, party snapshots, directory lists and PartyManager's parties. It covers creating, join
 * modes, browsing, join requests, invites, leaving and leadership, kicks, disbanding, the timed
 * snapshot, saving to disk, dropping requests of players who go offline, the party console
 * command, unknown senders, a client host and changing worlds. The host, id 1, acts through
 * console lines; the other players act through Game.From.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WeldeTor.Core;
using WeldeTor.Network;
using Xunit;

namespace WeldeTor.Tests;

public class PartyFlowTests
{
    /// <summary>
    /// Peer indexes into Game.Peers, not player ids: Astrid is id 2, Bjorn 3 and Cara 4.
    /// </summary>
    private const int Astrid = 0, Bjorn = 1, Cara = 2;

    [Fact]
    public void CreateMakesTheCreatorLeaderAndRefusesBadNamesAndMembers()
    {
        using var game = new Game("Astrid");
        // "V" is one character, below the 2-48 range, and the next name has 49, just above it.
        game.From(Astrid, "FP_CreateParty", "V", 0);
        Assert.Equal("Party name must be 2-48 characters.", game.Result(Astrid));
        game.From(Astrid, "FP_CreateParty", new string('x', 49), 0);
        Assert.Equal("Party name must be 2-48 characters.", game.Result(Astrid));
        // Ten characters with the spaces and line break; trimmed to "Vikings" it passes, and mode
        // 1 is request-to-join.
        game.From(Astrid, "FP_CreateParty", "  Vikings\n", 1);
        Assert.Equal("Party created.", game.Result(Astrid));
        PartySnapshot snapshot = game.LastSnapshot(Astrid)!;
        Assert.Equal(("Vikings", 2L, PartyVisibility.RequestToJoin), (snapshot.Name, snapshot.Leader, snapshot.Visibility));
        // A second party for the same player is refused.
        game.From(Astrid, "FP_CreateParty", "Raiders", 0);
        Assert.Equal("You are already in a party.", game.Result(Astrid));
    }

    [Fact]
    public void OnlyTheLeaderChangesTheJoinMode()
    {
        using var game = new Game("Astrid", "Bjorn");
        game.From(Bjorn, "FP_Join", game.Create(Astrid, "Vikings"));
        // Mode 2 is invite-only, as the snapshot check below shows.
        game.From(Bjorn, "FP_SetJoinMode", 2);
        Assert.Equal("Only the leader may change join mode.", game.Result(Bjorn));
        game.From(Astrid, "FP_SetJoinMode", 2);
        // The change reaches Bjorn's snapshot, so it is pushed to members besides the leader.
        Assert.Equal(PartyVisibility.InviteOnly, game.LastSnapshot(Bjorn)!.Visibility);
    }

    [Fact]
    public void BrowseListsEachPartyToTheAskingPlayer()
    {
        using var game = new Game("Astrid", "Bjorn");
        game.Create(Astrid, "Vikings", PartyVisibility.RequestToJoin);
        game.From(Bjorn, "FP_RequestBrowser");
        // One entry for Astrid's party, giving leader name and member count, sent to the asking
        // player.
        BrowserPartyEntry entry = PartyDirectory.DecodeBrowser((string)game.Sent(Bjorn, "FP_BrowserSnapshot").Single()[0]).Single();
        Assert.Equal(("Vikings", "Astrid", 1, PartyVisibility.RequestToJoin), (entry.Name, entry.LeaderName, entry.Members, entry.Visibility));
    }

    [Fact]
    public void AnyoneJoinsAPublicPartyButNoOtherKind()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        game.From(Bjorn, "FP_Join", game.Create(Astrid, "Vikings"));
        // Members come in join order, creator first.
        Assert.Equal(new[] { 2L, 3L }, game.LastSnapshot(Bjorn)!.Members.Select(m => m.Id));
        game.From(Bjorn, "FP_Leave");
        foreach (PartyVisibility mode in new[] { PartyVisibility.RequestToJoin, PartyVisibility.InviteOnly })
        {
            game.From(Astrid, "FP_SetJoinMode", (int)mode);
            // Cara, id 4, is refused in both non-public modes, so only the public mode allows a
            // direct join.
            game.From(Cara, "FP_Join", game.LastSnapshot(Astrid)!.Id);
            Assert.Equal("This party is not open for direct joining.", game.Result(Cara));
        }
    }

    [Fact]
    public void TheLeaderAnswersJoinRequests()
    {
        using var game = new Game("Astrid", "Bjorn");
        string party = game.Create(Astrid, "Vikings", PartyVisibility.RequestToJoin);
        game.From(Bjorn, "FP_RequestJoin", party);
        // The leader is told who asked and for which party, and also gets the full list of pending
        // requests.
        Assert.Equal(new object[] { "Bjorn", "Vikings" }, game.Sent(Astrid, "FP_JoinRequestIncoming").Single());
        JoinRequestEntry request = PartyDirectory.DecodeJoinRequests((string)game.Sent(Astrid, "FP_JoinRequestsSnapshot").Last()[0]).Single();
        Assert.Equal((3L, "Bjorn"), (request.PlayerId, request.PlayerName));
        game.From(Astrid, "FP_JoinRequestResponse", 3L, false);
        // The declined request is dropped, so Bjorn may ask again below without being called a
        // duplicate.
        Assert.Equal("Your join request was declined.", game.Result(Bjorn));
        game.From(Bjorn, "FP_RequestJoin", party);
        game.From(Astrid, "FP_JoinRequestResponse", 3L, true);
        Assert.Equal("Your join request was accepted.", game.Result(Bjorn));
        Assert.Equal(2, game.LastSnapshot(Bjorn)!.Members.Count);
    }

    [Fact]
    public void JoinRequestRulesRefuseWrongModesDuplicatesMembersAndDroppedRequests()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        string party = game.Create(Astrid, "Vikings");
        // The default public mode takes direct joins, not requests.
        game.From(Bjorn, "FP_RequestJoin", party);
        Assert.Equal("This party does not accept join requests.", game.Result(Bjorn));
        game.From(Astrid, "FP_SetJoinMode", 1);
        game.From(Bjorn, "FP_RequestJoin", party);
        // A second request while the first is pending is refused.
        game.From(Bjorn, "FP_RequestJoin", party);
        Assert.Equal("Your join request is already pending.", game.Result(Bjorn));
        // Cara, now in her own party, may not ask to join another.
        game.Create(Cara, "Raiders");
        game.From(Cara, "FP_RequestJoin", party);
        Assert.Equal("You are already in a party.", game.Result(Cara));
        // Going back to public clears the pending list, and the leader's answer to the dropped
        // request is then refused.
        game.From(Astrid, "FP_SetJoinMode", 0);
        Assert.Empty(PartyDirectory.DecodeJoinRequests((string)game.Sent(Astrid, "FP_JoinRequestsSnapshot").Last()[0]));
        game.From(Astrid, "FP_JoinRequestResponse", 3L, true);
        Assert.Equal("Join request is no longer available.", game.Result(Astrid));
    }

    [Fact]
    public void InvitationsAreAnsweredAndMembersInviteOnlyWhenAllowed()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        string party = game.Create(Astrid, "Vikings", PartyVisibility.InviteOnly);
        game.From(Astrid, "FP_Invite", 3L);
        // The invite names the party id, the inviter and the party name.
        Assert.Equal(new object[] { party, "Astrid", "Vikings" }, game.Sent(Bjorn, "FP_InviteIncoming").Single());
        game.From(Bjorn, "FP_InviteResponse", party, false);
        Assert.Equal("Party invitation declined.", game.Result(Bjorn));
        // A declined invite adds no one.
        Assert.Single(game.LastSnapshot(Astrid)!.Members);
        game.From(Astrid, "FP_Invite", 3L);
        game.From(Bjorn, "FP_InviteResponse", party, true);
        Assert.Equal("Joined Vikings.", game.Result(Bjorn));
        // By default only the leader invites; Bjorn, now a member, is refused.
        game.From(Bjorn, "FP_Invite", 4L);
        Assert.Equal("You do not have permission to invite.", game.Result(Bjorn));
        Plugin.Settings.MembersCanInvite.Value = true;
        game.From(Bjorn, "FP_Invite", 4L);
        Assert.Equal(new object[] { party, "Bjorn", "Vikings" }, game.Sent(Cara, "FP_InviteIncoming").Single());
        // The setting is turned off again before Cara answers, and her acceptance is refused: the
        // inviter's permission is checked when the invite is answered, not only when it is sent.
        Plugin.Settings.MembersCanInvite.Value = false;
        game.From(Cara, "FP_InviteResponse", party, true);
        Assert.Equal("The inviter no longer has permission.", game.Result(Cara));
    }

    [Fact]
    public void InviteRulesRefuseSelfMembersOthersOfflineAndFullParties()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        string party = game.Create(Astrid, "Vikings");
        game.Create(Cara, "Raiders");
        game.From(Bjorn, "FP_Join", party);
        // Self (2), a member (3), a member of Cara's party (4) and an id with no online player
        // (99) are each refused with their own text.
        foreach ((long target, string refusal) in new[] { (2L, "You cannot invite yourself."), (3L, "That player is already in your party."), (4L, "Target is already in another party."), (99L, "Target is offline.") })
        {
            game.From(Astrid, "FP_Invite", target);
            Assert.Equal(refusal, game.Result(Astrid));
        }
        // Cara leaves Raiders so she is free to be invited; with a cap of two and Astrid and Bjorn
        // already in, her acceptance is refused as full.
        Plugin.Settings.MaxMembers.Value = 2;
        game.From(Cara, "FP_Leave");
        game.From(Astrid, "FP_Invite", 4L);
        game.From(Cara, "FP_InviteResponse", party, true);
        Assert.Equal("Party is full.", game.Result(Cara));
    }

    [Fact]
    public void OnlinePlayersToInviteAreThoseInNoPartyButTheAsker()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        game.Create(Astrid, "Vikings");
        game.Create(Bjorn, "Raiders");
        game.From(Astrid, "FP_RequestOnlinePlayers");
        var players = PartyDirectory.DecodeOnlinePlayers((string)game.Sent(Astrid, "FP_OnlinePlayersSnapshot").Single()[0]);
        // Astrid and Bjorn are in parties and the asker is left out, leaving Cara and the host;
        // Cara comes first although the host joined the world first.
        Assert.Equal(new[] { "Cara", "Host" }, players.Select(p => p.Name));
    }

    [Fact]
    public void LeadershipPassesToAnAssistantElseTheEarliestAndTheLastOutEndsTheParty()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        string party = game.CreateJoinedBy(Astrid, "Vikings", Bjorn, Cara);
        // No assistant yet, so leadership goes to the earliest remaining member, Bjorn (3).
        game.From(Astrid, "FP_Leave");
        Assert.Equal("You left the party.", game.Result(Astrid));
        Assert.Equal(3L, game.LastSnapshot(Cara)!.Leader);
        game.From(Astrid, "FP_Join", party);
        // Members is keyed by player id; Astrid rejoined last, so marking her assistant is what
        // makes her the next leader ahead of Cara, who joined earlier.
        PartyManager.Instance!.Get(party)!.Members[2L].Assistant = true;
        game.From(Bjorn, "FP_Leave");
        Assert.Equal(2L, game.LastSnapshot(Cara)!.Leader);
        game.From(Astrid, "FP_Leave");
        game.From(Cara, "FP_Leave");
        // The last member leaving ends the party rather than leaving it empty.
        Assert.Empty(PartyManager.Instance.Parties);
    }

    [Fact]
    public void OnlyTheLeaderKicksAndTheKickedPlayerIsTold()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        game.CreateJoinedBy(Astrid, "Vikings", Bjorn, Cara);
        // Bjorn is not the leader; 4 is Cara.
        game.From(Bjorn, "FP_Kick", 4L);
        Assert.Equal("You cannot kick that player.", game.Result(Bjorn));
        game.From(Astrid, "FP_Kick", 3L);
        Assert.Equal("You were removed from the party.", game.Result(Bjorn));
        // The kicked player gets an empty snapshot.
        Assert.Null(game.LastSnapshot(Bjorn));
        Assert.Equal(2, game.LastSnapshot(Cara)!.Members.Count);
    }

    [Fact]
    public void OnlyTheLeaderTransfersLeadership()
    {
        using var game = new Game("Astrid", "Bjorn");
        game.From(Bjorn, "FP_Join", game.Create(Astrid, "Vikings"));
        game.From(Bjorn, "FP_TransferLeader", 3L);
        Assert.Equal("Only the leader may transfer leadership.", game.Result(Bjorn));
        game.From(Astrid, "FP_TransferLeader", 3L);
        // The result names the new leader, not the id.
        Assert.Equal("Leadership transferred to Bjorn.", game.Result(Astrid));
        Assert.Equal(3L, game.LastSnapshot(Bjorn)!.Leader);
    }

    [Fact]
    public void OnlyTheLeaderDisbandsAndEveryMemberGetsAnEmptySnapshot()
    {
        using var game = new Game("Astrid", "Bjorn");
        game.From(Bjorn, "FP_Join", game.Create(Astrid, "Vikings"));
        // Refused for a plain member.
        game.From(Bjorn, "FP_Disband");
        Assert.Equal("Only the leader may disband.", game.Result(Bjorn));
        game.From(Astrid, "FP_Disband");
        // Every member, the leader included, gets an empty snapshot.
        Assert.Null(game.LastSnapshot(Astrid));
        Assert.Null(game.LastSnapshot(Bjorn));
        Assert.Empty(PartyManager.Instance!.Parties);
    }

    [Fact]
    public void TheServerSendsEachMemberTheSnapshotEveryOneAndAHalfSeconds()
    {
        using var game = new Game("Astrid", "Bjorn");
        game.From(Bjorn, "FP_Join", game.Create(Astrid, "Vikings"));
        Player bjorn = Game.PlayerOf(3L);
        (bjorn.m_health, bjorn.m_maxHealth, bjorn.m_stamina, bjorn.m_maxStamina) = (40f, 120f, 20f, 80f);
        // Bjorn's stats must come back unchanged in the snapshot; at 30-40 he is 50 m from the
        // origin, where the other players still stand.
        bjorn.transform.position = new Vector3(30f, 0f, 40f);
        // Clearing the sent log leaves only snapshots sent by the timer.
        ZRoutedRpc.instance!.m_sent.Clear();
        // 31 frames of 0.1 s make 3.1 s, which holds two 1.5 s intervals, so Astrid gets exactly
        // two snapshots.
        game.Frames(31);
        Assert.Equal(2, game.Sent(Astrid, "FP_PartySnapshot").Count);
        PartySnapshot.MemberState member = game.LastSnapshot(Astrid)!.Members.Single(m => m.Id == 3L);
        Assert.Equal((40f, 120f, 20f, 80f, 50f, true), (member.Hp, member.MaxHp, member.Stamina, member.MaxStamina, member.Distance, member.Online));
        Assert.Equal(new Vector3(30f, 0f, 40f), member.Position);
    }

    [Fact]
    public void PartiesAreSavedAndComeBackFromTheNewOrTheLegacyPlace()
    {
        using var game = new Game();
        game.Type("party create Vikings");
        // The current save place under the config path; the file is moved out of it below.
        string folder = Path.Combine(game.ConfigPath, "__CALSAFEN", "WeldeTor");
        game.Restart();
        game.Type("party list");
        // The party made before the restart is listed with its one member.
        Assert.Contains("Vikings (1)", game.Output.Split("party list").Last());
        Directory.CreateDirectory(Path.Combine(game.ConfigPath, "WeldeTor"));
        // The save file moves to ConfigPath/WeldeTor, the legacy place, and the current folder is
        // deleted, so the next start can only find it there.
        File.Move(Path.Combine(folder, "PartyMembership.json"), Path.Combine(game.ConfigPath, "WeldeTor", "PartyMembership.json"));
        // A config file written by hand checks that settings are read from it at startup.
        File.WriteAllText(Path.Combine(game.ConfigPath, "dalbetra.weldetor.cfg"), "[UI]\nShowHP = false\n");
        Directory.Delete(folder, true);
        game.Restart();
        Assert.Equal("Vikings", PartyManager.Instance!.Parties.Single().Name);
        Assert.False(Plugin.Settings.ShowHp.Value);
        // With Persist off the disband is not written, so the saved party comes back after the
        // restart.
        Plugin.Settings.Persist.Value = false;
        game.Type("party disband");
        game.Restart();
        Assert.Single(PartyManager.Instance.Parties);
    }

    [Fact]
    public void PendingInvitesAndJoinRequestsOfPlayersWhoGoOfflineAreDropped()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        string party = game.Create(Astrid, "Vikings", PartyVisibility.RequestToJoin);
        game.From(Bjorn, "FP_RequestJoin", party);
        game.From(Astrid, "FP_Invite", 4L);
        // Both players go offline with a request and an invite pending; 60 frames of 0.1 s give
        // the server 6 s to drop them.
        StandInWorld.Disconnect(game.Peers[Bjorn]);
        StandInWorld.Disconnect(game.Peers[Cara]);
        game.Frames(60);
        Assert.Empty(PartyDirectory.DecodeJoinRequests((string)game.Sent(Astrid, "FP_JoinRequestsSnapshot").Last()[0]));
        // Cara returns with her old player id but as a new peer, so Peers is updated for From to
        // use the new uid; her old invite is still refused.
        game.Peers[Cara] = StandInWorld.Connect("Cara", 4L);
        game.From(Cara, "FP_InviteResponse", party, true);
        Assert.Equal("That invite is no longer valid.", game.Result(Cara));
    }

    [Fact]
    public void ThePartyConsoleCommandCreatesInvitesAcceptsKicksLeavesDisbandsAndLists()
    {
        using var game = new Game("Astrid");
        // Outputs are expected in order: no invite to accept, the creation as a centre message,
        // then "Player not found." for the unknown name.
        game.Type("party accept");
        game.Type("party create Vikings");
        game.Type("party invite Nobody");
        // Name lookup ignores case: "astrid" finds Astrid, who gets the only invite sent.
        game.Type("party invite astrid");
        game.From(Astrid, "FP_InviteResponse", PartyManager.Instance!.Parties.Single().PartyId, true);
        // The second "Player not found." counted below.
        game.Type("party kick Nobody");
        game.Type("party kick astrid");
        game.Type("party list");
        // The bare command prints usage, which includes "| kick <player> |".
        game.Type("party");
        game.Type("party disband");
        Assert.Contains("No active party invite.\n[Center] Party created.\nPlayer not found.\n", game.Output.Replace("\r", ""));
        Assert.Equal(2, game.Output.Split("Player not found.").Length - 1);
        Assert.Equal("You were removed from the party.", game.Result(Astrid));
        Assert.Contains("| kick <player> |", game.Output);
        Assert.Contains("Vikings (1)", game.Output);
        Assert.Single(game.Sent(Astrid, "FP_InviteIncoming"));
        Assert.Empty(PartyManager.Instance.Parties);
        game.Create(Astrid, "Raiders");
        // The host, id 1, is invited by Astrid and accepts through the console, then leaves,
        // leaving Astrid alone.
        game.From(Astrid, "FP_Invite", 1L);
        game.Type("party accept");
        Assert.Equal(2, PartyManager.Instance.Parties.Single().Members.Count);
        game.Type("party leave");
        Assert.Single(PartyManager.Instance.Parties.Single().Members);
    }

    [Fact]
    public void RequestsFromUnknownSendersAreIgnoredAndClientsAskTheServer()
    {
        using (var game = new Game("Astrid"))
        {
            // 9999 is no connected peer's uid, so the request changes nothing.
            ZRoutedRpc.instance!.Receive(9999L, "FP_CreateParty", "Ghosts", 0);
            Assert.Empty(PartyManager.Instance!.Parties);
        }
        // A client host sends its console command to the server, uid 1, and keeps no party
        // locally.
        using var client = new Game(false);
        client.Type("party create Vikings");
        Assert.Contains(ZRoutedRpc.instance!.m_sent, call => call.Target == 1L && call.Method == "FP_CreateParty" && (string)call.Args[0] == "Vikings");
        Assert.Empty(PartyManager.Instance!.Parties);
    }

    [Fact]
    public void PartyRpcsWorkAgainAfterJoiningAnotherWorld()
    {
        using var game = new Game();
        // Leaving destroys the world's objects, but the plugin object was not made by StandInWorld
        // and stays; after a new world and one frame its command must still work.
        StandInWorld.Leave();
        StandInWorld.Join("Host", 1L, true);
        game.Frames();
        game.Type("party create Vikings");
        Assert.Equal("Vikings", PartyManager.Instance!.Parties.Single().Name);
    }
}
