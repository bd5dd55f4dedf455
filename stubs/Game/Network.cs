// Stand-in for the game's network layer, with the members the plug-ins use. ZPackage really serialises; ZDOs hold
// their values, owner and data revision in ZDOMan; a ZNetView gets a ZDO when it wakes and,
// while this peer owns it, keeps its position with the object's. A peer's ZRpc is one end of a
// pair made by ZRpc.Pair: Invoke on one end reaches the handler registered on the other, at once, so a run can play
// the other end of a connection. A routed RPC to this peer (or to everybody) is handled here; one to another peer
// goes through that peer's ZRpc (a client sends every routed RPC to the server, which handles or forwards it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i + 1 < str.Length) hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    /// <summary>The object's name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID id && Equals(id); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>A byte buffer written and read in order.</summary>
public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) { writer.Write(data); }
    public void Write(long data) { writer.Write(data); }
    public void Write(float data) { writer.Write(data); }
    public void Write(bool data) { writer.Write(data); }
    public void Write(string data) { writer.Write(data); }
    public void Write(byte[] array) { writer.Write(array.Length); writer.Write(array); }
    public void Write(ZPackage package) { Write(package.GetArray()); }
    public void Write(Vector3 v3) { writer.Write(v3.x); writer.Write(v3.y); writer.Write(v3.z); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }

    public int ReadInt() { return reader.ReadInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public string ReadString() { return reader.ReadString(); }
    public byte[] ReadByteArray() { return reader.ReadBytes(reader.ReadInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public Vector3 ReadVector3() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(reader.ReadInt64(), reader.ReadUInt32()); }

    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
    public int Size() { return (int)stream.Length; }
}

/// <summary>An object's network record: its values by key hash, owner, position and prefab.</summary>
public class ZDO
{
    public ZDOID m_uid;
    /// <summary>Counts every change of the values.</summary>
    public uint DataRevision;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private Vector3 position;
    private long owner;
    private int prefab;

    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this; }
    public Vector3 GetPosition() { return position; }
    public void SetPosition(Vector3 pos) { position = pos; }
    public int GetPrefab() { return prefab; }
    public void SetPrefab(int hash) { prefab = hash; }
    public long GetOwner() { return owner; }
    public bool HasOwner() { return owner != 0L; }
    public bool IsOwner() { return owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid) { owner = uid; }

    private T Get<T>(int hash, T defaultValue) { return values.TryGetValue(hash, out var value) && value is T typed ? typed : defaultValue; }
    private void Put(int hash, object value) { values[hash] = value; DataRevision++; }

    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }

    public void Set(int hash, float value) { Put(hash, value); }
    public void Set(int hash, int value, bool okForNotOwner = false) { Put(hash, value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, long value) { Put(hash, value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, bool value) { Put(hash, value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, string value) { Put(hash, value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, Vector3 value) { Put(hash, value); }
    public Vector2i GetSector() { return ZoneSystem.GetZone(position); }

    /// <summary>Its values, each with a type tag: 0 int, 1 float, 2 long, 3 bool, 4 string, 5 Vector3.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(values.Count);
        foreach (var pair in values)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case int v: pkg.Write(0); pkg.Write(v); break;
                case float v: pkg.Write(1); pkg.Write(v); break;
                case long v: pkg.Write(2); pkg.Write(v); break;
                case bool v: pkg.Write(3); pkg.Write(v); break;
                case string v: pkg.Write(4); pkg.Write(v); break;
                case Vector3 v: pkg.Write(5); pkg.Write(v); break;
            }
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            int hash = pkg.ReadInt();
            switch (pkg.ReadInt())
            {
                case 0: Put(hash, pkg.ReadInt()); break;
                case 1: Put(hash, pkg.ReadSingle()); break;
                case 2: Put(hash, pkg.ReadLong()); break;
                case 3: Put(hash, pkg.ReadBool()); break;
                case 4: Put(hash, pkg.ReadString()); break;
                default: Put(hash, pkg.ReadVector3()); break;
            }
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_eventCreature = "EventCreature".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

/// <summary>Every ZDO this peer knows, by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>This peer's id; the world sets it.</summary>
    public static long s_sessionID = 1L;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextId;

    public ZDOMan() { instance = this; }
    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++nextId) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>A ZDO with the given id, as one that another peer made arrives.</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(uid.UserID);
        objects[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return id.IsNone() ? null : objects.TryGetValue(id, out var zdo) ? zdo : null; }

    /// <summary>Forgets the ZDO; its object in play goes with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        objects.Remove(zdo.m_uid);
        if (ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(zdo, out var view) && view) UnityEngine.Object.Destroy(view.gameObject);
    }

    /// <summary>Adds the ZDOs whose zones lie within area zones of the sector.</summary>
    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in objects.Values)
        {
            var zone = zdo.GetSector();
            if (Math.Abs(zone.x - sector.x) <= area && Math.Abs(zone.y - sector.y) <= area) sectorObjects.Add(zdo);
        }
    }

    /// <summary>Takes the ZDO batches the peer sends.</summary>
    public void AddPeer(ZNetPeer peer) { peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData); }

    /// <summary>A batch of ZDOs from a peer: count, then each one's id, position, prefab, owner and values. A ZDO
    /// not known yet is created.</summary>
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            ZDOID id = pkg.ReadZDOID();
            Vector3 position = pkg.ReadVector3();
            int prefab = pkg.ReadInt();
            var zdo = GetZDO(id) ?? CreateNewZDO(id, position, prefab);
            zdo.SetPosition(position);
            zdo.SetOwner(pkg.ReadLong());
            zdo.Deserialize(pkg);
        }
    }
}

