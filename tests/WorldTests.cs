using System.Threading;
using Xunit;

namespace TooManyLagsStandalone.Tests;

// Jobs 6-11 and the rules under them, through server and client processes of the example.
public class WorldTests
{
    [Fact]
    public void GridMovesObjectsToThePlayerOnThemOnceTheyAreFree()
    {
        using var host = Game.Server();
        using var alice = Game.Client(host, "alice");
        using var bob = Game.Client(host, "bob", "--vanilla");
        alice.Confirmed();
        // Plain owner change to a vanilla player, and back from one to a modded player.
        bob.Send("move 40 0");
        Assert.True(host.Owns("door", bob.Uid, 10));
        bob.Send("move 0 0");
        alice.Send("move 40 0");
        Assert.True(host.Owns("door", alice.Uid, 10));
        // A chest in use stays with its user until it is closed, then goes through the handoff.
        host.Send("open chest");
        host.Expect("^Opened chest$");
        alice.Send("move -40 0");
        Assert.False(host.Owns("chest", alice.Uid, 3));
        host.Send("close");
        Assert.True(host.Owns("chest", alice.Uid, 10));
    }

    [Fact]
    public void CameraHeadingDecidesWhetherTheCellAheadIsClaimed()
    {
        using var host = Game.Server();
        using var alice = Game.Client(host, "alice");
        alice.Confirmed();
        // The portal is 2 cells ahead of her body but behind her camera: longer than the outer delay.
        alice.Send("look 180");
        alice.Send("move 0 -48");
        Assert.False(host.Owns("portal", alice.Uid, 4));
        alice.Send("look 0");
        Assert.True(host.Owns("portal", alice.Uid, 6));
    }

    [Fact]
    public void RequestsToAnObjectChangingHandsAreHeldThenDeliveredOrDenied()
    {
        // With alice's frames held L = 6.5 s, the chest commits about 2L after her move and her
        // activation arrives about 3L after it; requests in between wait at the server.
        using var host = Game.Server();
        using var alice = Game.Client(host, "alice", "--latency 6500");
        using var bob = Game.Client(host, "bob", "--vanilla");
        alice.Confirmed();
        alice.Send("move -40 0");
        Assert.True(host.Owns("chest", alice.Uid, 30));
        // Held over 5 s: the server refuses it. Held under 5 s: the new owner answers it.
        bob.Send("open chest");
        Thread.Sleep(3000);
        bob.Send("open chest");
        bob.Expect("^chest refused by " + host.Uid + "$");
        bob.Expect("^chest granted by " + alice.Uid + "$", 20);
    }

    [Fact]
    public void ChasedPlayerGetsTheMobAndKeepsItsTarget()
    {
        using var host = Game.Server();
        using var alice = Game.Client(host, "alice");
        alice.Confirmed();
        alice.Send("move 40 -30");
        Assert.True(host.Owns("raider", alice.Uid, 15));
        Assert.True(alice.Owns("raider", alice.Uid, 5));
        alice.Send("owners");
        alice.Expect("^owner raider " + alice.Uid + " .* target alice$");
        // The target came with the handoff: her AI never had to pick one.
        Assert.DoesNotContain("raider targets", alice.Output);
    }

    [Fact]
    public void EditorOwnsTheSignBeforeTheInputOpensAndMovingAwayCloses()
    {
        using var host = Game.Server();
        using var alice = Game.Client(host, "alice");
        alice.Confirmed();
        // The host wins the overlap by ping, so the sign stays with it.
        host.Send("move 0 36");
        alice.Send("move 0 44");
        Assert.False(host.Owns("sign", alice.Uid, 3));
        alice.Send("use sign");
        alice.Expect("^Text input open: Sign text$");
        alice.Send("owners");
        alice.Expect("^owner sign " + alice.Uid + " ");
        Assert.Equal(alice.Uid, host.OwnerOf("sign"));
        alice.Send("type Hello");
        alice.Expect("^sign text: Hello$");
        alice.Send("use sign");
        alice.Expect("^Text input open: Sign text$");
        alice.Send("move 0 47");
        alice.Expect("^Text input closed$");
        alice.Send("type Late");
        alice.Expect("^No text input is open$");
    }

    [Fact]
    public void RemoteRequestsToABurningIncineratorAreRefused()
    {
        using var host = Game.Server();
        using var alice = Game.Client(host, "alice");
        alice.Confirmed();
        host.Send("use incinerator");
        host.Expect("^incinerator burning$");
        alice.Send("open incinerator");
        alice.Expect("^incinerator refused by " + host.Uid + "$");
        // The owner's own request passes.
        host.Send("open incinerator");
        host.Expect("^incinerator granted by " + host.Uid + "$");
        host.Send("close");
        host.Expect("^incinerator burned$");
        alice.Send("open incinerator");
        alice.Expect("^incinerator granted by " + host.Uid + "$");
    }

    [Fact]
    public void HighPingTargetLosesTheMobToACloserConnectionNearby()
    {
        using var host = Game.Server();
        using var alice = Game.Client(host, "alice", "--latency 400");
        using var carol = Game.Client(host, "carol");
        alice.Confirmed();
        carol.Confirmed();
        // Nobody else within 6 m: the high-ping target still gets it.
        alice.Send("move 40 -37");
        Assert.True(host.Owns("raider", alice.Uid, 15));
        // Carol, farther than alice but within 6 m, takes it and keeps chasing alice.
        carol.Send("move 40 -45");
        Assert.True(host.Owns("raider", carol.Uid, 15));
        Assert.True(carol.Owns("raider", carol.Uid, 5));
        carol.Send("owners");
        carol.Expect("^owner raider " + carol.Uid + " .* target alice$");
        Assert.DoesNotContain("raider targets", carol.Output);
    }

    [Fact]
    public void SignOfAVanillaOwnerOpensTheNativeInputAtOnce()
    {
        using var host = Game.Server();
        using var bob = Game.Client(host, "bob", "--vanilla");
        // With the host out of the sign's area, the game's region ownership gives it to bob.
        host.Send("move 0 -100");
        bob.Send("move 0 40");
        Assert.True(host.Owns("sign", bob.Uid, 10));
        host.Send("move 0 31");
        host.Send("wait 0.3");
        host.Send("use sign");
        host.Expect("^Text input open: Sign text$", 3);
        host.Send("type Hi");
        host.Expect("^sign text: Hi$");
        Assert.Equal(bob.Uid, host.OwnerOf("sign"));
    }
}
