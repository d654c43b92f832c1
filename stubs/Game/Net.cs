// Stand-in for the host game's networking: packages, ids and hashes, a socket carried over TCP on
// 127.0.0.1 with its own heartbeat, named RPCs, peers, ZNet (server or client) and routed RPCs.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same in every process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // FNV-1a gives other values than the game's own stable hash. Hashes made here
            // therefore never match keys computed by the game.
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object other) => other is Vector2s value && Equals(value);
    public override int GetHashCode() => x * 65536 + y;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object other) => other is ZDOID value && this == value;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}

public static class ZDOExtraData
{
    // Hashes of keys that a session adds beyond the game's own.
    internal static readonly HashSet<int> sessionHashes = new();
    public static void AddSessionHash(int hash) => sessionHashes.Add(hash);
}

// One stream for writing and reading, as the game's package: a write moves the same position.
public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }

    public void Write(int data) => writer.Write(data);
    public void Write(uint data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(ushort data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(string data) => writer.Write(data);
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZPackage pkg) { byte[] data = pkg.GetArray(); writer.Write(data.Length); writer.Write(data); }

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public ushort ReadUShort() => reader.ReadUInt16();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public void ReadPackage(ref ZPackage pkg)
    {
        byte[] data = reader.ReadBytes(reader.ReadInt32());
        pkg ??= new ZPackage();
        pkg.stream.SetLength(0);
        pkg.writer.Write(data);
        pkg.stream.Position = 0;
    }

    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
    public byte[] GetArray() => stream.ToArray();
}

public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
    void Send(ZPackage pkg);
    ZPackage Recv();
    void Close();
}

// The game's socket, here over TCP: length-prefixed frames, a heartbeat every second that measures
// the round trip, and an optional extra latency that holds every outgoing frame.
public class ZSteamSocket : ISocket
{
    private const byte Data = 0, Beat = 1, Echo = 2;
    private static uint handles;
    private HSteamNetConnection m_con;
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly ConcurrentQueue<ZPackage> inbox = new();
    private readonly BlockingCollection<(long Due, byte[] Frame)> outbox = new();
    private readonly long latency;
    private readonly Timer heartbeat;
    private volatile bool connected = true;
    private volatile int ping = -1;
    internal string hostName = "";

    public ZSteamSocket(TcpClient client, int latencyMs)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
        latency = latencyMs * Stopwatch.Frequency / 1000;
        m_con = new HSteamNetConnection(Interlocked.Increment(ref handles));
        new Thread(ReadLoop) { IsBackground = true }.Start();
        new Thread(WriteLoop) { IsBackground = true }.Start();
        heartbeat = new Timer(_ => Frame(Beat, BitConverter.GetBytes(Stopwatch.GetTimestamp())), null, 0, 1000);
    }

    public bool IsConnected() => connected;
    /// <summary>
    /// Returns the player name that the peer sent in PeerInfo. The game's socket returns the peer's
    /// Steam ID, so IsAdmin matches names here rather than IDs.
    /// </summary>
    public string GetHostName() => hostName;
    /// <summary>
    /// Quality is fixed at 1 once a ping has been measured and 0 otherwise. The byte rates are
    /// always 0. The game reports measured values for all of these.
    /// </summary>
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        ping = this.ping;
        localQuality = remoteQuality = connected && ping >= 0 ? 1f : 0f;
        outByteSec = inByteSec = 0f;
    }
    public void Send(ZPackage pkg) => Frame(Data, pkg.GetArray());
    public ZPackage Recv() => inbox.TryDequeue(out ZPackage pkg) ? pkg : null;
    public void Close()
    {
        connected = false;
        heartbeat.Dispose();
        outbox.CompleteAdding();
        client.Close();
    }

    private void Frame(byte kind, byte[] payload)
    {
        var frame = new byte[payload.Length + 5];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length + 1);
        frame[4] = kind;
        payload.CopyTo(frame, 5);
        try { outbox.Add((Stopwatch.GetTimestamp() + latency, frame)); }
        catch (InvalidOperationException) { }
    }

    private void WriteLoop()
    {
        try
        {
            foreach (var (due, frame) in outbox.GetConsumingEnumerable())
            {
                long wait = due - Stopwatch.GetTimestamp();
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait / (double)Stopwatch.Frequency));
                stream.Write(frame);
            }
        }
        catch (Exception) { connected = false; }
    }

    private void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (true)
            {
                stream.ReadExactly(header);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                stream.ReadExactly(body);
                byte[] payload = body[1..];
                if (body[0] == Data) inbox.Enqueue(new ZPackage(payload));
                else if (body[0] == Beat) Frame(Echo, payload);
                else ping = (int)((Stopwatch.GetTimestamp() - BitConverter.ToInt64(payload)) * 1000 / Stopwatch.Frequency);
            }
        }
        catch (Exception) { connected = false; }
    }
}

