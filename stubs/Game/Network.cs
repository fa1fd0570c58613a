// Stand-in for the game's network and session: the game and its menu, this machine as the server
// (ZNet), routed RPCs delivered in-process, packages of written values, the ZDOs kept by zone,
// the sign text box, and the random events. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The running game; its Start follows the scene's load.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    void Awake() => instance = this;
    void Start() { }
}

/// <summary>The in-game menu, opened by Escape or the pad's menu button.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool open;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.open;

    void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu")) { open = !open; }
    }
}

/// <summary>This machine's session; here it is always the server.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }
    public bool IsServer() => true;
}

/// <summary>Calls by name to a peer; this machine is the only peer, so every call arrives here at once.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Delegate> handlers = new();

    public long GetServerPeerID() => 1L;
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name] = f;

    /// <summary>Packages travel as their bytes, so the handler reads a fresh one from the start.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!handlers.TryGetValue(methodName, out Delegate handler)) { return; }
        object[] sent = Array.ConvertAll(parameters, p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p);
        handler.DynamicInvoke([GetServerPeerID(), .. sent]);
    }
}

/// <summary>Values written one after another, and read back in the same order.</summary>
public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() : this([]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;

    public void Write(int v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }

    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
    public Vector2s(int x, int y) : this((short)x, (short)y) { }
}

public partial class ZoneSystem
{
    public readonly Dictionary<GlobalKeys, float> m_globalKeyValues = new();

    public struct SectorIndex
    {
        public Vector2s Sector;
        public SectorIndex(Vector2s sector) { Sector = sector; }
    }

    /// <summary>The 64 m zone the point is in, zone (0, 0) centred on the origin.</summary>
    public static Vector2s GetZone(Vector3 point) => new(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = m_globalKeyValues.TryGetValue(key, out float v) ? v : 0f;
        return m_globalKeys.Contains(key);
    }
}

/// <summary>Every network object's ZDO, found by the zone it stands in.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; } = new();
    readonly HashSet<ZDO> all = new();

    internal void Add(ZDO zdo) => all.Add(zdo);
    internal void Remove(ZDO zdo) => all.Remove(zdo);

    /// <summary>Adds the ZDOs in the zone, once per zone for the given set of zones seen.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> sectors)
    {
        if (!sectors.Add(new ZoneSystem.SectorIndex(sector))) { return; }
        foreach (ZDO zdo in all)
        {
            Vector2s z = ZoneSystem.GetZone(zdo.GetPosition());
            if (z.x == sector.x && z.y == sector.y) { objects.Add(zdo); }
        }
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The text box: a request waits until the player enters the text.</summary>
public class TextInput
{
    public static TextInput instance { get; } = new();
    TextReceiver waiting;
    int limit;
    public string m_topic = "";

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        waiting = sign;
        m_topic = topic;
        limit = charLimit;
    }

    public bool IsVisible() => waiting != null;

    /// <summary>The host's part: the player types the text and presses Enter.</summary>
    public void OnEnter(string text)
    {
        TextReceiver sign = waiting;
        waiting = null;
        sign?.SetText(text.Length > limit ? text.Substring(0, limit) : text);
    }
}

public class RandomEvent
{
}

/// <summary>Raids and boss events; the host starts one by setting it.</summary>
public class RandEventSystem
{
    public static RandEventSystem instance { get; } = new();
    public RandomEvent m_bossEvent;
    public RandomEvent GetBossEvent() => m_bossEvent;
}