/// <summary>Gives its object a ZDO when it wakes (at its position, with its prefab's hash, owned here).</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>The ZDO that the next view to wake takes, for an object another peer made; null makes a new one.</summary>
    public static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo); }

    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = (sender, package) => f(sender); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, package) =>
            f(sender, (T)ZRpc.Read(package, typeof(T)), (U)ZRpc.Read(package, typeof(U)), (V)ZRpc.Read(package, typeof(V)));
    }

    /// <summary>Calls the object's RPC on the peer that owns it.</summary>
    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(m_zdo.GetOwner(), method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters) { ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters); }

    /// <summary>A routed call to this object.</summary>
    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out var function)) function(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray()));
    }

    /// <summary>The owner keeps the ZDO's position with the object's, as the game's transform sync does.</summary>
    private void LateUpdate() { if (IsValid() && IsOwner()) m_zdo.SetPosition(transform.position); }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool HasOwner() { return m_zdo.HasOwner(); }
    public bool IsOwner() { return m_zdo.IsOwner(); }
}

/// <summary>One end of a connection: Invoke serialises the parameters and calls the handler that the other end
/// registered under the method's name.</summary>
public class ZRpc
{
    private ZRpc remote;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();

    /// <summary>Two connected ends.</summary>
    public static ZRpc[] Pair()
    {
        ZRpc a = new ZRpc(), b = new ZRpc();
        a.remote = b; b.remote = a;
        return new[] { a, b };
    }

