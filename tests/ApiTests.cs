/*
 * Checks WeldeTorApi, the static query, event and reward surface, against a Game whose party
 * changes arrive as RPCs from peers. From and Create take peer indexes while the API takes player
 * ids: peer 0 is Astrid with id 2, peer 1 is Bjorn with id 3, peer 2 is Cara with id 4, and the
 * host is id 1. The last test also sets FCW clan data and reads the compact HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EvtavelClanWarfare.Core;
using UnityEngine;
using WeldeTor.Core;
using WeldeTor.Network;
using WeldeTor.Rewards;
using Xunit;

namespace WeldeTor.Tests;

public class ApiTests
{
    [Fact]
    public void QueriesAnswerFromTheServersPartiesAsCopies()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        string party = game.Create(0, "Vikings");
        game.From(1, "FP_Join", party);
        // Bjorn, id 3, who joined Astrid's party; the result is edited below to show it is a copy.
        Party copy = WeldeTorApi.GetPartyForPlayer(3L);
        // The creator, Astrid with id 2, leads.
        Assert.Equal(("Vikings", 2L), (copy.Name, WeldeTorApi.GetLeader(party)));
        Assert.Equal(new[] { "Astrid", "Bjorn" }, WeldeTorApi.GetMembers(party).Select(m => m.Name));
        Assert.True(WeldeTorApi.AreInSameParty(2L, 3L) && WeldeTorApi.IsPartyLeader(2L));
        // Editing the returned copy must leave the server's party alone: the next assert still
        // reads the name Vikings and two members.
        copy.Name = "Changed";
        copy.Members.Clear();
        Assert.Equal(("Vikings", 2), (WeldeTorApi.GetParty(party).Name, WeldeTorApi.GetParty(party).Members.Count));
        // Cara, id 4, never joined, and "FP-none" names no party: absent cases answer null, empty,
        // false or leader 0 rather than throwing.
        Assert.Null(WeldeTorApi.GetPartyForPlayer(4L));
        Assert.Empty(WeldeTorApi.GetMembers("FP-none"));
        Assert.False(WeldeTorApi.AreInSameParty(4L, 5L) || WeldeTorApi.AreInSameParty(2L, 4L) || WeldeTorApi.IsPartyLeader(3L) || WeldeTorApi.IsPartyLeader(4L));
        Assert.Equal(0L, WeldeTorApi.GetLeader("FP-none"));
    }

    [Fact]
    public void EventsFireAsThePartyRpcsChangeParties()
    {
        using var game = new Game("Astrid", "Bjorn");
        var seen = new List<string>();
        Action<Party> created = p => seen.Add("created " + p.Name), disbanded = p => seen.Add("disbanded " + p.Name), leader = p => seen.Add("leader " + p.LeaderSteamId);
        Action<Party, long> joined = (p, id) => seen.Add("joined " + id), left = (p, id) => seen.Add("left " + id);
        // The events are static, so the handlers are removed again below; left attached they would
        // keep writing into this list during later tests.
        WeldeTorApi.OnPartyCreated += created; WeldeTorApi.OnPartyDisbanded += disbanded; WeldeTorApi.OnLeaderChanged += leader;
        WeldeTorApi.OnPlayerJoinedParty += joined; WeldeTorApi.OnPlayerLeftParty += left;
        game.From(1, "FP_Join", game.Create(0, "Vikings"));
        game.From(0, "FP_TransferLeader", 3L);
        game.From(0, "FP_Leave");
        game.From(1, "FP_Disband");
        WeldeTorApi.OnPartyCreated -= created; WeldeTorApi.OnPartyDisbanded -= disbanded; WeldeTorApi.OnLeaderChanged -= leader;
        WeldeTorApi.OnPlayerJoinedParty -= joined; WeldeTorApi.OnPlayerLeftParty -= left;
        // Astrid leaves after handing over leadership, so her leave fires no leader change, and
        // Bjorn's disband fires no left event for him.
        Assert.Equal(new[] { "created Vikings", "joined 3", "leader 3", "left 2", "disbanded Vikings" }, seen);
    }

    [Fact]
    public void ShareRewardGivesHalfToOtherMembersWithinAHundredMetres()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara");
        game.CreateJoinedBy(0, "Vikings", 1, 2);
        // Bjorn stands exactly 100 m from the origin (60² + 80² = 100²) and Cara stands 101 m
        // away, so the range check must include 100 and exclude 101.
        Game.PlayerOf(3L).transform.position = new Vector3(60f, 0f, 80f);
        Game.PlayerOf(4L).transform.position = new Vector3(0f, 0f, 101f);
        var eligible = new List<(long, PartyRewardType, float)>();
        Action<long, PartyRewardType, float> listener = (id, type, amount) => eligible.Add((id, type, amount));
        PartyRewardService.OnRewardEligible += listener;
        // Astrid shares 10 from the origin: Bjorn is the only other member in range and gets 10 /
        // 2 = 5, so the count is 1; Astrid herself gets nothing.
        int shared = WeldeTorApi.ShareReward(2L, PartyRewardType.Experience, 10f, Vector3.zero);
        // The host, id 1, is in no party, and an amount of 0 shares nothing, so both give 0.
        int none = WeldeTorApi.ShareReward(1L, PartyRewardType.Experience, 10f, Vector3.zero) + WeldeTorApi.ShareReward(2L, PartyRewardType.Experience, 0f, Vector3.zero);
        PartyRewardService.OnRewardEligible -= listener;
        Assert.Equal((1, 0), (shared, none));
        Assert.Equal(new[] { (3L, PartyRewardType.Experience, 5f) }, eligible);
    }

    [Fact]
    public void FcwClanTagsReachTheSnapshotTheInviteListAndTheHudWhenFcwIsLoaded()
    {
        // First a game with no FCW data, which must report no integration and give an empty clan
        // tag.
        using (var without = new Game("Astrid"))
        {
            Assert.Contains("FCW integration NO", without.Output);
            without.From(0, "FP_Join", without.Create(0, "Vikings"));
            Assert.Equal("", without.LastSnapshot(0)!.Members.Single().ClanTag);
        }
        // Clan data is set before this Game starts, and this time startup reports the integration.
        LoadFcw(3L, "WOLF");
        using var game = new Game("Astrid", "Bjorn");
        Assert.Contains("FCW integration YES", game.Output);
        string party = game.Create(0, "Vikings");
        game.From(0, "FP_RequestOnlinePlayers");
        // The online player list sent to Astrid already carries Bjorn's tag before he joins any
        // party.
        Assert.Equal("WOLF", PartyDirectory.DecodeOnlinePlayers((string)game.Sent(0, "FP_OnlinePlayersSnapshot").Single()[0]).Single(p => p.Name == "Bjorn").ClanTag);
        game.From(1, "FP_Join", party);
        // The host joins too, by routing FP_Join to its own uid, so the local client gets a party
        // snapshot and the compact HUD has something to show.
        ZRoutedRpc.instance!.InvokeRoutedRPC(ZNet.GetUID(), "FP_Join", party);
        game.Frames();
        Assert.Equal("WOLF", game.LastSnapshot(1)!.Members.Single(m => m.Id == 3L).ClanTag);
        Assert.Contains("Bjorn [WOLF]", Game.Texts("WeldeTor Compact HUD"));
        // A changed tag reaches the HUD within 16 frames of 0.1 s, with no new join.
        LoadFcw(3L, "BEAR");
        game.Frames(16);
        Assert.Contains("Bjorn [BEAR]", Game.Texts("WeldeTor Compact HUD"));
        Plugin.Settings.ShowClanTag.Value = false;
        game.Frames();
        Assert.DoesNotContain("[BEAR]", Game.Texts("WeldeTor Compact HUD"));
        // WarfareManager data is static and outlives this test, so the tag is emptied again.
        LoadFcw(3L, "");
    }

    /// <summary>
    /// NoInlining keeps the WarfareManager references in this method's own body, so the JIT meets
    /// them only when LoadFcw first runs, not when the test method is compiled before the game that
    /// must find no FCW integration.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LoadFcw(long player, string tag)
    {
        WarfareManager.Instance.Data.SetClan(7, tag);
        WarfareManager.Instance.Data.SetPlayerClan(player, 7);
    }
}
