// Stand-in for the game's world objects: the network singleton, the prefab registry, the item database and the
// local player, with the members the plug-ins use.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>True for a dedicated server; the world sets it.</summary>
    public static bool m_isDedicated;

    /// <summary>True for a server (dedicated or hosting); the world sets it.</summary>
    public static bool m_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    /// <summary>The world's id; the world sets it.</summary>
    public static long m_worldUID = 1234L;

    /// <summary>Leaving the scene ends the session, as logging out or stopping the server does.</summary>
    private void OnDestroy()
    {
        Shutdown();
        if (instance == this) instance = null;
    }

    public void Shutdown(bool save = true) { }
    public long GetWorldUID() { return m_worldUID; }
    public double GetTimeSeconds() { return Time.time; }
    public bool IsDedicated() { return m_isDedicated; }
    public bool IsServer() { return m_isServer; }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(peer => peer.m_uid == uid); }
    public ZNetPeer GetServerPeer() { return m_peers.Find(peer => peer.m_server); }

    /// <summary>The stand-in's own: takes a connected peer, as the game does when a connection is made.</summary>
    public void Connect(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        ZDOMan.instance.AddPeer(peer);
    }

    /// <summary>Drops the peer's connection.</summary>
    public void Disconnect(ZNetPeer peer) { m_peers.Remove(peer); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) { return m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null; }
    /// <summary>Whether the point lies within the zones around refPoint that a peer keeps loaded (2 zones each way).</summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2i zone = ZoneSystem.GetZone(point), center = ZoneSystem.GetZone(refPoint);
        return System.Math.Abs(zone.x - center.x) <= 2 && System.Math.Abs(zone.y - center.y) <= 2;
    }

    public GameObject GetPrefab(int hash) { return m_prefabs.Find(prefab => prefab.name.GetStableHashCode() == hash); }

    /// <summary>The object in play for each ZDO.</summary>
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
        foreach (var item in m_items) item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }
}

/// <summary>The game session: the world level of its items, and Start once the scene runs.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake() { instance = this; }
    private void Start() { }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public enum GlobalKeys { NoCraftCost, NoBuildCost }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>The world's global keys that are set (a boss's defeat key, say); a run sets them.</summary>
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    public float m_waterLevel = 30f;
    /// <summary>How many zones each way around a peer stay loaded.</summary>
    public int m_activeArea = 2;
    /// <summary>The placed locations (a run adds them) and their map icons by location name.</summary>
    public readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    public readonly Dictionary<string, string> m_locationIcons = new Dictionary<string, string>();

    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (var location in m_locationInstances)
            if (location.m_name == name && Vector3.Distance(location.m_position, point) < best) { closest = location; best = Vector3.Distance(location.m_position, point); }
        return best < float.MaxValue;
    }

    /// <summary>The 64 m zone a position lies in.</summary>
    public static Vector2i GetZone(Vector3 point) { return new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f)); }

    /// <summary>Lava lies in patches of the Ashlands.</summary>
    public bool IsLava(Vector3 position, bool defaultTrue = false)
    {
        return WorldGenerator.instance.GetBiome(position) == Heightmap.Biome.AshLands && Mathf.Sin(position.x / 40f) * Mathf.Cos(position.z / 40f) > 0.5f;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        icons.Clear();
        foreach (var location in m_locationInstances)
            if (m_locationIcons.TryGetValue(location.m_name, out var icon)) icons[location.m_position] = icon;
    }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key.ToString()); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
}

/// <summary>The screens that take the keyboard; a run opens them by setting m_visible.</summary>
public class Console : MonoBehaviour { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public class Menu : MonoBehaviour { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public class TextInput : MonoBehaviour { public static bool m_visible; public static bool IsVisible() { return m_visible; } }

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() { return m_focused; }
}
