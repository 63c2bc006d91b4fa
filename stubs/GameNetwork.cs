// Stand-in for the game's network layer (Valheim's ZNet, ZRoutedRpc, ZDO store, ZNetView,
// ZNetScene and zones). One process is one peer: other peers exist as records with a connection
// that a test or the example adds, and what this peer sends them is kept in a list.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The hash differs from the game's own GetStableHashCode, so hashes computed here do not match
    /// those in the game's data.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

/// <summary>How many zones around a sector are searched: area rings in full, then distantArea
/// more rings when includeDistant is set.</summary>
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

/// <summary>One networked object's data: typed values by name hash, owner, position, rotation and
/// prefab.</summary>
public class ZDO
{
    /// <summary>
    /// One dictionary holds every type, so setting an int under a hash replaces a float stored
    /// under it, and GetFloat then returns the default. The game keeps each value type in its own
    /// store.
    /// </summary>
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private int prefab;
    private long owner;
    internal bool valid = true;

    public ZDOID m_uid;

    public bool IsValid() => valid;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZNet.GetUID();

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    // Ids are never reused across sessions, so no old ZDOID names a new object.
    private static uint nextId;
    private readonly Dictionary<ZDOID, ZDO> objectsByID = new Dictionary<ZDOID, ZDO>();

    public static ZDOMan instance;

    /// <summary>Every ForceSendZDO call: the peer and the ZDO sent to it.</summary>
    public readonly List<KeyValuePair<long, ZDOID>> m_forceSent = new List<KeyValuePair<long, ZDOID>>();

    public ZDOMan() => instance = this;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++nextId) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(ZNet.GetUID());
        objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.valid = false;
        objectsByID.Remove(zdo.m_uid);
    }

    internal void Clear()
    {
        foreach (ZDO zdo in objectsByID.Values) zdo.valid = false;
        objectsByID.Clear();
    }

    public void ForceSendZDO(long peerID, ZDOID id) => m_forceSent.Add(new KeyValuePair<long, ZDOID>(peerID, id));

    /// <summary>ZDOs whose zone lies within area zones of the sector go to sectorObjects; those
    /// within distantArea more zones go to distantSectorObjects when distant ones are wanted.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int rings = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (rings <= distance.m_area) sectorObjects.Add(zdo);
            else if (distance.m_includeDistant && rings <= distance.m_area + distance.m_distantArea) distantSectorObjects?.Add(zdo);
        }
    }
}

/// <summary>A connection to another peer.</summary>
public class ZRpc { }

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;
    public ZRpc m_rpc = new ZRpc();
}

public class ZNet : MonoBehaviour
{
    private static long uid;
    internal static bool startAsServer;
    private bool isServer;
    private ZNetPeer serverPeer;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    public static ZNet instance;

    private void Awake()
    {
        instance = this;
        isServer = startAsServer;
        new ZDOMan();
        new ZRoutedRpc(isServer);
    }

    internal static void SetUID(long value) => uid = value;
    public static long GetUID() => uid;
    public bool IsServer() => isServer;
    /// <summary>
    /// Fixed at false, whereas the game reports whether this is a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public ZNetPeer GetServerPeer() => serverPeer;
    public ZNetPeer GetPeer(long peerUid) => peers.FirstOrDefault(p => p.m_uid == peerUid);
    public ZNetPeer GetPeer(ZRpc rpc) => peers.FirstOrDefault(p => p.m_rpc == rpc);
    public bool IsConnected(long peerUid) => GetPeer(peerUid) != null;
    public List<ZNetPeer> GetPeers() => peers;

    /// <summary>Stand-in for another peer connecting: its record, with the player id and the
    /// character ZDO that the real handshake fills in.</summary>
    public ZNetPeer AddPeer(long peerUid, long playerID = 0L, ZDOID characterID = default)
    {
        var peer = new ZNetPeer { m_uid = peerUid, m_playerID = playerID, m_characterID = characterID };
        peers.Add(peer);
        if (!isServer && serverPeer == null) serverPeer = peer;
        return peer;
    }
}

public class ZPackage
{
    /// <summary>
    /// Values are kept as objects, not serialized to bytes as the game's ZPackage does. Read must
    /// therefore ask for the exact type that was written; for example, reading a long as an int
    /// throws on unboxing.
    /// </summary>
    private readonly List<object> items = new List<object>();
    private int position;