    public void Register(string name, Action<ZRpc> f) { handlers[name] = (rpc, package) => f(rpc); }
    public void Register<T>(string name, Action<ZRpc, T> f) { handlers[name] = (rpc, package) => f(rpc, (T)Read(package, typeof(T))); }
    public void Unregister(string name) { handlers.Remove(name); }

    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        Serialize(parameters, package);
        if (remote != null && remote.handlers.TryGetValue(method, out var handler)) handler(remote, new ZPackage(package.GetArray()));
    }

    public static void Serialize(object[] parameters, ZPackage package)
    {
        foreach (var parameter in parameters)
            switch (parameter)
            {
                case int value: package.Write(value); break;
                case long value: package.Write(value); break;
                case float value: package.Write(value); break;
                case bool value: package.Write(value); break;
                case string value: package.Write(value); break;
                case ZPackage value: package.Write(value); break;
                case Vector3 value: package.Write(value); break;
                case ZDOID value: package.Write(value); break;
                case UserInfo value: package.Write(value.Name); package.Write(value.UserId); break;
                default: throw new ArgumentException("Cannot send " + parameter?.GetType().Name);
            }
    }

    public static object Read(ZPackage package, Type type)
    {
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(long)) return package.ReadLong();
        if (type == typeof(float)) return package.ReadSingle();
        if (type == typeof(bool)) return package.ReadBool();
        if (type == typeof(string)) return package.ReadString();
        if (type == typeof(ZPackage)) return package.ReadPackage();
        if (type == typeof(Vector3)) return package.ReadVector3();
        if (type == typeof(ZDOID)) return package.ReadZDOID();
        if (type == typeof(UserInfo)) return new UserInfo { Name = package.ReadString(), UserId = package.ReadString() };
        throw new ArgumentException("Cannot read " + type.Name);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public bool m_publicRefPos = true;
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    /// <summary>True for the connection to the server.</summary>
    public bool m_server;

    public bool IsReady() { return m_uid != 0L; }
    public Vector3 GetRefPos() { return m_refPos; }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, ZPackage>> functions = new Dictionary<int, Action<long, ZPackage>>();

    /// <summary>A routed call: who sent it, to whom, the method's name hash and its parameters.</summary>
    public class RoutedRPCData
    {
        public long m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage package)
        {
            package.Write(m_senderPeerID); package.Write(m_targetPeerID); package.Write(m_targetZDO);
            package.Write(m_methodHash); package.Write(m_parameters);
        }

        public void Deserialize(ZPackage package)
        {
            m_senderPeerID = package.ReadLong(); m_targetPeerID = package.ReadLong(); m_targetZDO = package.ReadZDOID();
            m_methodHash = package.ReadInt(); m_parameters = package.ReadPackage();
        }
    }

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f)
    {
        functions[name.GetStableHashCode()] = (sender, package) => f(sender, (T)ZRpc.Read(package, typeof(T)));
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        functions[name.GetStableHashCode()] = (sender, package) =>
            f(sender, (T)ZRpc.Read(package, typeof(T)), (U)ZRpc.Read(package, typeof(U)), (V)ZRpc.Read(package, typeof(V)), (B)ZRpc.Read(package, typeof(B)));
    }

    /// <summary>Listens for the routed calls that come in over the peer's connection.</summary>
    public void AddPeer(ZNetPeer peer) { peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    /// <summary>A routed call to an object: the peers that get it hand it to their instance of the ZDO's object.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_senderPeerID = ZNet.GetUID(), m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode() };
        ZRpc.Serialize(parameters, data.m_parameters);
        if (targetPeerID != ZNet.GetUID()) Route(data);
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) Handle(data);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage package)
    {
        var data = new RoutedRPCData();
        data.Deserialize(package);
        if (ZNet.instance.IsServer() && data.m_targetPeerID != ZNet.GetUID()) Route(data);
        if (data.m_targetPeerID == ZNet.GetUID() || data.m_targetPeerID == Everybody) Handle(data);
    }

    private void Route(RoutedRPCData data)
    {
        var package = new ZPackage();
        data.Serialize(package);
        foreach (var peer in ZNet.instance.GetPeers())
            if (ZNet.instance.IsServer() ? peer.m_uid != data.m_senderPeerID && (data.m_targetPeerID == Everybody || peer.m_uid == data.m_targetPeerID) : peer.m_server)
                peer.m_rpc.Invoke("RoutedRPC", package);
    }

    private void Handle(RoutedRPCData data)
    {
        if (!data.m_targetZDO.IsNone())
        {
            var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
            if (instance) instance.GetComponent<ZNetView>().HandleRoutedRPC(data);
            return;
        }
        if (functions.TryGetValue(data.m_methodHash, out var function)) function(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray()));
    }
}
