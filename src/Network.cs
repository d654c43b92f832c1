/*
 * Keeps one Connection per peer RPC and carries all plugin traffic over a single custom RPC, with
 * each batch holding up to 64 inner packets. Clients send Hello until the server answers with
 * Welcome, and both sides then mark the connection capable. Poll drives each tick: it registers
 * new peers, expires stale latency, resends hellos or pings, pushes mob policy changes, flushes
 * queues and drops departed peers. Send queues packets per connection, and Flush sends them in
 * batches. Handle dispatches incoming packets, and on a listen server, packets the host sends to
 * itself, to the plugin's components. RankVersion rises whenever capability, connection set or
 * latency bucket changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace TooManyLagsStandalone;

internal sealed class Network
{
  /// <summary>
  /// Sent in Hello and Welcome; a receiver drops a handshake carrying any other value, so that
  /// connection never becomes capable.
  /// </summary>
  internal const int Protocol = 3;
  private const string RpcName = "TooManyLags_Standalone_1";
  /// <summary>
  /// Keyed by the peer's RPC because Receive is handed the RPC, not the peer.
  /// </summary>
  private readonly Dictionary<ZRpc, Connection> connections = new();
  /// <summary>
  /// Scratch list so departed peers can be removed after the dictionary enumeration ends.
  /// </summary>
  private readonly List<ZRpc> gone = new();
  internal int RankVersion;
  /// <summary>
  /// Set on a client once a valid Welcome is applied; cleared by Reset.
  /// </summary>
  internal bool Confirmed;

  /// <summary>
  /// Ignores null peers and peers already known. NextPing starts at the current time so a capable
  /// peer is pinged on the next eligible poll.
  /// </summary>
  internal void Register(ZNetPeer peer)
  {
    if (peer == null || peer.m_rpc == null || connections.ContainsKey(peer.m_rpc)) return;
    connections.Add(peer.m_rpc, new Connection { Peer = peer, NextPing = Time.unscaledTime });
    peer.m_rpc.Register<ZPackage>(RpcName, Receive);
  }

  internal void Poll(float now)
  {
    var net = ZNet.instance;
    if (!net) return;
    var peers = net.GetPeers();
    foreach (var peer in peers) Register(peer);
    gone.Clear();
    foreach (var item in connections)
    {
      var connection = item.Value;
      if (!peers.Contains(connection.Peer)) gone.Add(item.Key);
      else if (connection.Peer.IsReady())
      {
        // The server forgets a measurement older than max(10, 3 × PingInterval) seconds: with an
        // interval of 2 that is 10 s, with 5 it is 15 s.
        if (net.IsServer() && !float.IsInfinity(connection.Rtt) && now - connection.MeasuredAt >= Math.Max(10f, Plugin.Options.PingInterval * 3f))
        {
          connection.Rtt = float.PositiveInfinity;
          RankVersion++;
        }
        // A client repeats Hello every 3 seconds until a Welcome marks the connection capable.
        if (!net.IsServer() && !connection.Capable && now >= connection.HelloAt)
        {
          connection.HelloAt = now + 3f;
          Send(connection.Peer.m_uid, Message.Hello, package => { package.Write(Protocol); package.Write(Plugin.TargetSupport); package.Write(TextEditingProtection.Supported); });
        }
        if (net.IsServer() && Plugin.HooksActive && connection.Capable && now >= connection.NextPing)
        {
          // Only one ping is outstanding at a time: a new one goes out when the last was answered
          // (Stamp cleared) or after 10 s without a pong. Until then NextPing is not advanced, so
          // this is rechecked every poll.
          if (connection.Stamp == 0L || now - connection.PingAt >= 10f)
          {
            connection.NextPing = now + Plugin.Options.PingInterval;
            connection.PingAt = now;
            connection.Stamp = Stopwatch.GetTimestamp();
            long stamp = connection.Stamp;
            Send(connection.Peer.m_uid, Message.Ping, package => package.Write(stamp));
          }
        }
        // Peers without the plugin are measured from the transport's own latency instead of
        // ping/pong.
        if (net.IsServer() && Plugin.HooksActive && !connection.Capable && now >= connection.NextPing)
        {
          connection.NextPing = now + Plugin.Options.PingInterval;
          Measure(connection, NativeLatency.Read(connection.Peer.m_rpc), now);
        }
        if (net.IsServer() && connection.Capable && Plugin.Controller != null)
        {
          var mobs = Plugin.Options.Mobs && connection.SupportsMobs && Plugin.Controller.WatchMobs(connection.Peer.m_uid);
          // MobWatch starts null, so the first evaluation always sends a Policy; after that only
          // changes are sent.
          if (connection.MobWatch != mobs)
          {
            connection.MobWatch = mobs;
            Send(connection.Peer.m_uid, Message.Policy, package => package.Write(mobs));
          }
        }
        Flush(connection);
      }
    }
    // Removal happens here, outside the enumeration, and each removal bumps RankVersion.
    foreach (var id in gone)
    {
      TextEditingProtection.Disconnected(connections[id].Peer);
      connections.Remove(id);
      RankVersion++;
    }
    gone.Clear();
  }

  internal void FlushAll()
  {
    foreach (var connection in connections.Values) if (connection.Peer.IsReady()) Flush(connection);
  }

  /// <summary>
  /// Writes the count and then up to 64 queued packets; the rest stay queued. 150 queued packets
  /// leave in three calls: 64, 64, 22.
  /// </summary>
  private static void Flush(Connection connection)
  {
    if (connection.Out.Count == 0) return;
    int count = Math.Min(64, connection.Out.Count);
    var batch = new ZPackage();
    batch.Write(count);
    for (int i = 0; i < count; i++) batch.Write(connection.Out.Dequeue());
    connection.Peer.m_rpc.Invoke(RpcName, batch);
  }

  internal bool Capable(long uid)
  {
    if (uid == 0L || !ZNet.instance || ZDOMan.instance == null) return false;
    // On a listen server the host's own session counts only while a local player exists.
    if (uid == ZDOMan.GetSessionID()) return ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && Player.m_localPlayer;
    var peer = ZNet.instance.GetPeer(uid);
    return peer != null && peer.IsReady() && peer.m_rpc != null && connections.TryGetValue(peer.m_rpc, out var connection) && connection.Capable;
  }

  internal bool Present(long uid)
  {
    if (uid == 0L || !ZNet.instance || ZDOMan.instance == null) return false;
    if (uid == ZDOMan.GetSessionID()) return ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && Player.m_localPlayer;
    var peer = ZNet.instance.GetPeer(uid);
    return peer != null && peer.IsReady() && peer.m_rpc != null;
  }

  internal bool TextCapable(long uid) => TextEditingProtection.Supported && Capable(uid) && (uid == ZDOMan.GetSessionID() || (ZNet.instance.GetPeer(uid) is { } peer && connections.TryGetValue(peer.m_rpc, out var connection) && connection.SupportsText));

  /// <summary>
  /// Drops samples that are NaN, infinite, negative or over 10000 ms. The first sample is taken as
  /// is; later ones are smoothed by 0.3, so 100 followed by a 200 sample gives 130. RankVersion
  /// rises only on the first sample or when the 10 ms bucket changes: 100→130 moves from bucket 10
  /// to 13, while 101→104 stays in bucket 10.
  /// </summary>
  private void Measure(Connection connection, float rtt, float now)
  {
    if (float.IsNaN(rtt) || float.IsInfinity(rtt) || rtt < 0f || rtt > 10000f) return;
    float previous = connection.Rtt;
    connection.Rtt = float.IsInfinity(previous) ? rtt : previous + (rtt - previous) * 0.3f;
    connection.MeasuredAt = now;
    if (float.IsInfinity(previous) || (int)(previous / 10f) != (int)(connection.Rtt / 10f)) RankVersion++;
  }

  /// <summary>
  /// The listen-server host gets 0. Unknown peers, and peers whose last measurement is older than
  /// the staleness window used in Poll, get infinity.
  /// </summary>
  internal float Latency(long uid)
  {
    if (ZNet.instance && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && ZDOMan.instance != null && uid == ZDOMan.GetSessionID()) return 0f;
    var peer = ZNet.instance ? ZNet.instance.GetPeer(uid) : null;
    return peer != null && peer.IsReady() && peer.m_rpc != null && connections.TryGetValue(peer.m_rpc, out var connection) && Time.unscaledTime - connection.MeasuredAt < Math.Max(10f, Plugin.Options.PingInterval * 3f) ? connection.Rtt : float.PositiveInfinity;
  }

  internal bool MobCapable(long uid)
  {
    if (!Capable(uid)) return false;
    if (uid == ZDOMan.GetSessionID()) return Plugin.Local != null && Plugin.Local.MobsEnabled;
    var peer = ZNet.instance.GetPeer(uid);
    return peer != null && connections.TryGetValue(peer.m_rpc, out var connection) && connection.SupportsMobs;
  }

  /// <summary>
  /// Lists living players on the server, with the host first when present. Remote characters must
  /// be owned by their peer. A missing health value defaults to 1, so it counts as alive.
  /// </summary>
  internal void Players(List<PlayerPeer> output)
  {
    output.Clear();
    if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
    if (!ZNet.instance.IsDedicated() && Player.m_localPlayer)
    {
      var view = Player.m_localPlayer.GetComponent<ZNetView>();
      if (view && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_health, 1f) > 0f) output.Add(new PlayerPeer { Uid = ZDOMan.GetSessionID(), Character = view.GetZDO(), Reference = ZNet.instance.GetReferencePosition(), Local = true });
    }
    foreach (var peer in ZNet.instance.GetPeers())
    {
      if (!Present(peer.m_uid) || peer.m_characterID.IsNone()) continue;
      var character = ZDOMan.instance.GetZDO(peer.m_characterID);
      if (character != null && character.IsValid() && character.GetOwner() == peer.m_uid && character.GetFloat(ZDOVars.s_health, 1f) > 0f) output.Add(new PlayerPeer { Uid = peer.m_uid, Character = character, Reference = peer.GetRefPos() });
    }
  }

  internal void ToServer(Message message, Action<ZPackage> write)
  {
    if (!ZNet.instance || ZDOMan.instance == null) return;
    // On the server this is its own session id, so the message loops back locally. A client
    // without a server peer gets 0, and Send ignores it.
    long server = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
    Send(server, message, write);
  }

  /// <summary>
  /// Each packet starts with the message id and then the caller's payload.
  /// </summary>
  internal void Send(long uid, Message message, Action<ZPackage> write)
  {
    if (uid == 0L || !ZNet.instance || ZDOMan.instance == null) return;
    var packet = new ZPackage();
    packet.Write((int)message);
    write(packet);
    // A server sending to itself skips the queue: the packet is rewound and handled at once with
    // no connection.
    if (ZNet.instance.IsServer() && uid == ZDOMan.GetSessionID()) { packet.SetPos(0); Handle(null, uid, packet); return; }
    var peer = ZNet.instance.GetPeer(uid);
    if (peer == null || !peer.IsReady() || peer.m_rpc == null || !connections.TryGetValue(peer.m_rpc, out var connection)) return;
    // The server only sends to capable peers. A client sends Hello to anyone, but other messages
    // only to the server peer once it is capable.
    if (ZNet.instance.IsServer() && !connection.Capable) return;
    if (!ZNet.instance.IsServer() && message != Message.Hello && (!connection.Capable || !ReferenceEquals(ZNet.instance.GetServerPeer(), peer))) return;
    // The queue caps at 2048. Other messages are dropped when it is full. Forward first flushes 64
    // and is then always queued, so it is never dropped.
    if (message == Message.Forward && connection.Out.Count >= 2048) Flush(connection);
    if (message == Message.Forward || connection.Out.Count < 2048) connection.Out.Enqueue(packet);
  }

  private void Receive(ZRpc rpc, ZPackage batch)
  {
    // Each batch must hold 0–64 packets. Any inner packet over 16384 bytes stops processing of the
    // rest. Read errors are logged and the batch is abandoned.
    if (batch == null || !connections.TryGetValue(rpc, out var connection) || !connection.Peer.IsReady()) return;
    try
    {
      int count = batch.ReadInt();
      if (count < 0 || count > 64) return;
      var packet = new ZPackage();
      for (int i = 0; i < count; i++)
      {
        batch.ReadPackage(ref packet);
        if (packet.Size() > 16384) return;
        Handle(connection, connection.Peer.m_uid, packet);
      }
      // Replies queued while handling go out without waiting for the next poll.
      Flush(connection);
    }
    catch (Exception error) { Plugin.Warn("Ignored invalid standalone packet: " + error.GetBaseException().Message); }
  }

  /// <summary>
  /// The order of checks matters. Hello is accepted before any capability check. A client then
  /// ignores anything not from its server peer. Welcome is handled next, and only after that are
  /// packets from non-capable connections dropped.
  /// </summary>
  private void Handle(Connection? connection, long uid, ZPackage packet)
  {
    var message = (Message)packet.ReadInt();
    bool server = ZNet.instance.IsServer();
    if (message == Message.Hello && server && connection != null)
    {
      if (packet.ReadInt() != Protocol) return;
      bool announce = !connection.Capable;
      // The first Hello clears ping state, so measuring starts fresh from the next poll.
      if (announce) { connection.Rtt = float.PositiveInfinity; connection.Stamp = 0L; connection.NextPing = Time.unscaledTime; }
      connection.SupportsMobs = packet.ReadBool();
      // The text flag is an optional trailing bool; a packet that ends before it yields false.
      connection.SupportsText = packet.GetPos() < packet.Size() && packet.ReadBool();
      connection.SupportsCameraConfig = connection.SupportsCameraPrediction = true; connection.Capable = true; RankVersion++;
      if (announce) Plugin.Controller?.CapabilityChanged(uid);
      SendSettings(connection);
      return;
    }
    if (!server && (connection == null || ZNet.instance.GetServerPeer() != connection.Peer)) return;
    if (message == Message.Welcome && !server && connection != null)
    {
      if (packet.ReadInt() != Protocol) return;
      bool enabled = packet.ReadBool(), mobs = packet.ReadBool();
      float interval = packet.ReadSingle(), overlap = packet.ReadSingle(), prediction = packet.ReadSingle();
      // Out-of-range or non-finite settings reject the whole Welcome, and the connection stays
      // non-capable.
      if (float.IsNaN(interval) || float.IsInfinity(interval) || interval < 0.05f || interval > 5f || float.IsNaN(overlap) || float.IsInfinity(overlap) || overlap < 0f || overlap > 45f || float.IsNaN(prediction) || float.IsInfinity(prediction) || prediction < 0f || prediction > 0.5f) return;
      connection.SupportsText = packet.GetPos() < packet.Size() && packet.ReadBool();
      Plugin.ApplySession(enabled, mobs, interval, overlap, prediction); connection.Capable = Confirmed = true;
      return;
    }
    if (connection != null && !connection.Capable) return;
    if (message == Message.TextEdit)
    {
      if (Plugin.HooksActive && TextCapable(uid)) TextEditingProtection.Receive(connection?.Peer, uid, packet);
      return;
    }
    if (message == Message.ConfigRequest && server && connection != null)
    {
      float now = Time.unscaledTime;
      // The rate limit is at most 4 requests per one-second window. The window also restarts if
      // the clock reads earlier than its start.
      if (now < connection.ConfigWindow || now - connection.ConfigWindow >= 1f) { connection.ConfigWindow = now; connection.ConfigRequests = 0; }
      if (++connection.ConfigRequests > 4) return;
      int id = packet.ReadInt(); string command = packet.ReadString();
      if (id <= 0 || command == null || command.Length > 256) return;
      string? reply = ConfigConsole.Request(connection.Peer, command);
      // Replies longer than 12000 characters are not sent.
      if (reply != null && reply.Length <= 12000) Send(uid, Message.ConfigReply, package => { package.Write(id); package.Write(reply); });
      return;
    }
    if (message == Message.ConfigReply && !server && connection != null)
    {
      int id = packet.ReadInt(); string reply = packet.ReadString();
      ConfigConsole.Reply(connection.Peer, id, reply);
      return;
    }
    if (message == Message.Ping && !server)
    {
      long stamp = packet.ReadLong();
      Send(uid, Message.Pong, package => package.Write(stamp));
      return;
    }
    if (message == Message.Pong && server && connection != null)
    {
      long stamp = packet.ReadLong();
      // Only the outstanding stamp is accepted. Clearing it makes duplicate or late pongs fail
      // this check.
      if (stamp == 0L || stamp != connection.Stamp) return;
      connection.Stamp = 0L;
      // Converts Stopwatch ticks to milliseconds.
      float rtt = (float)((Stopwatch.GetTimestamp() - stamp) * 1000.0 / Stopwatch.Frequency);
      Measure(connection, rtt, Time.unscaledTime);
      return;
    }
    // The remaining messages are ignored while hooks are inactive.
    if (!Plugin.HooksActive) return;
    if (message == Message.Policy && !server)
    {
      if (Plugin.Local != null) Plugin.Local.SetMobWatch(packet.ReadBool());
      return;
    }
    if (message == Message.Prepare || message == Message.Commit || message == Message.Cancel || message == Message.ActivationCheck || message == Message.Status || message == Message.Ready)
    {
      // On the server these reach the local side only when the host sent them to itself; otherwise
      // they fall through to the dispatch below.
      if (!server || (connection == null && uid == ZDOMan.GetSessionID()))
      {
        if (Plugin.Local != null) Plugin.Local.Receive(message, packet);
        return;
      }
    }
    if (!server || Plugin.Controller == null) return;
    if (message == Message.ReadyResult || message == Message.ReadyLost) Plugin.Controller.Recipients.Receive(uid, message, packet);
    else if (message == Message.Relay) RequestRouter.Relayed(uid, packet);
    else if (message == Message.Forward) RequestRouter.Forwarded(uid, packet);
    else if (message == Message.Target) Plugin.Controller.Mobs.Report(uid, packet.ReadZDOID(), packet.ReadUShort(), packet.ReadZDOID());
    else Plugin.Controller.Handoffs.Receive(uid, message, packet);
  }

  /// <summary>
  /// The write order here must match the read order in Handle's Welcome branch.
  /// </summary>
  private void SendSettings(Connection connection) => Send(connection.Peer.m_uid, Message.Welcome, package => { package.Write(Protocol); package.Write(Plugin.Options.Enabled); package.Write(Plugin.Options.Mobs); package.Write(Plugin.Options.CameraInterval); package.Write(Plugin.Options.CameraOverlap); package.Write(Plugin.Options.CameraPrediction); package.Write(TextEditingProtection.Supported); });

  /// <summary>
  /// Pushes the current options to every ready, capable peer and flushes at once.
  /// </summary>
  internal void BroadcastSettings()
  {
    if (!ZNet.instance || !ZNet.instance.IsServer()) return;
    foreach (var connection in connections.Values) if (connection.Capable && connection.Peer.IsReady()) SendSettings(connection);
    FlushAll();
  }

  /// <summary>
  /// Forgets every connection, so peers are registered again by the next Poll.
  /// </summary>
  internal void Reset()
  {
    connections.Clear(); gone.Clear(); Confirmed = false; RankVersion++;
  }

  private sealed class Connection
  {
    internal ZNetPeer Peer = null!;
    internal bool Capable, SupportsMobs, SupportsCameraConfig, SupportsCameraPrediction, SupportsText;
    /// <summary>
    /// Null until the first Policy has been sent.
    /// </summary>
    internal bool? MobWatch;
    /// <summary>
    /// Times are in unscaled seconds.
    /// </summary>
    internal float HelloAt, NextPing, PingAt, MeasuredAt, ConfigWindow;
    /// <summary>
    /// Stopwatch timestamp of the outstanding ping, or 0 when none is pending.
    /// </summary>
    internal long Stamp;
    internal int ConfigRequests;
    /// <summary>
    /// Infinity means no valid measurement is held.
    /// </summary>
    internal float Rtt = float.PositiveInfinity;
    internal readonly Queue<ZPackage> Out = new();
  }
}
