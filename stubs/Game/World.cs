// Stand-in for the host game's replicated world: ZDOs with owner and data revisions, the ZDO
// manager that sends newer revisions to peers (the server relays) and releases objects by region,
// zones and active areas, and the scene that keeps an instance for each ZDO in the local area.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    internal long owner;
    internal bool valid = true;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation;
    private Vector2s sector;
    private readonly Dictionary<int, float> floats = new();
    private readonly Dictionary<int, int> ints = new();
    private readonly Dictionary<int, long> longs = new();
    private readonly Dictionary<int, string> strings = new();

    internal ZDO(ZDOID id) { m_uid = id; }

    public ushort OwnerRevision { get; internal set; }
    public uint DataRevision { get; internal set; }

    public static KeyValuePair<int, int> GetHashZDOID(string name) => new((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public bool IsValid() => valid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public long GetOwner() => owner;
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public Quaternion GetRotation() => rotation;
    public Vector2s GetSector() => sector;

    // Each owner change counts one owner revision.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (owner == uid) return;
        owner = uid;
        OwnerRevision++;
    }

    // Applies an owner received from a peer; the revision comes with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) => owner = uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int hash)
    {
        prefab = hash;
        DataRevision++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 point)
    {
        position = point;
        sector = ZoneSystem.GetZone(point);
    }

    public void SetPosition(Vector3 point)
    {
        if (position == point) return;
        InternalSetPosition(point);
        DataRevision++;
    }

    public void SetRotation(Quaternion value)
    {
        if (rotation.eulerAngles == value.eulerAngles) return;
        rotation = value;
        DataRevision++;
    }

    public float GetFloat(int hash, float defaultValue) => floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public bool GetBool(int hash, bool defaultValue) => ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public int GetInt(int hash, int defaultValue) => ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public long GetLong(int hash, long defaultValue) => longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public string GetString(int hash, string defaultValue) => strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) => new(GetLong(hashPair.Key, 0), (uint)GetLong(hashPair.Value, 0));

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) { Set(hashPair.Key, id.UserID); Set(hashPair.Value, (long)id.ID); }
    public void Set(int hash, long value) => Store(longs, hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Store(ints, hash, value);
    public void Set(int hash, float value) => Store(floats, hash, value);
    public void Set(int hash, string value) => Store(strings, hash, value);

    // Every change of a value counts one data revision.
    private void Store<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values[hash] = value;
        DataRevision++;
    }

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(prefab);
        pkg.Write(position);
        pkg.Write(rotation.eulerAngles);
        pkg.Write(floats.Count); foreach (var pair in floats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(ints.Count); foreach (var pair in ints) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(longs.Count); foreach (var pair in longs) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(strings.Count); foreach (var pair in strings) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        prefab = pkg.ReadInt();
        position = pkg.ReadVector3();
        sector = ZoneSystem.GetZone(position);
        Vector3 angles = pkg.ReadVector3();
        rotation = Quaternion.Euler(angles.x, angles.y, angles.z);
        floats.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) floats[pkg.ReadInt()] = pkg.ReadSingle();
        ints.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) ints[pkg.ReadInt()] = pkg.ReadInt();
        longs.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) longs[pkg.ReadInt()] = pkg.ReadLong();
        strings.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) strings[pkg.ReadInt()] = pkg.ReadString();
    }
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private static long session;
    private readonly Dictionary<ZDOID, ZDO> objects = new();
    private readonly HashSet<ZDOID> destroyed = new();
    // For each peer, the revisions it is known to hold.
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, (ushort Owner, uint Data)>> known = new();
    private uint nextId;
    private float nextSend, nextRelease;

    internal ZDOMan()
    {
        instance = this;
        session = Random.Shared.Next(1000000, int.MaxValue);
    }

    public static long GetSessionID() => session;
    internal IEnumerable<ZDO> Objects => objects.Values;
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(session, ++nextId)) { owner = session };
        objects.Add(zdo.m_uid, zdo);
        zdo.SetPrefab(prefab);
        zdo.SetPosition(position);
        return zdo;
    }

    internal void AddPeer(ZNetPeer peer)
    {
        known[peer] = new();
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        peer.m_rpc.Register<ZDOID>("DestroyZDO", RPC_DestroyZDO);
    }
    internal void RemovePeer(ZNetPeer peer) => known.Remove(peer);

    internal void Close()
    {
        foreach (ZDO zdo in objects.Values) zdo.valid = false;
        objects.Clear();
        instance = null;
    }

    internal void Update()
    {
        ReleaseZDOS();
        if (Time.unscaledTime < nextSend) return;
        nextSend = Time.unscaledTime + 0.05f;
        foreach (ZNetPeer peer in known.Keys.ToArray()) if (peer.IsReady()) Send(peer, objects.Values, false);
    }

    public void ForceSendZDO(ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        if (zdo != null) foreach (ZNetPeer peer in known.Keys.ToArray()) if (peer.IsReady()) Send(peer, new[] { zdo }, true);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        ZNetPeer peer = ZNet.instance ? ZNet.instance.GetPeer(peerID) : null;
        if (zdo != null && peer != null && peer.IsReady() && known.ContainsKey(peer)) Send(peer, new[] { zdo }, true);
    }

    // Sends what the peer lacks (or everything given, when forced) in one batch.
    private void Send(ZNetPeer peer, IEnumerable<ZDO> zdos, bool force)
    {
        Dictionary<ZDOID, (ushort Owner, uint Data)> has = known[peer];
        var body = new ZPackage();
        int count = 0;
        foreach (ZDO zdo in zdos)
        {
            if (!force && has.TryGetValue(zdo.m_uid, out var held) && held.Owner >= zdo.OwnerRevision && held.Data >= zdo.DataRevision) continue;
            var data = new ZPackage();
            zdo.Serialize(data);
            body.Write(zdo.m_uid); body.Write(zdo.OwnerRevision); body.Write(zdo.GetOwner()); body.Write(zdo.DataRevision); body.Write(data);
            has[zdo.m_uid] = (zdo.OwnerRevision, zdo.DataRevision);
            count++;
        }
        if (count == 0) return;
        var batch = new ZPackage();
        batch.Write(count);
        batch.Write(body);
        peer.m_rpc.Invoke("ZDOData", batch);
    }

    // A newer owner goes through SetOwnerInternal, newer data through Deserialize.
    private void RPC_ZDOData(ZRpc rpc, ZPackage batch)
    {
        ZNetPeer peer = known.Keys.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        Dictionary<ZDOID, (ushort Owner, uint Data)> has = known[peer];
        int count = batch.ReadInt();
        var body = new ZPackage();
        batch.ReadPackage(ref body);
        for (int i = 0; i < count; i++)
        {
            ZDOID id = body.ReadZDOID();
            ushort ownerRevision = body.ReadUShort();
            long owner = body.ReadLong();
            uint dataRevision = body.ReadUInt();
            var data = new ZPackage();
            body.ReadPackage(ref data);
            has.TryGetValue(id, out var held);
            has[id] = (Math.Max(held.Owner, ownerRevision), Math.Max(held.Data, dataRevision));
            if (destroyed.Contains(id)) continue;
            ZDO zdo = GetZDO(id);
            bool fresh = zdo == null;
            if (fresh) objects.Add(id, zdo = new ZDO(id));
            if (fresh || ownerRevision > zdo.OwnerRevision) { zdo.OwnerRevision = ownerRevision; zdo.SetOwnerInternal(owner); }
            if (fresh || dataRevision > zdo.DataRevision) { zdo.DataRevision = dataRevision; zdo.Deserialize(data); }
        }
    }

    public void DestroyZDO(ZDO zdo)
    {
        foreach (ZNetPeer peer in known.Keys) if (peer.IsReady()) peer.m_rpc.Invoke("DestroyZDO", zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    private void RPC_DestroyZDO(ZRpc rpc, ZDOID id)
    {
        if (ZNet.instance.IsServer()) foreach (ZNetPeer peer in known.Keys) if (peer.m_rpc != rpc && peer.IsReady()) peer.m_rpc.Invoke("DestroyZDO", id);
        HandleDestroyedZDO(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!objects.Remove(uid, out ZDO zdo)) return;
        zdo.valid = false;
        destroyed.Add(uid);
        foreach (var has in known.Values) has.Remove(uid);
    }

    // Called every frame; every 2 s the server gives each object that has no owner, or whose owner
    // is gone or too far, to the first player by uid whose active area holds it, else to nobody.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseZDOS()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || Time.unscaledTime < nextRelease) return;
        nextRelease = Time.unscaledTime + 2f;
        var players = new List<(long Uid, Vector3 Reference)>();
        if (!ZNet.instance.IsDedicated()) players.Add((session, ZNet.instance.GetReferencePosition()));
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady() && !peer.m_characterID.IsNone()) players.Add((peer.m_uid, peer.GetRefPos()));
        players.Sort((a, b) => a.Uid.CompareTo(b.Uid));
        foreach (ZDO zdo in objects.Values.ToArray())
        {
            Vector3 point = zdo.GetPosition();
            if (players.Any(p => p.Uid == zdo.GetOwner() && ZNetScene.InActiveArea(point, p.Reference))) continue;
            zdo.SetOwner(players.FirstOrDefault(p => ZNetScene.InActiveArea(point, p.Reference)).Uid);
        }
    }

    // Lists the objects of one zone, once for each zone in visited.
    private void FindObjects(Vector2s sector, List<ZDO> sectorObjects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (!visited.Add(new ZoneSystem.SectorIndex(sector))) return;
        foreach (ZDO zdo in objects.Values) if (zdo.GetSector().Equals(sector)) sectorObjects.Add(zdo);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public Vector2s Zone;
        public SectorIndex(Vector2s zone) { Zone = zone; }
        public bool Equals(SectorIndex other) => Zone.Equals(other.Zone);
        public override bool Equals(object other) => other is SectorIndex value && Equals(value);
        public override int GetHashCode() => Zone.GetHashCode();
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // Zones are 64 m squares centred on multiples of 64.
    public static Vector2s GetZone(Vector3 point) => new((short)Math.Floor((point.x + 32f) / 64f), (short)Math.Floor((point.z + 32f) / 64f));

    // The zones of the local active area are loaded; a dedicated server loads none.
    public bool IsZoneLoaded(Vector2s zone)
    {
        ZNet net = ZNet.instance;
        return net && !net.IsDedicated() && ZNetScene.Near(zone, GetZone(net.GetReferencePosition()));
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    internal ZDO m_zdo;
    private readonly Dictionary<int, Delegate> functions = new();

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    // The handler's first parameter is the sender's uid; the rest are read by their types.
    public void Register(string name, Delegate method) => functions[name.GetStableHashCode()] = method;
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (!functions.TryGetValue(data.m_methodHash, out Delegate method)) return;
        ParameterInfo[] parameters = method.Method.GetParameters();
        var args = new object[parameters.Length];
        args[0] = data.m_senderPeerID;
        data.m_parameters.SetPos(0);
        for (int i = 1; i < args.Length; i++) args[i] = ZRpc.Read(data.m_parameters, parameters[i].ParameterType);
        method.DynamicInvoke(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO() => m_zdo = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => functions.Clear();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    private readonly Dictionary<int, GameObject> prefabs = new();
    private readonly Dictionary<int, Action<GameObject>> builders = new();
    private readonly Dictionary<ZDO, ZNetView> instances = new();

    private void Awake()
    {
        instance = this;
        Prefabs.Register(this);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    // A prefab is a template built once, inactive; each instance is built the same way.
    public void AddPrefab(string name, Action<GameObject> build)
    {
        var template = new GameObject(name, false);
        build(template);
        prefabs[name.GetStableHashCode()] = template;
        builders[name.GetStableHashCode()] = build;
    }

    public GameObject GetPrefab(int hash) => prefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = ZDOMan.instance == null ? null : FindInstance(ZDOMan.instance.GetZDO(id));
        return view ? view.gameObject : null;
    }
    public IEnumerable<ZNetView> Instances => instances.Values;

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point));
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(point, ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector3 point, Vector2s refZone) => Near(ZoneSystem.GetZone(point), refZone);
    // The active area is the 5x5 zones around the reference zone.
    internal static bool Near(Vector2s zone, Vector2s center) => Math.Abs(zone.x - center.x) <= 2 && Math.Abs(zone.y - center.y) <= 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview) => instances[zdo] = nview;

    private void Update()
    {
        // An owner's transform moves its ZDO; everyone else's transform follows the ZDO.
        foreach (var pair in instances)
        {
            Transform transform = pair.Value.transform;
            if (!pair.Key.IsValid()) continue;
            if (pair.Key.IsOwner()) { pair.Key.SetPosition(transform.position); pair.Key.SetRotation(transform.rotation); }
            else { transform.position = pair.Key.GetPosition(); transform.rotation = pair.Key.GetRotation(); }
        }
        foreach (var pair in instances.ToArray())
            if (ZDOMan.instance == null || !pair.Key.IsValid() || !IsAreaReady(pair.Key.GetPosition()))
            {
                instances.Remove(pair.Key);
                if (pair.Value) { pair.Value.ResetZDO(); Destroy(pair.Value.gameObject); }
            }
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.Objects.ToArray())
            if (!instances.ContainsKey(zdo) && builders.TryGetValue(zdo.GetPrefab(), out var build) && IsAreaReady(zdo.GetPosition())) Create(zdo, build);
    }

    private void Create(ZDO zdo, Action<GameObject> build)
    {
        var root = new GameObject(prefabs[zdo.GetPrefab()].name, false);
        build(root);
        ZNetView view = root.GetComponent<ZNetView>();
        view.m_zdo = zdo;
        root.transform.position = zdo.GetPosition();
        root.transform.rotation = zdo.GetRotation();
        root.SetActive(true);
        AddInstance(zdo, view);
    }
}
