/*
 * Decides where routed RPCs that may request ownership of an object should go, and works out which
 * players are close enough to share a region. RegionContentionGate compares the cell positions of
 * each pair of peers and builds a set of zone keys around every peer that has a close neighbour.
 * RequestRouter sits in the RPC path. On a server with an active controller, it queues requests
 * for managed objects per object until handoffs and recipients allow them, then delivers them to
 * the current owner. On clients, it sends requests to the server instead, either forwarded with
 * owner and revision or relayed whole. The router's state is static and shared by all callers
 * until Reset clears it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TooManyLagsStandalone
{
    /// <summary>
    /// Rebuilds its results only when the peer list differs from the previous call, so calling
    /// Update every tick with an unchanged list is cheap.
    /// </summary>
    internal sealed class RegionContentionGate
    {
        /// <summary>
        /// ZoneKeys returns the live set itself, so callers see later rebuilds and can change the
        /// gate's contents through it.
        /// </summary>
        internal int SharedPlayers => shared.Count;
        internal HashSet<Cell> ZoneKeys => zones;
        internal int CachedZones => zones.Count;
        internal int CachedPeers => previous.Count;
        /// <summary>
        /// PairTests grows by n(n-1)/2 on every rebuild; for example, four peers add six.
        /// </summary>
        internal int Rebuilds, PairTests;
        readonly List<RegionPeer> previous = new List<RegionPeer>();
        readonly HashSet<long> shared = new HashSet<long>();
        readonly HashSet<Cell> zones = new HashSet<Cell>();
        /// <summary>
        /// Set when any peer lacks a valid reference cell; while set, Contains answers true for
        /// every cell and every peer counts as shared.
        /// </summary>
        bool uncertain;
        internal bool Shared(long uid) => shared.Contains(uid);
        /// <summary>
        /// The fine cell is turned into a zone key with Cell.Zone before the lookup, so callers
        /// pass fine cells and the same size each time.
        /// </summary>
        internal bool Contains(Cell fine, float size) => uncertain || zones.Contains(Cell.Zone(fine, size));
        internal bool Update(List<RegionPeer> peers)
        {
            // The comparison is by position, so the same peers in a different order count as a
            // change and trigger a full rebuild.
            bool changed = peers.Count != previous.Count;
            if (!changed) for (int i = 0; i < peers.Count; i++) if (!peers[i].Equals(previous[i])) { changed = true; break; }
            // An unchanged list returns false and keeps the previous shared and zone sets as they
            // are.
            if (!changed) return false;
            previous.Clear();
            previous.AddRange(peers);
            shared.Clear();
            zones.Clear();
            uncertain = false;
            Rebuilds++;
            foreach (RegionPeer peer in peers) if (!peer.ReferenceValid) uncertain = true;
            // Every unordered pair is tested once; j starts after i, so a peer is never compared
            // with itself.
            for (int i = 0; i < peers.Count; i++) for (int j = i + 1; j < peers.Count; j++)
            {
                PairTests++;
                RegionPeer a = peers[i], b = peers[j];
                // Because uncertain is tested first, Reference cells are compared only when every
                // reference is valid; Character cells join the test only when the peer marks them
                // valid.
                if (uncertain || Near(a.Reference, b.Reference)
                    || a.CharacterValid && Near(a.Character, b.Reference)
                    || b.CharacterValid && Near(a.Reference, b.Character)
                    || a.CharacterValid && b.CharacterValid && Near(a.Character, b.Character))
                {
                    shared.Add(a.Uid);
                    shared.Add(b.Uid);
                }
            }
            // When there are two or more peers, the pair loop has already shared them all; this
            // loop also covers a single uncertain peer, which has no pair to test.
            if (uncertain)
            {
                foreach (RegionPeer peer in peers) shared.Add(peer.Uid);
            }
            // Zones are built only around shared peers, so a peer with no neighbour in range adds
            // no keys.
            foreach (RegionPeer peer in peers) if (Shared(peer.Uid))
            {
                if (peer.ReferenceValid) Add(peer.Reference);
                // The character cell adds its own block only if it is valid and either the
                // reference is invalid or it differs from the reference, so the same 5x5 block is
                // not added twice.
                if (peer.CharacterValid && !peer.ReferenceValid || peer.CharacterValid && !peer.Character.Equals(peer.Reference)) Add(peer.Character);
            }
            return true;
        }
        /// <summary>
        /// Square (per-axis) test: (10,10) and (14,6) differ by 4 on each axis and are near;
        /// (15,10) differs by 5 on X and is not.
        /// </summary>
        static bool Near(Cell a, Cell b) => Math.Abs(a.X - b.X) <= 4 && Math.Abs(a.Z - b.Z) <= 4;
        /// <summary>
        /// Adds the 25 cells of a 5x5 block centred on the cell; overlapping blocks from nearby
        /// peers collapse in the set.
        /// </summary>
        void Add(Cell center)
        {
            for (int dx = -2; dx <= 2; dx++) for (int dz = -2; dz <= 2; dz++) zones.Add(new Cell(center.X + dx, center.Z + dz));
        }
        /// <summary>
        /// Counters are kept. After Clear, an Update with an empty list reports no change, because
        /// both counts are zero.
        /// </summary>
        internal void Clear() { previous.Clear(); shared.Clear(); zones.Clear(); uncertain = false; }
    }
    /// <summary>
    /// Holds, redirects or sends on routed RPCs aimed at objects whose ownership may move, so that
    /// requests reach the peer that currently owns the object.
    /// </summary>
    internal static class RequestRouter
    {
        /// <summary>
        /// At is the unscaled time when the request was queued; Flush measures the 5- and 12-second
        /// limits from it.
        /// </summary>
        private sealed class Waiting { internal ZRoutedRpc.RoutedRPCData Packet; internal float At; }
        /// <summary>
        /// Flushing stops a second Flush of the same object from running while one is already
        /// draining its queue.
        /// </summary>
        private sealed class WaitingQueue : Queue<Waiting> { internal bool Flushing; }
        /// <summary>
        /// A queue existing for an object makes Handle put every new request for it behind the
        /// queued ones, which keeps their order.
        /// </summary>
        static readonly Dictionary<ZDOID, WaitingQueue> waiting = new Dictionary<ZDOID, WaitingQueue>();
        /// <summary>
        /// Flush(float) copies the keys here first, because Flush(id) may remove dictionary entries
        /// while they are being visited.
        /// </summary>
        static readonly List<ZDOID> scratch = new List<ZDOID>();
        /// <summary>
        /// handle runs a packet on this peer and route sends it on; Deliver chooses between them by
        /// target session.
        /// </summary>
        static readonly Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> handle = AccessTools.MethodDelegate<Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>>(AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC"));
        static readonly Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> route = AccessTools.MethodDelegate<Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>>(AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC"));
        static readonly int open = "RPC_RequestOpen".GetStableHashCode(), stack = "RPC_RequestStack".GetStableHashCode(), take = "RPC_RequestTakeAll".GetStableHashCode();
        /// <summary>
        /// True only while Deliver runs, so packets that come back into Handle from handle or route
        /// pass through untouched.
        /// </summary>
        static bool dispatching;
        /// <summary>
        /// Counts queued items across all objects; it feeds Saturated, and each path that drops or
        /// delivers an item decrements it.
        /// </summary>
        static int held;
        static float nextFlush;
        /// <summary>
        /// Returning false means the packet was taken over here (held, redirected or sent to the
        /// server); true leaves it to normal handling.
        /// </summary>
        internal static bool Handle(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData packet, bool local)
        {
            if (dispatching || ZNet.IsSinglePlayer || packet == null || packet.m_targetPeerID == 0 || packet.m_targetZDO.IsNone() || !ObjectCatalog.PotentialOwnerRequest(packet.m_methodHash) || !ZNet.instance || ZDOMan.instance == null) return true;
            ZDO request = ZDOMan.instance.GetZDO(packet.m_targetZDO);
            if (local && Plugin.Local != null && request != null && request.IsOwner()) Plugin.Local.Refilling(request, packet.m_methodHash);
            if (ZNet.instance.IsServer() && Plugin.Controller != null && Plugin.Controller.Active && Plugin.Controller.IsManaged(request, packet.m_methodHash))
            {
                // A queue that already exists forces holding, even when the object is otherwise
                // ready, so later requests cannot overtake earlier ones.
                if (Plugin.Controller.Handoffs.Committing(packet.m_targetZDO) || waiting.ContainsKey(packet.m_targetZDO) || !Plugin.Controller.Recipients.Ready(request))
                {
                    Hold(packet);
                    Flush(packet.m_targetZDO, Time.unscaledTime);
                    return false;
                }
                // If the object is owned by someone other than the addressed peer and that owner
                // is available at its position, a copy is sent to the owner. The original is not
                // rewritten.
                long current = request.GetOwner();
                if (current != packet.m_targetPeerID && Plugin.Controller.Available(current, request.GetPosition()))
                {
                    Deliver(rpc, Copy(packet), current);
                    return false;
                }
                return true;
            }
            if (local && Plugin.Local != null)
            {
                // Sends the owner and revision this client expected together with the serialized
                // packet; the server checks them in Forwarded through AcceptsForward.
                if (Plugin.Local.ForwardDestination(packet.m_targetZDO, request, packet.m_methodHash, out long owner, out ushort revision))
                {
                    ZPackage original = new ZPackage();
                    packet.Serialize(original);
                    Plugin.Network.ToServer(Message.Forward, p => { p.Write(owner); p.Write(revision); p.Write(original); });
                    return false;
                }
                if (Plugin.Local.RequestScope(request, packet.m_methodHash) && !Plugin.Local.CanDispatch(packet.m_targetZDO, request, packet.m_methodHash))
                {
                    ZPackage original = new ZPackage();
                    packet.Serialize(original);
                    Plugin.Network.ToServer(Message.Relay, p => p.Write(original));
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads owner, revision and the nested packet in the same order Handle writes them, and
        /// ignores nested packets over 16384 bytes.
        /// </summary>
        internal static void Forwarded(long sender, ZPackage packet)
        {
            if (Plugin.Controller == null || !Plugin.Controller.Active) return;
            long owner = packet.ReadLong();
            ushort revision = packet.ReadUShort();
            ZPackage original = new ZPackage();
            packet.ReadPackage(ref original);
            if (original.Size() > 16384) return;
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
            data.Deserialize(original);
            // Only packets whose target peer is the sending peer itself are accepted.
            if (data.m_targetPeerID != sender || data.m_targetPeerID == 0 || data.m_targetZDO.IsNone() || !Plugin.Controller.Handoffs.AcceptsForward(data.m_targetZDO, sender, owner, revision, data.m_methodHash)) return;
            ZDO target = ZDOMan.instance.GetZDO(data.m_targetZDO);
            if (target == null) return;
            Hold(data);
            Flush(data.m_targetZDO, Time.unscaledTime);
        }
        /// <summary>
        /// Unlike Forwarded, this records the object's current owner and revisions as a recipient
        /// and resets its readiness before queuing.
        /// </summary>
        internal static void Relayed(long sender, ZPackage packet)
        {
            if (Plugin.Controller == null || !Plugin.Controller.Active) return;
            ZPackage original = new ZPackage();
            packet.ReadPackage(ref original);
            if (original.Size() > 16384) return;
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
            data.Deserialize(original);
            if (data.m_targetPeerID != sender || data.m_targetPeerID == 0 || data.m_targetZDO.IsNone() || !ObjectCatalog.PotentialOwnerRequest(data.m_methodHash)) return;
            ZDO target = ZDOMan.instance.GetZDO(data.m_targetZDO);
            if (!Plugin.Controller.IsManaged(target, data.m_methodHash)) return;
            Plugin.Controller.RecordRecipient(target, target.GetOwner(), target.OwnerRevision, target.DataRevision);
            Plugin.Controller.Recipients.Forget(data.m_targetZDO);
            Hold(data);
            Flush(data.m_targetZDO, Time.unscaledTime);
        }
        /// <summary>
        /// Always queues a copy, so later changes to the caller's packet do not reach the queued
        /// one; the result is always true.
        /// </summary>
        static bool Hold(ZRoutedRpc.RoutedRPCData packet)
        {
            if (!waiting.TryGetValue(packet.m_targetZDO, out WaitingQueue queue)) waiting.Add(packet.m_targetZDO, queue = new WaitingQueue());
            queue.Enqueue(new Waiting { Packet = Copy(packet), At = Time.unscaledTime });
            held++;
            return true;
        }
        /// <summary>
        /// Runs at most once every 0.5 seconds of unscaled time and only while something is held.
        /// </summary>
        internal static void Flush(float now)
        {
            if (held == 0 || !ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || ZDOMan.instance == null || now < nextFlush) return;
            nextFlush = now + 0.5f;
            scratch.Clear();
            foreach (ZDOID id in waiting.Keys) scratch.Add(id);
            foreach (ZDOID id in scratch) Flush(id, now);
            scratch.Clear();
        }
        /// <summary>
        /// Works only through the items present on entry, so items pushed back during this pass
        /// wait for the next one.
        /// </summary>
        internal static void Flush(ZDOID id, float now)
        {
            if (held == 0 || !ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || ZDOMan.instance == null || !waiting.TryGetValue(id, out WaitingQueue queue) || queue.Flushing) return;
            queue.Flushing = true;
            try
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                bool committing = Plugin.Controller != null && Plugin.Controller.Handoffs.Committing(id);
                // Readiness blocks only when the owner is available at the object's position; with
                // no object, no controller or an inactive controller, items count as ready.
                bool ready = zdo == null || Plugin.Controller == null || !Plugin.Controller.Active || !Plugin.Controller.Available(zdo.GetOwner(), zdo.GetPosition()) || Plugin.Controller.Recipients.Ready(zdo);
                long owner = zdo == null ? 0 : zdo.GetOwner();
                ushort revision = zdo == null ? (ushort)0 : zdo.OwnerRevision;
                for (int pending = queue.Count, i = 0; i < pending; i++)
                {
                    Waiting item = queue.Dequeue();
                    int method = item.Packet.m_methodHash;
                    // Inventory requests expire: one queued at 10.0 and flushed at 15.2 has waited
                    // 5.2 seconds, so it is denied.
                    if (Inventory(method) && now - item.At >= 5f)
                    {
                        held--;
                        Deny(item.Packet);
                        continue;
                    }
                    if (zdo == null || !zdo.IsValid()) { held--; if (Inventory(method)) Deny(item.Packet); continue; }
                    // Handoff and readiness are checked again only when the owner or owner
                    // revision changes during the pass.
                    if (zdo.GetOwner() != owner || zdo.OwnerRevision != revision)
                    {
                        owner = zdo.GetOwner();
                        revision = zdo.OwnerRevision;
                        committing = Plugin.Controller != null && Plugin.Controller.Handoffs.Committing(id);
                        ready = Plugin.Controller == null || !Plugin.Controller.Active || !Plugin.Controller.Available(owner, zdo.GetPosition()) || Plugin.Controller.Recipients.Ready(zdo);
                    }
                    // An object with no owner keeps its requests for up to 12 seconds; after that
                    // they are dropped, and inventory ones are denied.
                    if (committing || !ready || zdo.GetOwner() == 0 && now - item.At < 12f) { queue.Enqueue(item); continue; }
                    if (zdo.GetOwner() == 0) { held--; if (Inventory(method)) Deny(item.Packet); continue; }
                    held--;
                    Deliver(ZRoutedRpc.instance, item.Packet, zdo.GetOwner());
                }
                // Removing an empty queue lets Handle stop holding new requests for this object.
                if (queue.Count == 0) waiting.Remove(id);
            }
            finally
            {
                queue.Flushing = false;
            }
        }
        static bool Inventory(int method) => method == open || method == stack || method == take;
        static void Deny(ZRoutedRpc.RoutedRPCData packet)
        {
            // Only inventory hashes reach this point, so anything other than open or stack is the
            // take-all request.
            string method = packet.m_methodHash == open ? "RPC_OpenResponse" : packet.m_methodHash == stack ? "RPC_StackResponse" : "RPC_TakeAllResponse";
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(packet.m_senderPeerID, packet.m_targetZDO, method, false);
        }
        /// <summary>
        /// Rewrites the target and rewinds the parameter read position to zero, so the receiver
        /// reads the arguments from the start.
        /// </summary>
        static void Deliver(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData packet, long target)
        {
            packet.m_targetPeerID = target;
            packet.m_parameters.SetPos(0);
            dispatching = true;
            try
            {
                if (target == ZDOMan.GetSessionID())
                {
                    if (Plugin.Local != null) Plugin.Local.Refilling(ZDOMan.instance.GetZDO(packet.m_targetZDO), packet.m_methodHash);
                    handle(rpc, packet);
                }
                else route(rpc, packet);
            }
            finally { dispatching = false; }
        }
        /// <summary>
        /// Builds a separate packet with the same header and a new ZPackage over the parameter
        /// bytes, so Deliver's changes to the target and read position stay off the source.
        /// </summary>
        static ZRoutedRpc.RoutedRPCData Copy(ZRoutedRpc.RoutedRPCData packet) => new ZRoutedRpc.RoutedRPCData
        {
            m_msgID = packet.m_msgID,
            m_senderPeerID = packet.m_senderPeerID,
            m_targetPeerID = packet.m_targetPeerID,
            m_targetZDO = packet.m_targetZDO,
            m_methodHash = packet.m_methodHash,
            m_parameters = new ZPackage(packet.m_parameters.GetArray())
        };
        internal static void Reset()
        {
            waiting.Clear();
            scratch.Clear();
            held = 0;
            nextFlush = 0;
            dispatching = false;
        }
        /// <summary>
        /// True once 2048 requests are queued across all objects.
        /// </summary>
        internal static bool Saturated => held >= 2048;
    }
}
