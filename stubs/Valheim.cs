// Stand-in for the game Valheim (its global-namespace classes): players, the console, the network
// (ZNet, ZRoutedRpc, ZPackage, ZDOs) and the game UI that WeldeTor reads. Calls to other peers are
// recorded and printed, since those players' games are not here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Player : MonoBehaviour
{
    public static Player? m_localPlayer;
    private static readonly List<Player> s_players = new();
    public string m_name = "";
    public long m_playerID;
    public float m_health = 100f, m_maxHealth = 100f, m_stamina = 50f, m_maxStamina = 50f;

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    private void Awake() => s_players.Add(this);
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public sealed class ConsoleEventArgs
    {
        public string[] Args = Array.Empty<string>();
        public Terminal Context = null!;
    }

    public sealed class ConsoleCommand
    {
        internal readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command] = this;
        }
    }

    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>Runs a typed line: its first word names the command, all its words are the Args.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0], out ConsoleCommand? command)) command.action(new ConsoleEventArgs { Args = words, Context = this });
        else AddString("Unknown command " + words[0]);
    }
}

public sealed class Console : Terminal
{
    public static Console? instance;
    public bool m_visible;
    public static bool IsVisible() => instance != null && instance.m_visible;
    private void Awake() => instance = this;
}

public sealed class Chat : Terminal
{
    public static Chat? instance;
    public bool m_focused, m_dialogVisible;
    public bool HasFocus() => m_focused;
    public bool IsChatDialogWindowVisible() => m_dialogVisible;
    private void Awake() => instance = this;
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    internal bool m_server;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet? instance;
    internal long m_uid;
    internal bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new();

    public static long GetUID() => instance == null ? 0L : instance.m_uid;
    public bool IsServer() => m_isServer;
    public ZNetPeer? GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer? GetServerPeer() => m_peers.FirstOrDefault(peer => peer.m_server);

    private void Awake()
    {
        instance = this;
        new ZRoutedRpc();
        new ZDOMan();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }
}

/// <summary>Routed RPCs: a call to this machine runs its handler at once; a call to another peer is recorded and printed.</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc? instance;
    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new();
    public readonly List<(long Target, string Method, object[] Args)> m_sent = new();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> handler) => handlers[name] = (sender, _) => handler(sender);
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = (sender, package) => handler(sender, Read<T>(package));
    public void Register<T, U>(string name, Action<long, T, U> handler) => handlers[name] = (sender, package) => handler(sender, Read<T>(package), Read<U>(package));
    public void Register<T, U, V>(string name, Action<long, T, U, V> handler) => handlers[name] = (sender, package) => handler(sender, Read<T>(package), Read<U>(package), Read<V>(package));

    /// <summary>
    /// A target of 0, the game's address for everybody, is only recorded here unless this machine's
    /// UID is 0, while the game also runs such a call locally.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZNet.GetUID()) { Receive(targetPeerID, methodName, parameters); return; }
        m_sent.Add((targetPeerID, methodName, parameters));
        string target = ZNet.instance?.GetPeer(targetPeerID)?.m_playerName ?? targetPeerID.ToString();
        System.Console.WriteLine("RPC " + methodName + " -> " + target + ": " + string.Join(", ", parameters));
    }

    /// <summary>A call arriving from a peer: its values go through a package, as on the wire, to the handler.</summary>
    public void Receive(long senderPeerID, string methodName, params object[] parameters)
    {
        // Only int, long, string, bool, float and Vector3 are accepted here, whereas the game's
        // serializer also takes others, such as ZDOID and ZPackage.
        var package = new ZPackage();
        foreach (object value in parameters)
            switch (value)
            {
                case int number: package.Write(number); break;
                case long number: package.Write(number); break;
                case string text: package.Write(text); break;
                case bool flag: package.Write(flag); break;
                case float number: package.Write(number); break;
                case Vector3 vector: package.Write(vector); break;
                default: throw new ArgumentException("Unsupported RPC value " + value);
            }
        if (handlers.TryGetValue(methodName, out Action<long, ZPackage>? handler)) handler(senderPeerID, new ZPackage(package.GetArray()));
    }

    private static T Read<T>(ZPackage package)
    {
        object value = typeof(T) == typeof(int) ? package.ReadInt() : typeof(T) == typeof(long) ? package.ReadLong()
            : typeof(T) == typeof(bool) ? package.ReadBool() : typeof(T) == typeof(float) ? package.ReadSingle()
            : typeof(T) == typeof(Vector3) ? package.ReadVector3() : package.ReadString();
        return (T)value;
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(bool value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public string ReadString() => reader.ReadString();
    public bool ReadBool() => reader.ReadBoolean();
    public float ReadSingle() => reader.ReadSingle();
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public byte[] GetArray() => stream.ToArray();
}

public record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly int s_playerID = 0x5A1D;
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, long> longs = new();
    public long GetLong(int hash, long defaultValue) => longs.TryGetValue(hash, out long value) ? value : defaultValue;
    internal void Set(int hash, long value) => longs[hash] = value;
}

