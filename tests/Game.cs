using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using WeldeTor.Network;
using WeldeTor.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeTor.Tests;

/// <summary>A stand-in game with WeldeTor loaded as BepInEx loads it: "Host" (id 1) and the named players (ids 2, 3, ...).</summary>
internal sealed class Game : IDisposable
{
    /// <summary>
    /// Read once when the type is first used, so Dispose can put back the real output however many
    /// Games came before.
    /// </summary>
    private static readonly TextWriter console = System.Console.Out;
    private readonly StringWriter output = new();
    private readonly string[] names;
    /// <summary>
    /// A fresh folder per Game keeps saved parties and settings from leaking between tests; Restart
    /// keeps the same folder so the plugin finds what it saved.
    /// </summary>
    internal readonly string ConfigPath = Directory.CreateTempSubdirectory("weldetor").FullName;
    internal ZNetPeer[] Peers = Array.Empty<ZNetPeer>();

    /// <summary>
    /// With server false the host joins as a client of a dedicated server peer with uid 1, and its
    /// party requests go there. Output and config path are set before Start so the plugin's startup
    /// lines are captured and its files land in this Game's folder.
    /// </summary>
    internal Game(bool server, params string[] others)
    {
        names = others;
        System.Console.SetOut(output);
        BepInEx.Paths.ConfigPath = ConfigPath;
        Start(server);
    }

    internal Game(params string[] others) : this(true, others) { }

    internal string Output => output.ToString();

    internal void Start(bool server = true)
    {
        StandInWorld.Join("Host", 1L, server);
        // ToArray connects the players once here; the Select alone is lazy and would connect new
        // peers each time Peers was enumerated.
        Peers = names.Select((name, index) => StandInWorld.Connect(name, index + 2L)).ToArray();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // PartyHud's snapshot and pending invite are static and survive the previous Game, so they
        // are cleared before the first frames.
        PartyHud.SetSnapshot(null);
        PartyHud.PendingInviteId = "";
        Frames(2);
    }

    /// <summary>Quits the game and starts it again: the plugin is loaded anew and finds its files.</summary>
    internal void Restart()
    {
        // Start runs with its default, so a Game made as a client comes back as the server.
        DestroyAll();
        Start();
    }

    internal void Frames(int count = 1, float seconds = 0.1f)
    {
        // Each frame advances time by seconds, so Frames(16) at the default 0.1 s covers 1.6 s.
        for (int frame = 0; frame < count; frame++) Time.Frame(seconds);
    }

    internal void Type(string line)
    {
        // Runs the line as the local host player would type it, then lets one frame pass so its
        // results show.
        Console.instance!.TryRunCommand(line);
        Frames();
    }

    /// <summary>
    /// The peer index picks Peers[peer].m_uid as the sender, as if that player's client had called
    /// the RPC on this server.
    /// </summary>
    internal void From(int peer, string rpc, params object[] values) => ZRoutedRpc.instance!.Receive(Peers[peer].m_uid, rpc, values);

    /// <summary>
    /// Reads the recorded routed RPCs by target uid and method, oldest first.
    /// </summary>
    internal List<object[]> Sent(int peer, string rpc) =>
        ZRoutedRpc.instance!.m_sent.Where(call => call.Target == Peers[peer].m_uid && call.Method == rpc).Select(call => call.Args).ToList();

    /// <summary>
    /// The newest result message to that peer; it throws if none was sent.
    /// </summary>
    internal string Result(int peer) => (string)Sent(peer, "FP_Result").Last()[0];

    internal string Create(int peer, string name, WeldeTor.Core.PartyVisibility mode = default)
    {
        From(peer, "FP_CreateParty", name, (int)mode);
        // The creator's latest snapshot holds the new party id; this throws if the peer has no
        // snapshot or an empty one.
        return LastSnapshot(peer)!.Id;
    }

    /// <summary>The leader's public party, which each of the other peers then joins.</summary>
    internal string CreateJoinedBy(int leader, string name, params int[] members)
    {
        string party = Create(leader, name);
        foreach (int member in members) From(member, "FP_Join", party);
        return party;
    }

    internal PartySnapshot? LastSnapshot(int peer)
    {
        string payload = (string)Sent(peer, "FP_PartySnapshot").Last()[0];
        // An empty payload means the peer is in no party, as after a kick or disband, and reads as
        // null.
        return payload.Length == 0 ? null : PartySnapshot.Decode(payload);
    }

    /// <summary>
    /// Looks up by player id, not peer index: PlayerOf(3L) is Bjorn.
    /// </summary>
    internal static Player PlayerOf(long id) => Player.GetAllPlayers().First(player => player.GetPlayerID() == id);

    /// <summary>
    /// Only objects active in the hierarchy count, so a closed panel or hidden button gives null.
    /// </summary>
    internal static GameObject? Find(string name) =>
        Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(go => go.name == name && go.activeInHierarchy);

    /// <summary>
    /// Joins the texts of active TMP_Text objects under root line by line; a missing root gives "".
    /// </summary>
    internal static string Texts(string root) =>
        string.Join("\n", Find(root)?.GetComponentsInChildren<TMP_Text>(false).Select(text => text.text) ?? Array.Empty<string>());

    internal void Click(string name)
    {
        // A test may name the object itself or just the button label, which is tried with the
        // "WeldeTor Button " prefix.
        GameObject target = Find(name) ?? Find("WeldeTor Button " + name) ?? throw new InvalidOperationException("No " + name);
        foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>())
            handler.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
        Frames();
    }

    internal void Drag(string name, Vector2 from, Vector2 to)
    {
        GameObject target = Find(name)!;
        // The same pointer data goes through down, drag, up and click while moving from from to
        // to, so a test can check that a drag is not taken as a click; no frame runs afterwards.
        var pointer = new PointerEventData { button = PointerEventData.InputButton.Left, position = from };
        foreach (IPointerDownHandler handler in target.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(pointer);
        pointer.position = to;
        foreach (IDragHandler handler in target.GetComponents<IDragHandler>()) handler.OnDrag(pointer);
        foreach (IPointerUpHandler handler in target.GetComponents<IPointerUpHandler>()) handler.OnPointerUp(pointer);
        foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(pointer);
    }

    private static void DestroyAll()
    {
        // Destroys every object, the plugin's BepInEx_Manager included, before StandInWorld
        // forgets its own list.
        foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)) Object.Destroy(go);
        StandInWorld.Leave();
    }

    public void Dispose()
    {
        DestroyAll();
        // Input state is static, so a Ctrl held by a test is released here.
        Input.Hold(KeyCode.LeftControl, false);
        System.Console.SetOut(console);
    }
}
