/*
 * Plays the host's UI as a player would, with the hotkey, clicks, typing and drags, and checks
 * what active objects show. It covers the hall window and its cursor handling, creating, browsing
 * with search and pages, inviting, member actions, join requests, the invitation popup, the
 * compact HUD and its settings, Ctrl-drag positions, minimap pins, a client of a dedicated server
 * and centre messages. The host is the local player, id 1; peers 0, 1 and on are ids 2, 3 and on.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using WeldeTor.Core;
using Xunit;
using Object = UnityEngine.Object;

namespace WeldeTor.Tests;

public class PartyHudTests
{
    /// <summary>
    /// Object names as Game.Find looks them up.
    /// </summary>
    private const string Hall = "WeldeTor Hall", Launcher = "WeldeTor PARTY Button", CompactHud = "WeldeTor Compact HUD";

    private static void Open(Game game)
    {
        // The same key opens and closes the hall; a frame passes so the plugin reads the press.
        Input.Press(Plugin.Settings.ParsedPartyHotkey);
        game.Frames();
    }

    private static void TypeInto(string text, bool submit = false)
    {
        // PartyNameInput holds the party name on the main page and the search text in the browser.
        TMP_InputField input = Game.Find("PartyNameInput")!.GetComponent<TMP_InputField>();
        input.text = text;
        // Invoking onEndEdit stands for pressing Enter.
        if (submit) input.onEndEdit.Invoke(text);
    }

    [Fact]
    public void TheHotkeyAndThePartyButtonOpenAndCloseTheHallWithTheCursorFree()
    {
        using var game = new Game();
        var before = (Cursor.visible, Cursor.lockState);
        Open(game);
        Assert.NotNull(Game.Find(Hall));
        // An open hall frees and shows the cursor and stops the game camera.
        Assert.Equal((true, CursorLockMode.None, false), (Cursor.visible, Cursor.lockState, GameCamera.instance!.enabled));
        Open(game);
        Assert.Null(Game.Find(Hall));
        // Closing puts back the cursor state from before and turns the camera on again.
        Assert.Equal((before.visible, before.lockState, true), (Cursor.visible, Cursor.lockState, GameCamera.instance.enabled));
        game.Click(Launcher);
        Assert.NotNull(Game.Find(Hall));
        game.Click("CLOSE");
        // With chat focused the hotkey does nothing, so typing a message cannot toggle the hall.
        Chat.instance!.m_focused = true;
        Open(game);
        Assert.Null(Game.Find(Hall));
    }

    [Fact]
    public void CreatePartyNeedsANameAndThenShowsTheParty()
    {
        using var game = new Game();
        Open(game);
        game.Click("CREATE PARTY");
        // Creating with an empty name is refused with a centre message.
        Assert.Contains("[Center] Enter a party name first.", game.Output);
        TypeInto("Vikings");
        // The mode is picked before creating; "▶ REQUEST" below marks it as selected.
        game.Click("REQUEST");
        game.Click("CREATE PARTY");
        string shown = Game.Texts(Hall);
        foreach (string part in new[] { "VIKINGS", "Members: 1", "JOIN MODE: REQUEST TO JOIN", "LEADER  Host", "LEAVE PARTY", "DISBAND", "INVITE PLAYER", "▶ REQUEST", "PUBLIC" })
            Assert.Contains(part, shown);
        Assert.Equal(PartyVisibility.RequestToJoin, PartyManager.Instance!.Parties.Single().Visibility);
    }

    [Fact]
    public void BrowsePartiesListsSearchesPagesAndJoins()
    {
        using var game = new Game("Astrid", "Bjorn", "Cara", "Dag", "Eir");
        game.Create(0, "Vikings");
        game.Create(1, "Raiders", PartyVisibility.RequestToJoin);
        game.Create(2, "Wolves", PartyVisibility.InviteOnly);
        game.Create(3, "Ravens");
        game.Create(4, "Bears");
        Open(game);
        game.Click("BROWSE PARTIES");
        string first = Game.Texts(Hall);
        // Five parties make two pages; both non-public modes show in the list.
        Assert.Contains("1 / 2", first);
        Assert.Contains("REQUEST TO JOIN", first);
        Assert.Contains("INVITE ONLY", first);
        game.Click("NEXT");
        Assert.Contains("2 / 2", Game.Texts(Hall));
        // The search matches a leader's name regardless of case: "bjorn" finds Raiders, led by
        // Bjorn, and hides Vikings.
        TypeInto("bjorn", submit: true);
        Assert.Contains("Raiders", Game.Texts(Hall));
        Assert.DoesNotContain("Vikings", Game.Texts(Hall));
        TMP_InputField search = Game.Find("PartyNameInput")!.GetComponent<TMP_InputField>();
        // While the search field has focus, 70 frames of refresh leave the same field in place, so
        // typing is not lost; once focus goes, the next frame rebuilds it.
        search.isFocused = true;
        game.Frames(70);
        Assert.Same(search, Game.Find("PartyNameInput")!.GetComponent<TMP_InputField>());
        search.isFocused = false;
        game.Frames();
        Assert.NotSame(search, Game.Find("PartyNameInput")!.GetComponent<TMP_InputField>());
        TypeInto("Ravens", submit: true);
        // The host joins Ravens, which is public, making two members.
        game.Click("JOIN");
        Assert.Equal(2, PartyManager.Instance!.Parties.Single(p => p.Name == "Ravens").Members.Count);
    }

    [Fact]
    public void InvitePlayerListsTheEligibleAndStaysOpenOverSnapshots()
    {
        using var game = new Game("Astrid", "Bjorn");
        game.Type("party create Vikings");
        Open(game);
        game.Click("INVITE PLAYER");
        // 40 frames span several 1.5 s snapshots and the list must still be showing.
        game.Frames(40);
        string shown = Game.Texts(Hall);
        Assert.Contains("ONLINE PLAYERS", shown);
        Assert.Contains("Astrid", shown);
        Assert.Contains("Bjorn", shown);
        // The INVITE that Click finds goes to Astrid, peer 0.
        game.Click("INVITE");
        Assert.Single(game.Sent(0, "FP_InviteIncoming"));
    }

    [Fact]
    public void AMembersActionsAreTransferAndKickForTheLeaderAndANoteForOthers()
    {
        using var game = new Game("Astrid", "Bjorn");
        string party = game.Create(0, "Vikings");
        game.Type("party create Raiders");
        // Bjorn joins the host's Raiders, so the host leads Bjorn.
        game.From(1, "FP_Join", PartyManager.Instance!.Parties.Single(p => p.Name == "Raiders").PartyId);
        Open(game);
        game.Click("MEMBER  Bjorn");
        Assert.Contains("PARTY MEMBER", Game.Texts(Hall));
        // As leader the host kicks Bjorn from the member panel.
        game.Click("KICK MEMBER");
        Assert.Equal("You were removed from the party.", game.Result(1));
        // The host leaves Raiders and joins Vikings through Astrid's invite, becoming a plain
        // member.
        game.Type("party leave");
        game.From(0, "FP_Invite", 1L);
        game.Type("party accept");
        game.Click("LEADER  Astrid");
        // A plain member gets a note, not the transfer button.
        Assert.Contains("Only the party leader can transfer leadership", Game.Texts(Hall));
        Assert.Null(Game.Find("WeldeTor Button TRANSFER LEADER"));
        Assert.Equal(2, PartyManager.Instance.Get(party)!.Members.Count);
    }

    [Fact]
    public void TheLeaderAcceptsOrDeclinesJoinRequestsFromTheHall()
    {
        using var game = new Game("Astrid", "Bjorn");
        game.Type("party create Vikings");
        // Astrid is not the leader, so this is refused; the REQUEST click in the hall below sets
        // the mode.
        game.From(0, "FP_SetJoinMode", 1);
        Open(game);
        game.Click("REQUEST");
        string party = PartyManager.Instance!.Parties.Single().PartyId;
        game.From(0, "FP_RequestJoin", party);
        game.From(1, "FP_RequestJoin", party);
        Assert.Contains("Bjorn", Game.Texts(Hall));
        // After ACCEPT answers Astrid's request, only Bjorn's remains for X to decline.
        game.Click("ACCEPT");
        game.Click("X");
        Assert.Equal("Your join request was accepted.", game.Result(0));
        Assert.Equal("Your join request was declined.", game.Result(1));
    }

    [Fact]
    public void AnInvitationPopupAcceptsOrDeclines()
    {
        using var game = new Game("Astrid");
        string party = game.Create(0, "Vikings");
        game.From(0, "FP_Invite", 1L);
        game.Frames();
        // The popup names the inviter and, on the next line, the party.
        Assert.Contains("Astrid invites you to join:\nVikings", Game.Texts("WeldeTor Invitation"));
        game.Click("DECLINE");
        Assert.Null(Game.Find("WeldeTor Invitation"));
        Assert.Single(PartyManager.Instance!.Get(party)!.Members);
        game.From(0, "FP_Invite", 1L);
        game.Frames();
        game.Click("ACCEPT");
        Assert.Null(Game.Find("WeldeTor Invitation"));
        Assert.Equal(2, PartyManager.Instance.Get(party)!.Members.Count);
    }

    [Fact]
    public void TheCompactHudShowsEachMemberByTheSettings()
    {
        using var game = new Game("Astrid");
        game.Type("party create Vikings");
        // Astrid stands 50 m from the origin with reduced health before she joins.
        Game.PlayerOf(2L).transform.position = new Vector3(0f, 0f, 50f);
        Game.PlayerOf(2L).m_health = 25f;
        game.From(0, "FP_Join", PartyManager.Instance!.Parties.Single().PartyId);
        game.Frames();
        string shown = Game.Texts(CompactHud);
        // "◆" marks the leader.
        foreach (string part in new[] { "PARTY  Vikings  [2]", "◆ Host", "Astrid", "50 m" }) Assert.Contains(part, shown);
        // The HP bar's width follows Astrid's 25 health.
        Assert.Contains(Game.Find(CompactHud)!.GetComponentsInChildren<RectTransform>(false), rect => rect.name == "HP" && rect.sizeDelta.x == 42f);
        Open(game);
        // The compact HUD hides while the hall is open.
        Assert.Null(Game.Find(CompactHud));
        game.Click("MEMBER  Astrid");
        game.Click("TRANSFER LEADER");
        // Opening again closes the hall, and the HUD comes back marking Astrid as leader.
        Open(game);
        Assert.Contains("◆ Astrid", Game.Texts(CompactHud));
        (Plugin.Settings.ShowHp.Value, Plugin.Settings.ShowDistance.Value) = (false, false);
        // With distance hidden, Astrid's offline state, shown in the distance slot, does not
        // appear, and HP bars go too.
        StandInWorld.Disconnect(game.Peers[0]);
        game.Frames(16);
        Assert.DoesNotContain("OFFLINE", Game.Texts(CompactHud));
        Assert.Null(Game.Find("HP"));
        Plugin.Settings.ShowDistance.Value = true;
        Game.PlayerOf(1L).m_health = 99f;
        game.Frames(16);
        // Once distance shows again, the offline member reads OFFLINE within 16 frames.
        Assert.Contains("OFFLINE", Game.Texts(CompactHud));
        Plugin.Settings.ShowHp.Value = true;
        game.Frames();
        Assert.NotNull(Game.Find("HP"));
        // The Hud is destroyed and made anew; within two frames the compact HUD is built again
        // under it.
        Object.Destroy(Hud.instance!.gameObject);
        game.Frames();
        new GameObject("Hud", typeof(RectTransform), typeof(Hud));
        game.Frames(2);
        Assert.Contains("PARTY  Vikings  [2]", Game.Texts(CompactHud));
    }

    [Fact]
    public void CtrlDragMovesAndSavesTheButtonAndHudAndResetPutsThemBack()
    {
        using var game = new Game();
        game.Type("party create Vikings");
        Vector3 home = Game.Find(Launcher)!.transform.position;
        // The launcher's default spot; the normalized values below divide by 1920 and 1080.
        Assert.Equal(new Vector3(1743.5f, 1034.5f, 0f), home);
        Input.Hold(KeyCode.LeftControl, true);
        // With Ctrl held the drag moves the launcher, and the trailing click must not open the
        // hall.
        game.Drag(Launcher, new Vector2(1743.5f, 1034.5f), new Vector2(943.5f, 534.5f));
        // Dragging the HUD far off the left edge is limited: its saved x is 149 / 1920, not
        // negative.
        game.Drag(CompactHud, Vector2.zero, new Vector2(-5000f, 0f));
        Input.Hold(KeyCode.LeftControl, false);
        Assert.Null(Game.Find(Hall));
        // Positions are saved as fractions of screen width and height: 943.5 / 1920 and 534.5 /
        // 1080.
        Assert.Equal((943.5f / 1920f, 534.5f / 1080f, true), (Plugin.Settings.PartyButtonNormalizedX.Value, Plugin.Settings.PartyButtonNormalizedY.Value, Plugin.Settings.PartyButtonPositionSaved.Value));
        Assert.Equal((149f / 1920f, true), (Plugin.Settings.HudNormalizedX.Value, Plugin.Settings.HudPositionSaved.Value));
        // Without Ctrl the drag leaves the launcher where it was.
        game.Drag(Launcher, new Vector2(943.5f, 534.5f), new Vector2(100f, 100f));
        Assert.Equal(new Vector3(943.5f, 534.5f, 0f), Game.Find(Launcher)!.transform.position);
        // Reset puts the launcher back home and clears both saved flags, the HUD's too.
        game.Click("RESET BUTTON");
        Assert.Equal(home, Game.Find(Launcher)!.transform.position);
        Assert.False(Plugin.Settings.PartyButtonPositionSaved.Value || Plugin.Settings.HudPositionSaved.Value);
    }

    [Fact]
    public void OtherOnlineMembersArePinnedOnTheMinimapAsTheyMove()
    {
        using var game = new Game("Astrid");
        game.Type("party create Vikings");
        game.From(0, "FP_Join", PartyManager.Instance!.Parties.Single().PartyId);
        Game.PlayerOf(2L).transform.position = new Vector3(10f, 0f, 20f);
        game.Frames(31);
        // Only Astrid gets a pin, named after her, at her position; the host is not pinned.
        Minimap.PinData pin = Minimap.instance!.m_pins.Single();
        Assert.Equal(("Party: Astrid", new Vector3(10f, 0f, 20f)), (pin.m_name, pin.m_pos));
        game.From(0, "FP_Leave");
        // A member who leaves loses the pin within 16 frames.
        game.Frames(16);
        Assert.Empty(Minimap.instance.m_pins);
        game.From(0, "FP_Join", PartyManager.Instance.Parties.Single().PartyId);
        // With pins off no pin appears; turning them on brings one back within 16 frames.
        Plugin.Settings.ShowPins.Value = false;
        game.Frames(31);
        Assert.Empty(Minimap.instance.m_pins);
        Plugin.Settings.ShowPins.Value = true;
        game.Frames(16);
        Assert.Single(Minimap.instance.m_pins);
        // After the host itself leaves, moving Astrid brings no new pin.
        game.Type("party leave");
        Game.PlayerOf(2L).transform.position = new Vector3(50f, 0f, 50f);
        game.Frames(31);
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Fact]
    public void AClientOfADedicatedServerShowsEachMembersDistanceFromItsOwnPlayer()
    {
        using var game = new Game(false);
        // The client's own player stands at (100, 0, 0).
        Player.m_localPlayer!.transform.position = new Vector3(100f, 0f, 0f);
        var snapshot = new WeldeTor.Network.PartySnapshot { Id = "p1", Name = "Vikings", Leader = 2L };
        snapshot.Members.Add(new() { Id = 1L, Name = "Host", Online = true, Position = new Vector3(100f, 0f, 0f) });
        snapshot.Members.Add(new() { Id = 2L, Name = "Freya", Online = true, Position = new Vector3(100f, 0f, 70f) });
        // The snapshot arrives straight from the server, uid 1; distances come from the client's
        // own position: 0 m to Host there and 70 m to Freya at (100, 0, 70).
        ZRoutedRpc.instance!.Receive(1L, "FP_PartySnapshot", snapshot.Encode(), "");
        game.Frames();
        string shown = Game.Texts(CompactHud);
        Assert.Contains("0 m", shown);
        Assert.Contains("70 m", shown);
    }

    [Fact]
    public void ResultsAndPartyChatShowAsCentreMessages()
    {
        using var game = new Game(false);
        // The server's result and party chat both come out as "[Center]" lines, the chat prefixed
        // with "[Party]" and the sender.
        ZRoutedRpc.instance!.Receive(1L, "FP_Result", "Party is full.", "");
        ZRoutedRpc.instance.Receive(1L, "FP_Chat", "Astrid", "To the boat!");
        Assert.Contains("[Center] Party is full.\n[Center] [Party] Astrid: To the boat!", game.Output.Replace("\r", ""));
    }
}
