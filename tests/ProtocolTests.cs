/*
 * Exercises the mod's peer protocol and object classification against live Game instances and
 * hand-built objects. A Peer either listens for a client Game or connects to a server Game over
 * loopback TCP, introduces itself with PeerInfo under RawUid, and trades batches on one RPC
 * channel: a count followed by nested packages, each beginning with its Message kind. Incoming
 * messages collect in an inbox that Take pumps and scans, so each test sends a batch and then
 * takes replies by kind with a timeout. Games are driven by console commands whose output is
 * matched with regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

namespace TooManyLagsStandalone.Tests;

// Rules that need a hand-made peer on the wire, and the object classification.
public class ProtocolTests
{
    /// <summary>
    /// The uid the Peer announces in PeerInfo and the owner part of Chest's id; every Commit names
    /// it as target, and a successful commit reports it as the new owner.
    /// </summary>
    private const long RawUid = 4242;
    private static readonly ZDOID Chest = new(RawUid, 1);

    /// <summary>
    /// Fields go in the order the receiver reads them: kind, protocol, then two false flags;
    /// passing Network.Protocol - 1 is how the server test offers a foreign protocol.
    /// </summary>
    private static Action<ZPackage> Hello(int protocol) => p => { p.Write((int)Message.Hello); p.Write(protocol); p.Write(false); p.Write(false); };

    // Enabled, no mobs, no text; the three camera values as given.
    private static Action<ZPackage> Welcome(float interval, float overlap, float prediction) => p =>
    {
        p.Write((int)Message.Welcome); p.Write(Network.Protocol); p.Write(true); p.Write(false);
        // Each invalid Welcome in the client test breaks one of these three floats: an overlap of
        // 90, a NaN interval, or a prediction of 0.6, while 0.05, 30 and 0.1 are accepted.
        p.Write(interval); p.Write(overlap); p.Write(prediction); p.Write(false);
    };

    private static Action<ZPackage> ConfigRequest(int id, string command) => p => { p.Write((int)Message.ConfigRequest); p.Write(id); p.Write(command); };

    private static Action<ZPackage> Ticket(Message kind, long token, long source, long target, ushort revision, Kinds objects) => p =>
    {
        // The token identifies the ticket; Result, Prepared and Wake all echo it back so the test
        // can tell replies apart.
        p.Write((int)kind); p.Write(token); p.Write(Chest); p.Write(source); p.Write(target);
        p.Write(revision); p.Write((int)objects); p.Write(ZDOID.None); p.Write(0u);
    };

    [Fact]
    public void ServerWelcomesOnlyItsProtocolAndLimitsConfigRequests()
    {
        using var server = Game.Server();
        // Setting the overlap to 20 and waiting for the echo makes the Welcome's second float show
        // that the server sends its current configuration.
        server.Send("tml_config CameraDirectionOverlapDegrees 20");
        server.Expect("^HOST/SERVER: CameraDirectionOverlapDegrees = 20 ");
        using var peer = new Peer(server.Port);
        // A foreign protocol leaves the peer incapable, so its request is dropped too.
        peer.Send(Hello(Network.Protocol - 1), ConfigRequest(1, "HighTargetPingMs"));
        // Six requests in one window, the first two malformed: only ids 3 and 4 are answered.
        peer.Send(Hello(Network.Protocol), ConfigRequest(0, "HighTargetPingMs"), ConfigRequest(2, new string('x', 300)),
            ConfigRequest(3, "HighTargetPingMs"), ConfigRequest(4, "HighTargetPingMs"), ConfigRequest(5, "HighTargetPingMs"), ConfigRequest(6, "HighTargetPingMs"));
        ZPackage welcome = peer.Take(Message.Welcome, 15);
        Assert.NotNull(welcome);
        // The replies came in the Welcome's batch, after anything the first batch caused.
        Assert.Null(peer.Take(Message.Welcome, 0));
        Assert.Equal(new[] { 3, 4 }, peer.TakeAll(Message.ConfigReply).Select(p => p.ReadInt()));
        Assert.Equal(Network.Protocol, welcome.ReadInt());
        Assert.True(welcome.ReadBool());
        Assert.True(welcome.ReadBool());
        // Interval 0.05 and prediction 0.1 are the server's own values; 20 is the overlap set at
        // the start of the test.
        Assert.Equal((0.05f, 20f, 0.1f), (welcome.ReadSingle(), welcome.ReadSingle(), welcome.ReadSingle()));
    }

    [Fact]
    public void ClientIgnoresAnOutOfRangeWelcomeAndFollowsAValidOne()
    {
        using var peer = new Peer();
        using var client = new Game("client --name probe", peer.Port);
        long uid = peer.Accept(client);
        // Listed runs right after, so all three invalid Welcomes are handled before the config
        // command is checked.
        peer.Send(Welcome(0.05f, 90f, 0.1f), Welcome(float.NaN, 30f, 0.1f), Welcome(0.05f, 30f, 0.6f));
        Listed(peer, client, uid);
        client.Send("tml_config HighTargetPingMs");
        client.Expect(@"^Connect to a host/server running a compatible TooManyLags version first\.$");
        // The valid Welcome may take a while to be handled, so the command is retried up to 15
        // times, each waiting one second for a ConfigRequest.
        peer.Send(Welcome(0.05f, 30f, 0.1f));
        ZPackage request = null;
        for (int tries = 0; tries < 15 && request == null; tries++)
        {
            client.Send("tml_config HighTargetPingMs");
            request = peer.Take(Message.ConfigRequest, 1);
        }
        Assert.NotNull(request);
        request.ReadInt();
        Assert.Equal("HighTargetPingMs", request.ReadString());
    }

    [Fact]
    public void SourceAnswersCommitsByTheObjectsState()
    {
        using var peer = new Peer();
        using var client = new Game("client --name probe", peer.Port);
        long uid = peer.Accept(client);
        peer.Send(Welcome(0.05f, 30f, 0.1f));
        Listed(peer, client, uid);
        // SendChest gave the chest owner revision 1: a ticket naming revision 2 yields code 0, and
        // asking for Doors on a container yields 3.
        Assert.Equal(0, Commit(peer, 1, uid, 2, Kinds.Containers).Code);
        Assert.Equal(3, Commit(peer, 2, uid, 1, Kinds.Doors).Code);
        client.Send("open chest");
        client.Expect("^Opened chest$");
        // While the chest is open the commit answers 2, and ticket 3 is left pending until the use
        // ends.
        Assert.Equal(2, Commit(peer, 3, uid, 1, Kinds.Containers).Code);
        // Closing ends the use: the source wakes the busy ticket.
        client.Send("close");
        ZPackage wake = peer.Take(Message.Wake, 15);
        Assert.NotNull(wake);
        Assert.Equal(3L, wake.ReadLong());
        // The accepted commit reports RawUid as owner and the revision raised from 1 to 2.
        Assert.Equal((1, RawUid, (ushort)2), Commit(peer, 4, uid, 1, Kinds.Containers));
        // The client no longer owns it.
        Assert.Equal(0, Commit(peer, 5, uid, 2, Kinds.Containers).Code);
        // As a target it is ready only for the current owner and revision.
        peer.Send(Ticket(Message.Prepare, 6, RawUid, uid, 1, Kinds.Containers), Ticket(Message.Prepare, 7, RawUid, uid, 2, Kinds.Containers));
        var ready = new Dictionary<long, bool>();
        // Collects Prepared replies keyed by token, skipping the echoed id, until two arrived or
        // one wait of 15 seconds runs out; token 6 names the old revision 1 and is not ready.
        for (ZPackage prepared; ready.Count < 2 && (prepared = peer.Take(Message.Prepared, 15)) != null;)
        {
            long token = prepared.ReadLong();
            prepared.ReadZDOID();
            ready[token] = prepared.ReadBool();
        }
        Assert.Equal(new Dictionary<long, bool> { [6] = false, [7] = true }, ready);
    }

    [Fact]
    public void ClassifyFollowsViewInteractionAndPriority()
    {
        var bare = new GameObject("probe", false);
        bare.AddComponent<Door>();
        // Without a ZNetView nothing is classified; the next object has a view that, unlike
        // Build's, is not persistent, and also yields None.
        Assert.Equal(Kinds.None, ObjectCatalog.Classify(bare));
        var loose = new GameObject("probe", false);
        loose.AddComponent<ZNetView>();
        loose.AddComponent<Door>();
        Assert.Equal(Kinds.None, ObjectCatalog.Classify(loose));
        // An ItemDrop suppresses the Door, a Player is excluded though a plain Character counts as
        // a tamed animal, and an Incinerator outranks its Container.
        Assert.Equal(Kinds.None, Classify(typeof(ItemDrop), typeof(Door)));
        Assert.Equal(Kinds.None, Classify(typeof(Player)));
        Assert.Equal(Kinds.TamedAnimals, Classify(typeof(Character)));
        Assert.Equal(Kinds.None, Classify(typeof(Chair)));
        Assert.Equal(Kinds.Incinerators, Classify(typeof(Container), typeof(Incinerator)));
        // Subclasses count as their base kind, and anything implementing Interactable falls back
        // to OtherInteractables.
        Assert.Equal(Kinds.Doors, Classify(typeof(Gate)));
        Assert.Equal(Kinds.OtherInteractables, Classify(typeof(Lever)));
        // A child container counts for its own root only.
        GameObject root = Build(typeof(Door)), child = new("box", false);
        child.transform.parent = root.transform;
        var box = child.AddComponent<Container>();
        // The override points the container at another view, so it is skipped and the Door
        // decides; cleared, the container belongs to root and outranks the Door.
        box.m_rootObjectOverride = Build().GetComponent<ZNetView>();
        Assert.Equal(Kinds.Doors, ObjectCatalog.Classify(root));
        box.m_rootObjectOverride = null;
        Assert.Equal(Kinds.Containers, ObjectCatalog.Classify(root));
    }

    [Fact]
    public void CatalogRecordsALooseDropWhosePrefabWasClassifiedFirst()
    {
        // A scene is needed for AddPrefab; it is destroyed in finally so later tests do not see
        // the registered prefab.
        var scene = new GameObject("scene").AddComponent<ZNetScene>();
        try
        {
            scene.AddPrefab("probe drop", root => { root.AddComponent<ZNetView>().m_persistent = true; root.AddComponent<ItemDrop>(); });
            int hash = "probe drop".GetStableHashCode();
            var catalog = new ObjectCatalog(Kinds.Doors);
            // This call classifies the prefab first, which is the order the test name requires
            // before Instance sees a live view.
            Assert.False(catalog.NativeTransferSafe(hash));
            var view = Build(typeof(ItemDrop)).GetComponent<ZNetView>();
            view.m_zdo = new ZDO(Chest);
            // The live drop yields None yet leaves its hash recorded as a loose drop.
            Assert.Equal(Kinds.None, catalog.Instance(hash, view));
            Assert.True(catalog.IsLooseDrop(hash));
        }
        finally { UnityEngine.Object.Destroy(scene.gameObject); }
    }

    /// <summary>
    /// Door subclass, checking that classification accepts derived types.
    /// </summary>
    private sealed class Gate : Door { }

    /// <summary>
    /// An Interactable that is not any specific kind.
    /// </summary>
    private sealed class Lever : MonoBehaviour, Interactable
    {
        public bool Interact(Humanoid user) => true;
    }

    // Inactive, so no Awake runs; a persistent view plus the components.
    private static GameObject Build(params Type[] components)
    {
        var root = new GameObject("probe", false);
        root.AddComponent<ZNetView>().m_persistent = true;
        foreach (Type type in components) root.AddComponent(type);
        return root;
    }

    private static Kinds Classify(params Type[] components) => ObjectCatalog.Classify(Build(components));

    // Sends the client a chest it owns and waits until it lists it, so earlier frames are handled.
    private static void Listed(Peer peer, Game client, long owner)
    {
        // Each of up to 30 tries issues owners and waits one second for this chest's line; when it
        // appears, every frame sent earlier has been handled.
        peer.SendChest(owner);
        for (int tries = 0; tries < 30; tries++)
        {
            client.Send("owners");
            if (client.Next("^owner chest " + owner + " ", 1) != null) return;
        }
        throw new Xunit.Sdk.XunitException("The chest never reached the client. Output:\n" + client.Output);
    }

    /// <summary>
    /// Sends one Commit ticket targeting RawUid, checks the Result echoes the token and chest id
    /// and carries a true flag, and returns the code with the reported owner and revision.
    /// </summary>
    private static (int Code, long Owner, ushort Revision) Commit(Peer peer, long token, long source, ushort revision, Kinds objects)
    {
        peer.Send(Ticket(Message.Commit, token, source, RawUid, revision, objects));
        ZPackage result = peer.Take(Message.Result, 15);
        Assert.NotNull(result);
        Assert.Equal(token, result.ReadLong());
        Assert.Equal(Chest, result.ReadZDOID());
        int code = result.ReadInt();
        Assert.True(result.ReadBool());
        return (code, result.ReadLong(), result.ReadUShort());
    }

    // Speaks the stand-in's wire as a raw server (listening) or a raw client (connecting).
    private sealed class Peer : IDisposable
    {
        /// <summary>
        /// The game must register the same name for batches to reach the handler below.
        /// </summary>
        private const string Channel = "TooManyLags_Standalone_1";
        private readonly TcpListener listener;
        private readonly List<ZPackage> inbox = new();
        private ZSteamSocket socket;
        private ZRpc rpc;
        internal readonly int Port;

        internal Peer()
        {
            // Port 0 lets the system pick a free port, which is read back for the client Game to
            // connect to.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        internal Peer(int port)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            Open(tcp);
        }

        // Takes the client's connection; its uid, once its first Hello arrived.
        internal long Accept(Game client)
        {
            var accepted = listener.AcceptTcpClientAsync();
            Assert.True(accepted.Wait(15000), "The client did not connect.");
            Open(accepted.Result);
            // The uid comes from the client's output; its first Hello must also arrive before the
            // test goes on.
            long uid = long.Parse(client.Expect(@"^Connected to server, uid (\d+)$").Groups[1].Value);
            Assert.NotNull(Take(Message.Hello, 15));
            return uid;
        }

        private void Open(TcpClient tcp)
        {
            socket = new ZSteamSocket(tcp, 0);
            rpc = new ZRpc(socket);
            // Splits each incoming batch into its messages, in order, using the count written
            // first.
            rpc.Register<ZPackage>(Channel, (_, batch) =>
            {
                for (int count = batch.ReadInt(); count > 0; count--)
                {
                    var message = new ZPackage();
                    batch.ReadPackage(ref message);
                    inbox.Add(message);
                }
            });
            // Introduces the peer as RawUid named raw, which the other side needs before channel
            // traffic.
            var info = new ZPackage();
            info.Write(RawUid);
            info.Write("raw");
            rpc.Invoke("PeerInfo", info);
        }

        internal void Send(params Action<ZPackage>[] messages)
        {
            var batch = new ZPackage();
            // Same layout the handler reads: count first, then each message as a nested package.
            batch.Write(messages.Length);
            foreach (var write in messages)
            {
                var message = new ZPackage();
                write(message);
                batch.Write(message);
            }
            rpc.Invoke(Channel, batch);
        }

        internal void SendChest(long owner)
        {
            var chest = new ZDO(Chest);
            chest.SetPrefab("chest".GetStableHashCode());
            chest.SetPosition(new Vector3(-40, 0, 0));
            var data = new ZPackage();
            chest.Serialize(data);
            var body = new ZPackage();
            // Body layout: id, owner revision 1, owner uid, data revision, serialized data; the
            // batch holds one body.
            body.Write(Chest); body.Write((ushort)1); body.Write(owner); body.Write(chest.DataRevision); body.Write(data);
            var batch = new ZPackage();
            batch.Write(1);
            batch.Write(body);
            rpc.Invoke("ZDOData", batch);
        }

        // The first received message of the kind, read past its kind; null when none came in time.
        internal ZPackage Take(Message kind, double seconds)
        {
            // Even with zero seconds the RPC is pumped and the inbox scanned once before null is
            // returned; otherwise it polls every 20 ms.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                rpc.Update();
                for (int i = 0; i < inbox.Count; i++)
                {
                    // Earlier scans advanced the read position past the kind, so each package is
                    // rewound before its kind is read; a match is returned positioned just after
                    // it.
                    inbox[i].SetPos(0);
                    if (inbox[i].ReadInt() != (int)kind) continue;
                    ZPackage found = inbox[i];
                    inbox.RemoveAt(i);
                    return found;
                }
                if (DateTime.UtcNow >= until) return null;
                Thread.Sleep(20);
            }
        }

        internal List<ZPackage> TakeAll(Message kind)
        {
            var all = new List<ZPackage>();
            // Zero-second takes drain only what has already arrived.
            for (ZPackage found; (found = Take(kind, 0)) != null;) all.Add(found);
            return all;
        }

        public void Dispose()
        {
            // A connecting Peer has no listener, and a listening one has no socket until Accept
            // runs.
            socket?.Close();
            listener?.Stop();
        }
    }
}
