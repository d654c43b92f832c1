/*
 * End-to-end checks between a host and its clients. Each machine is an example process from Game,
 * started in its own temporary directory and connected over a free loopback port. Clients are
 * driven with move, look and tml_config lines, and the server's owners list is polled until the
 * expected uid appears. Modded clients call Confirmed before relying on anything from the server;
 * clients started with --vanilla never do.
 */
using System.IO;
using Xunit;

namespace TooManyLagsStandalone.Tests;

// Jobs between a host and its clients, each machine an example process.
public class NetworkTests
{
    private const string File = "botanic.toomanylags.standalone.cfg";

    [Fact]
    public void ClientConfigCommandReachesTheServerForAdminsOnly()
    {
        string dir = Game.NewDir();
        // Only alice is named in the server's admin list.
        System.IO.File.WriteAllText(Path.Combine(dir, "adminlist.txt"), "alice\n");
        using var server = Game.Server(dir: dir);
        using var alice = Game.Client(server, "alice");
        using var bob = Game.Client(server, "bob");
        alice.Confirmed();
        alice.Send("tml_config HighTargetPingMs 300");
        alice.Expect(@"^HOST/SERVER: HighTargetPingMs = 300 \(saved and applied");
        Assert.Contains("HighTargetPingMs = 300", System.IO.File.ReadAllText(Path.Combine(dir, File)));
        bob.Send("tml_config HighTargetPingMs 400");
        bob.Expect(@"^Host/server configuration requires admin rights \(adminlist.txt\)\.$");
        // Bob's refused change must leave the file without his value.
        Assert.DoesNotContain("HighTargetPingMs = 400", System.IO.File.ReadAllText(Path.Combine(dir, File)));
    }

    [Fact]
    public void ClientsFollowTheHostsCameraSettingsAndVanillaClientsAreLeftAlone()
    {
        // With no overlap, a camera at 120 degrees covers only south-east, so the portal two cells
        // north of alice is not hers; the host's live change to 30 degrees adds the east.
        string dir = Game.NewDir();
        // The host starts with camera overlap 0, so a heading covers a single direction.
        System.IO.File.WriteAllText(Path.Combine(dir, File), "[07 - Camera Heading]\nCameraDirectionOverlapDegrees = 0\n");
        using var server = Game.Server(dir: dir);
        using var bob = Game.Client(server, "bob", "--vanilla");
        using var alice = Game.Client(server, "alice");
        alice.Confirmed();
        alice.Send("look 120");
        alice.Send("move 0 -48");
        // The poll runs for the full 5 s and must never see alice as the portal's owner.
        Assert.False(server.Owns("portal", alice.Uid, 5));
        server.Send("tml_config CameraDirectionOverlapDegrees 30");
        server.Expect("^HOST/SERVER: CameraDirectionOverlapDegrees = 30 ");
        Assert.True(server.Owns("portal", alice.Uid, 8));
        bob.Send("move 40 0");
        // Vanilla bob is still given ownership of the door he moves towards.
        Assert.True(server.Owns("door", bob.Uid, 8));
    }

    [Fact]
    public void SlowerConnectionsRankLowerForModdedAndVanillaClients()
    {
        using var server = Game.Server();
        // Alice's --latency 80 slows her connection, so she should rank below the other clients.
        using var alice = Game.Client(server, "alice", "--latency 80");
        using var bob = Game.Client(server, "bob", "--vanilla");
        using var carol = Game.Client(server, "carol");
        alice.Confirmed();
        carol.Confirmed();
        // Vanilla bob is measured by the transport, modded clients by ping and pong.
        alice.Send("move 40 0");
        bob.Send("move 40 0");
        // Alice and bob stand on the same side, and the slower alice must lose the door to bob.
        Assert.True(server.Owns("door", bob.Uid, 10));
        alice.Send("move -40 0");
        carol.Send("move -40 0");
        // The same contest on the other side: carol must win the chest over alice.
        Assert.True(server.Owns("chest", carol.Uid, 10));
    }

    [Fact]
    public void ReconnectedClientStartsCleanAndServerShutdownResetsClients()
    {
        using var server = Game.Server();
        // Leaving the using block quits this first client process.
        using (var first = Game.Client(server, "alice"))
        {
            first.Confirmed();
            first.Send("move -40 0");
            Assert.True(server.Owns("chest", first.Uid, 10));
        }
        // Waits for the server to log the disconnect before alice connects again under the same
        // name.
        server.Expect("^alice disconnected$");
        using var alice = Game.Client(server, "alice");
        alice.Confirmed();
        alice.Send("move -40 0");
        Assert.True(server.Owns("chest", alice.Uid, 10));
        server.Quit();
        alice.Expect("^Disconnected from server$");
        alice.Send("tml_config HighTargetPingMs");
        // Once the server is gone, the client refuses config commands rather than sending them.
        alice.Expect("^Connect to a host/server running a compatible TooManyLags version first.$");
    }
}
