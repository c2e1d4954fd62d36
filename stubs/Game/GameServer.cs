// Stand-in of the game server's classes: the network and its peers, the world's objects (ZDO),
// zones, item prefabs, inventories, routed calls and localization, only the members that the
// plug-in and the stand-in server call. Not the game: no simulation, no clients, no sockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNet
{
    public static ZNet instance;
    public string m_worldName = "";
    /// <summary>World seconds; the stand-in server advances it with its frames.</summary>
    public double m_netTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<string> m_adminList = new List<string>();

    public bool IsServer() => true;
    public string GetWorldName() => m_worldName;
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
}

public readonly record struct ZDOID(long m_id)
{
    public bool IsNone() => m_id == 0;
}

/// <summary>The keys of the values that the plug-in reads and writes on objects.</summary>
public static class ZDOVars
{
    public static readonly string s_text = "text", s_items = "items", s_inUse = "inUse",
        s_playerID = "playerID";
}

/// <summary>One world object: its position, owner and named values.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;
    public ZDOID m_uid;
    public Vector3 m_position;

    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; }
    public void Set(string name, object value) { m_values[name] = value; }
    public string GetString(string name, string defaultValue) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue) => Get(name, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue) => Get(name, defaultValue);
    private T Get<T>(string name, T defaultValue)
        => m_values.TryGetValue(name, out object v) && v is T t ? t : defaultValue;
}

public readonly record struct SimulationDistance(int area, int distantArea, bool includeDistant);

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly List<ZDO> m_objects = new List<ZDO>();

    /// <summary>The server's own session: what it owns, it sends.</summary>
    public static long GetSessionID() => 1;

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_objects.Count + 1), m_position = position };
        zdo.SetOwner(GetSessionID());
        m_objects.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.Find(z => z.m_uid == id);

    /// <summary>There are no clients to send to.</summary>
    public void ForceSendZDO(ZDOID id) { }

    /// <summary>The objects in the zone and in the zones within the area around it.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance,
        List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        sectorObjects.AddRange(m_objects.Where(z =>
        {
            Vector2i zone = ZoneSystem.GetZone(z.m_position);
            return Math.Abs(zone.x - sector.x) <= distance.area
                && Math.Abs(zone.y - sector.y) <= distance.area;
        }));
    }
}

public readonly record struct Vector2i(int x, int y);

public class ZoneSystem
{
    public static ZoneSystem instance;
    public bool LocationsGenerated = true;
    public readonly List<string> m_globalKeys = new List<string>();

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    /// <summary>Zones are 64 m squares centred on multiples of 64.</summary>
    public static Vector2i GetZone(Vector3 p)
        => new Vector2i((int)Math.Floor((p.x + 32f) / 64f), (int)Math.Floor((p.z + 32f) / 64f));
}

public class ZNetScene
{
    public static ZNetScene instance;
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly Dictionary<string, GameObject> m_items = new Dictionary<string, GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.TryGetValue(name, out GameObject g) ? g : null;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack;

        public class SharedData
        {
            public string m_name = "";
            public bool m_teleportable = true;
        }
    }
}

/// <summary>A container's items: stacks of item tokens.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void AddItem(string name, int stack)
    {
        m_inventory.Add(new ItemDrop.ItemData { m_shared = { m_name = name }, m_stack = stack });
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) AddItem(pkg.ReadString(), pkg.ReadInt());
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    public ZPackage() { m_stream = new MemoryStream(); }
    public ZPackage(byte[] data) { m_stream = new MemoryStream(data); }
    public void Write(int v) { new BinaryWriter(m_stream).Write(v); }
    public void Write(string v) { new BinaryWriter(m_stream).Write(v); }
    public int ReadInt() => new BinaryReader(m_stream).ReadInt32();
    public string ReadString() => new BinaryReader(m_stream).ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>
/// Calls between the server and the peers. A call to a peer is printed as its client would
/// receive it; a call from a peer runs the handler registered under its name.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions =
        new Dictionary<string, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Console.WriteLine("[→ " + (ZNet.instance.GetPeer(targetPeerID)?.m_playerName ?? targetPeerID.ToString())
            + "] " + methodName + ": " + string.Join(" ", parameters));
    }

    public void Receive(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out var f)) f(sender, parameters);
    }
}

/// <summary>The language files loaded by the game and its own translation of tokens.</summary>
public class Localization
{
    public static Localization instance;
    private static LocalizationSettings m_localizationSettings;
    private readonly Dictionary<string, string> m_translations;

    public Localization(IEnumerable<TextAsset> files, Dictionary<string, string> translations)
    {
        m_localizationSettings = new LocalizationSettings { Localizations = files.ToList() };
        m_translations = translations;
    }

    public string Localize(string text)
        => m_translations.TryGetValue(text.TrimStart('$'), out string s) ? s : text;
}

public class LocalizationSettings
{
    public List<TextAsset> Localizations;
}
