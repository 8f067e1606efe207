// Stand-in for Valheim starting a world (the host's part): the network as server or client, the
// local player, other online players connected as peers, and the game UI objects that plugins find.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

public static class StandInWorld
{
    private static readonly List<GameObject> objects = new();
    private static long nextPeer = 100;

    /// <summary>Joins a world as its listen-server host, or as a client of a dedicated server peer.</summary>
    public static Player Join(string localName, long localPlayerId, bool server)
    {
        ZNet net = Spawn("_NetScene", typeof(ZNet)).GetComponent<ZNet>();
        net.m_uid = nextPeer++;
        net.m_isServer = server;
        if (!server) net.GetPeers().Add(new ZNetPeer { m_uid = 1L, m_server = true, m_playerName = "server" });
        Player.m_localPlayer = SpawnPlayer(localName, localPlayerId, net.m_uid);
        Spawn("Hud", typeof(RectTransform), typeof(Hud));
        Spawn("Minimap", typeof(RectTransform), typeof(Canvas), typeof(Minimap));
        Spawn("InventoryGui", typeof(RectTransform), typeof(InventoryGui));
        Spawn("TextInput", typeof(RectTransform), typeof(TextInput));
        Spawn("Chat", typeof(Chat));
        Spawn("Console", typeof(Console));
        Spawn("Main Camera", typeof(Camera), typeof(GameCamera));
        Spawn("MessageHud", typeof(MessageHud));
        Spawn("EventSystem", typeof(EventSystem));
        return Player.m_localPlayer;
    }

    /// <summary>Another online player, connected as a peer whose character ZDO holds the player id.</summary>
    public static ZNetPeer Connect(string name, long playerId)
    {
        var peer = new ZNetPeer { m_uid = nextPeer++, m_playerName = name };
        peer.m_characterID = SpawnPlayer(name, playerId, peer.m_uid).GetComponent<ZNetView>().GetZDO()!.m_uid;
        ZNet.instance!.GetPeers().Add(peer);
        return peer;
    }

    public static void Disconnect(ZNetPeer peer)
    {
        ZNet.instance!.GetPeers().Remove(peer);
        foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (view.GetZDO()?.m_uid == peer.m_characterID) Object.Destroy(view.gameObject);
    }

    /// <summary>Leaves the world: its network, players and UI go; plugins stay loaded.</summary>
    public static void Leave()
    {
        foreach (GameObject go in objects) Object.Destroy(go);
        objects.Clear();
    }

    private static Player SpawnPlayer(string name, long playerId, long owner)
    {
        Player player = Spawn("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        player.m_name = name;
        player.m_playerID = playerId;
        ZDO zdo = ZDOMan.instance!.CreateNewZDO(owner);
        zdo.Set(ZDOVars.s_playerID, playerId);
        player.GetComponent<ZNetView>().m_zdo = zdo;
        return player;
    }

    private static GameObject Spawn(string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        objects.Add(go);
        return go;
    }
}