public sealed class ZDOMan
{
    public static ZDOMan? instance;
    private readonly Dictionary<ZDOID, ZDO> zdos = new();
    private uint nextId;

    internal ZDOMan() => instance = this;

    public ZDO? GetZDO(ZDOID id) => zdos.TryGetValue(id, out ZDO? zdo) ? zdo : null;

    internal ZDO CreateNewZDO(long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(owner, ++nextId) };
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    internal ZDO? m_zdo;
    public ZDO? GetZDO() => m_zdo;
}

public sealed class Minimap : MonoBehaviour
{
    public static Minimap? instance;
    public RawImage m_mapImageSmall = null!;
    public readonly List<PinData> m_pins = new();
    public bool m_inTextInput;

    public enum PinType
    {
        Player = 10
    }

    public sealed class PinData
    {
        public string m_name = "";
        public Vector3 m_pos;
    }

    public static bool InTextInput() => instance != null && instance.m_inTextInput;

    /// <summary>
    /// Keeps only the position and name, dropping type, save, checked state, owner and author,
    /// which the game stores on the pin.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, string? author)
    {
        var pin = new PinData { m_pos = pos, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private void Awake()
    {
        instance = this;
        var small = new GameObject("small", typeof(RectTransform), typeof(RawImage));
        small.transform.SetParent(transform, false);
        var rect = small.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = new Vector2(-20f, -60f);
        rect.sizeDelta = new Vector2(200f, 200f);
        m_mapImageSmall = small.GetComponent<RawImage>();
    }
}

public sealed class Hud : MonoBehaviour
{
    public static Hud? instance;
    private void Awake() => instance = this;
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera? instance;
    private void Awake() => instance = this;
}

public sealed class MessageHud : MonoBehaviour
{
    public static MessageHud? instance;

    public enum MessageType
    {
        Center = 2
    }

    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine("[" + type + "] " + text);
    private void Awake() => instance = this;
}

public sealed class UIInputHandler : MonoBehaviour
{
}

public sealed class UIDragHandler : MonoBehaviour
{
}

/// <summary>The inventory window, whose button, texts and window image the party window copies.</summary>
public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui? instance;
    public Button? m_takeAllButton, m_craftButton, m_dropButton;
    public RectTransform? m_inventoryRoot;
    public TMP_Text? m_craftingStationName, m_recipeDecription, m_weight;

    private void Awake()
    {
        instance = this;
        var bodyFont = new TMP_FontAsset { name = "Valheim-AveriaSerifLibre" };
        var headingFont = new TMP_FontAsset { name = "Valheim-Norse" };
        var root = StandInUi.Add(transform, "Player", new Vector2(600f, 400f), typeof(Image));
        root.GetComponent<Image>().sprite = new Sprite { name = "woodpanel_playerinventory" };
        m_inventoryRoot = root.GetComponent<RectTransform>();
        var button = StandInUi.Add(root.transform, "TakeAll", new Vector2(120f, 30f), typeof(Image), typeof(Button), typeof(UIInputHandler));
        button.GetComponent<Image>().sprite = new Sprite { name = "button" };
        StandInUi.Label(button.transform, "Text", "Take all", bodyFont);
        m_takeAllButton = button.GetComponent<Button>();
        m_craftingStationName = StandInUi.Label(root.transform, "StationName", "Workbench", headingFont);
        m_recipeDecription = StandInUi.Label(root.transform, "Description", "", bodyFont);
        m_weight = StandInUi.Label(root.transform, "Weight", "0/300", bodyFont);
    }
}

/// <summary>The game's text input dialog: an input field with a placeholder, on a panel shown while typing.</summary>
public sealed class TextInput : MonoBehaviour
{
    public static TextInput? instance;
    public TMP_InputField m_inputField = null!;
    public GameObject m_panel = null!;

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    private void Awake()
    {
        instance = this;
        m_panel = StandInUi.Add(transform, "panel", new Vector2(500f, 200f), typeof(Image));
        m_panel.GetComponent<Image>().sprite = new Sprite { name = "panel_bkg" };
        GameObject field = StandInUi.Add(m_panel.transform, "InputField", new Vector2(400f, 40f), typeof(Image), typeof(TMP_InputField));
        m_inputField = field.GetComponent<TMP_InputField>();
        m_inputField.placeholder = StandInUi.Label(field.transform, "Placeholder", "Enter text", null);
        m_panel.SetActive(false);
    }
}

internal static class StandInUi
{
    internal static GameObject Add(Transform parent, string name, Vector2 size, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        go.GetComponent<RectTransform>().sizeDelta = size;
        return go;
    }

    internal static TMP_Text Label(Transform parent, string name, string text, TMP_FontAsset? font)
    {
        var label = Add(parent, name, new Vector2(100f, 24f), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        label.text = text;
        label.font = font;
        return label;
    }
}