public class ZRpc
{
    private readonly ISocket socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> functions = new();
    public ZRpc(ISocket socket) { this.socket = socket; }
    public ISocket GetSocket() => socket;
    public void Register<T>(string name, Action<ZRpc, T> f) => functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        if (!socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Write(pkg, parameters);
        socket.Send(pkg);
    }

    // Runs the handler registered under each received name; unknown names are dropped.
    internal void Update()
    {
        for (ZPackage pkg; (pkg = socket.Recv()) != null;)
        {
            try { if (functions.TryGetValue(pkg.ReadInt(), out var f)) f(this, pkg); }
            catch (Exception error) { Console.WriteLine("RPC error: " + error.GetBaseException().Message); }
        }
    }

    // Parameters travel without type tags; the handler's declared types read them back.
    internal static void Write(ZPackage pkg, object[] parameters)
    {
        foreach (object parameter in parameters)
            switch (parameter)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                default: throw new NotSupportedException("RPC parameter " + parameter?.GetType());
            }
    }

    internal static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(ZPackage)) { var inner = new ZPackage(); pkg.ReadPackage(ref inner); return inner; }
        throw new NotSupportedException("RPC parameter " + type);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public string m_playerName = "";
    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }
    // Ready once the other side has told its uid.
    public bool IsReady() => m_uid != 0 && m_socket.IsConnected();
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    /// <summary>
    /// Fixed to false in this stub. The game reports true when it runs as a single player world.
    /// </summary>
    public static bool IsSinglePlayer => false;
    private readonly List<ZNetPeer> peers = new();
    private readonly ConcurrentQueue<ZSteamSocket> accepted = new();
    private TcpListener listener;
    private bool server, dedicated;
    private string folder = ".", playerName = "";
    private float nextReference;

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    // A server listens on 127.0.0.1:port; with dedicated it has no player of its own.
    public static ZNet StartServer(int port, bool dedicated, string folder, string name)
    {
        ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
        net.server = true; net.dedicated = dedicated; net.folder = folder; net.playerName = name;
        net.listener = new TcpListener(IPAddress.Loopback, port);
        net.listener.Start();
        TcpListener listener = net.listener;
        Task.Run(async () =>
        {
            try { while (true) net.accepted.Enqueue(new ZSteamSocket(await listener.AcceptTcpClientAsync(), 0)); }
            catch (Exception) { }
        });
        return net;
    }

    // Returns null when no server answers on the port.
    public static ZNet StartClient(int port, string name, int latencyMs)
    {
        var client = new TcpClient();
        try { client.Connect(IPAddress.Loopback, port); }
        catch (SocketException) { client.Dispose(); return null; }
        ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
        net.playerName = name;
        net.Connected(new ZSteamSocket(client, latencyMs));
        return net;
    }

    private void Connected(ZSteamSocket socket)
    {
        var peer = new ZNetPeer(socket, !server);
        peers.Add(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("RefPos", RPC_RefPos);
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        var info = new ZPackage();
        info.Write(ZDOMan.GetSessionID());
        info.Write(playerName);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = peers.Find(p => p.m_rpc == rpc);
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        ((ZSteamSocket)peer.m_socket).hostName = peer.m_playerName;
        Console.WriteLine(server ? peer.m_playerName + " connected, uid " + peer.m_uid : "Connected to server, uid " + ZDOMan.GetSessionID());
    }

    private void RPC_RefPos(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = peers.Find(p => p.m_rpc == rpc);
        peer.m_refPos = pkg.ReadVector3();
        peer.m_characterID = pkg.ReadZDOID();
    }

    private void Update()
    {
        while (accepted.TryDequeue(out ZSteamSocket socket)) Connected(socket);
        foreach (ZNetPeer peer in peers.ToArray()) if (peers.Contains(peer)) peer.m_rpc.Update();
        foreach (ZNetPeer peer in peers.ToArray()) if (!peer.m_socket.IsConnected()) Disconnect(peer);
        if (!instance) return;
        // A client tells the server where it stands and which object is its character.
        ZNetPeer host = GetServerPeer();
        if (host != null && host.IsReady() && Time.unscaledTime >= nextReference)
        {
            nextReference = Time.unscaledTime + 0.1f;
            var pkg = new ZPackage();
            pkg.Write(GetReferencePosition());
            pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
            host.m_rpc.Invoke("RefPos", pkg);
        }
        ZDOMan.instance.Update();
    }

    private void Disconnect(ZNetPeer peer)
    {
        peers.Remove(peer);
        peer.m_socket.Close();
        ZDOMan.instance.RemovePeer(peer);
        if (server)
        {
            Console.WriteLine(peer.m_playerName + " disconnected");
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character != null) ZDOMan.instance.DestroyZDO(character);
            return;
        }
        Console.WriteLine("Disconnected from server");
        Shutdown();
    }

    public bool IsServer() => server;
    public bool IsDedicated() => dedicated;
    public ZNetPeer GetServerPeer() => server ? null : peers.Find(p => p.m_server);
    public ZNetPeer GetPeer(long uid) => peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => peers;
    // The local player's position, or the spawn point (the origin) while there is none.
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;

    // One name a line in adminlist.txt in the server's folder.
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(folder, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(line => line.Trim() == hostName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        listener?.Stop();
        foreach (ZNetPeer peer in peers) peer.m_socket.Close();
        peers.Clear();
        ZDOMan.instance?.Close();
        ZRoutedRpc.instance = null;
        instance = null;
        Destroy(gameObject);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; internal set; }
    private long messages;

    public class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new();
        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO); pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }
        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID(); m_methodHash = pkg.ReadInt(); pkg.ReadPackage(ref m_parameters);
        }
    }

    internal ZRoutedRpc() { instance = this; }
    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_msgID = ++messages, m_senderPeerID = ZDOMan.GetSessionID(), m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode() };
        ZRpc.Write(data.m_parameters, parameters);
        if (targetPeerID == ZDOMan.GetSessionID()) HandleRoutedRPC(data);
        else RouteRPC(data);
    }

    // A client sends everything to the server; the server sends on to the target peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RouteRPC(RoutedRPCData data)
    {
        if (!ZNet.instance) return;
        ZNetPeer peer = ZNet.instance.IsServer() ? ZNet.instance.GetPeer(data.m_targetPeerID) : ZNet.instance.GetServerPeer();
        if (peer == null || !peer.IsReady()) return;
        var pkg = new ZPackage();
        data.Serialize(pkg);
        peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        // The game treats a target peer of 0 as everyone. Here the server looks for a peer with
        // uid 0, finds none that is ready, and drops the call instead of broadcasting it.
        if (ZNet.instance.IsServer() && data.m_targetPeerID != ZDOMan.GetSessionID()) RouteRPC(data);
        else HandleRoutedRPC(data);
    }

    // Calls the method registered on the target object's instance, if this machine has one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        // The game also runs RPCs registered globally on ZRoutedRpc when the target is ZDOID.None.
        // This stub finds no instance for such a target and drops the call.
        GameObject target = ZNetScene.instance ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
        ZNetView view = target ? target.GetComponent<ZNetView>() : null;
        if (view) view.HandleRoutedRPC(data);
    }
}