    public ZPackage() { }

    public ZPackage(object[] values) => items.AddRange(values);

    public void Write(object value) => items.Add(value);
    public T Read<T>() => (T)items[position++];
    internal object[] ReadRest() { object[] rest = items.Skip(position).ToArray(); position = items.Count; return rest; }
}

/// <summary>Routed calls by method name hash; handlers get the sender's uid first.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly bool server;
    private readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();

    /// <summary>What this peer sent to other peers, in order.</summary>
    public readonly List<RoutedRPCData> m_sent = new List<RoutedRPCData>();

    public ZRoutedRpc(bool server)
    {
        this.server = server;
        instance = this;
    }

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_senderPeerID = pkg.Read<long>();
            m_targetPeerID = pkg.Read<long>();
            m_targetZDO = pkg.Read<ZDOID>();
            m_methodHash = pkg.Read<int>();
            m_parameters = pkg.Read<ZPackage>();
        }
    }

    public void Register<T>(string name, Action<long, T> f) => functions[name.GetStableHashCode()] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => functions[name.GetStableHashCode()] = f;

    // Without a target the call goes to the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(server ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_senderPeerID = ZNet.GetUID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
            m_parameters = new ZPackage(parameters)
        };
        if (targetPeerID != ZNet.GetUID()) m_sent.Add(data);
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    /// <summary>A routed packet arriving on a connection.</summary>
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == ZNet.GetUID() || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        else m_sent.Add(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        // Handlers are called by reflection with the raw objects, so their parameter types must
        // match what was passed exactly; the game instead deserializes each parameter from the
        // package.
        object[] args = new object[] { data.m_senderPeerID }.Concat(data.m_parameters.ReadRest()).ToArray();
        if (data.m_targetZDO.IsNone())
        {
            if (functions.TryGetValue(data.m_methodHash, out Delegate f)) f.DynamicInvoke(args);
            return;
        }
        GameObject target = ZNetScene.instance?.FindInstance(data.m_targetZDO);
        target?.GetComponent<ZNetView>()?.HandleRoutedRPC(data.m_methodHash, args);
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO initZDO;
    private ZDO zdo;
    private readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();

    // A spawned instance takes the ZDO it was created for; anything else gets a new one.
    private void Awake()
    {
        zdo = initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, PrefabName().GetStableHashCode());
        initZDO = null;
        ZNetScene.instance?.AddInstance(zdo, this);
    }

    private string PrefabName() => gameObject.name.Replace("(Clone)", "");

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(zdo);

    public bool IsValid() => zdo != null && zdo.IsValid();
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => IsValid() && zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) => functions[name.GetStableHashCode()] = f;

    internal void HandleRoutedRPC(int methodHash, object[] args)
    {
        if (functions.TryGetValue(methodHash, out Delegate f)) f.DynamicInvoke(args);
    }
}

/// <summary>Prefabs by name hash and the instances that stand for ZDOs. Each prefab is built by a
/// function; the prefab itself stays inactive, and a spawned instance is built the same way with
/// its ZNetView first, so the ZNetView has its ZDO before the other components' Awake.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<int, Action<GameObject>> builders = new Dictionary<int, Action<GameObject>>();
    private readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        StockPrefabs.Add(this);
    }

    public void AddPrefab(string name, Action<GameObject> build)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        build(prefab);
        prefabs[name.GetStableHashCode()] = prefab;
        builders[name.GetStableHashCode()] = build;
    }

    public GameObject GetPrefab(int hash) => prefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>A new object owned by this peer, as placing a piece makes one.</summary>
    public GameObject Spawn(string prefab, Vector3 position, Quaternion rotation)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        zdo.SetRotation(rotation);
        return CreateObject(zdo);
    }

    /// <summary>Loads the instance of an existing ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        var go = new GameObject(prefab.name + "(Clone)");
        go.SetActive(false);
        go.transform.position = zdo.GetPosition();
        go.transform.rotation = zdo.GetRotation();
        ZNetView.initZDO = zdo;
        go.AddComponent<ZNetView>();
        builders[zdo.GetPrefab()](go);
        go.SetActive(true);
        return go;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>Removes a networked object for good: its instance and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        UnityEngine.Object.Destroy(go);
        if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) instances.Remove(zdo); }
}
