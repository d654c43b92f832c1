/*
 * Tests AuthorityGrid in isolation. Each test builds a grid with the Grid helper and feeds it peer
 * lists from Peers through Update, with timestamps that only move forward. It then reads back
 * Owner, Changes, Wait and CachedCells. HeadingCoverage is checked separately as a static mapping
 * from a heading and an overlap in degrees to a coverage code. The expected values encode the
 * tiers, delays, latency margin, cooldown and keepOnExit behaviour that the grid must keep.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TooManyLagsStandalone.Tests;

public class AuthorityGridTests
{
    // Inner delay 0, outer 3, margin 30 ms; fullFootprint is the inverse of keepOnExit as in AuthorityWorld.
    private static AuthorityGrid Grid(bool directional = true, bool keepOnExit = true, GridCoveragePattern pattern = GridCoveragePattern.Square3x3, float full = 2f, Func<long, float> latency = null, float cooldown = 0f) =>
        new(0, full, pattern, directional, 0f, 3f, keepOnExit, false, 0.2f, latency, 30f, cooldown, !keepOnExit);

    // Coverage code 0 faces +z.
    private static List<GridPeer> Peers(params (long Uid, int X)[] peers)
    {
        var list = new List<GridPeer>();
        // Every peer sits on row z = 0, so Peers((1, 0), (2, 2)) puts uid 1 at cell (0,0) and uid
        // 2 at (2,0).
        foreach (var (uid, x) in peers) list.Add(GridPeer.Covered(uid, new Cell(x, 0), 0));
        return list;
    }

    [Fact]
    public void HeadingCoverageSplitsDirectionsAndOverlapsBorders()
    {
        // Covers each of the eight 45-degree sectors, with codes 0 to 7.
        for (var i = 0; i < 8; i++)
        {
            Assert.Equal(i, AuthorityGrid.HeadingCoverage(i * 45f, 0f));
            Assert.Equal(i, AuthorityGrid.HeadingCoverage(i * 45f, 30f));
            // With no overlap, a heading exactly on a border rounds to the next sector, and & 7
            // wraps sector 7's border to 0: 337.5 degrees gives 0.
            Assert.Equal((i + 1) & 7, AuthorityGrid.HeadingCoverage(i * 45f + 22.5f, 0f));
            // Codes 8 to 15 mean both sector i and sector i + 1 are covered.
            Assert.Equal(8 + i, AuthorityGrid.HeadingCoverage(i * 45f + 22.5f, 30f));
            // Within 15 degrees of a border with overlap 30, both neighbours are covered.
            Assert.Equal(8 + i, AuthorityGrid.HeadingCoverage(i * 45f + 10f, 30f));
            // A heading 5 degrees past a centre is 17.5 degrees from the border, outside the
            // 15-degree band, so only one sector is covered.
            Assert.Equal(i, AuthorityGrid.HeadingCoverage(i * 45f + 5f, 30f));
        }
        // -10 degrees is read as 350, near the border of sectors 7 and 0, which gives the shared
        // code 15.
        Assert.Equal(15, AuthorityGrid.HeadingCoverage(-10f, 30f));
        Assert.Equal(2, AuthorityGrid.HeadingCoverage(450f, 0f));
        // Headings that are not finite return -1, not a sector.
        Assert.Equal(-1, AuthorityGrid.HeadingCoverage(float.NaN, 30f));
        Assert.Equal(-1, AuthorityGrid.HeadingCoverage(float.PositiveInfinity, 30f));
    }

    [Theory]
    [InlineData(true, 6)]
    [InlineData(false, 9)]
    public void RedCentreIsSixCellsOrTheFullSquare(bool keepOnExit, int red)
    {
        // One peer at the origin with the default 3x3 square; the inner delay of 0 makes the owned
        // cells appear in the first Update.
        var grid = Grid(keepOnExit: keepOnExit);
        grid.Update(Peers((1, 0)), 0f);
        var owned = 0;
        for (var x = -1; x <= 1; x++)
        for (var z = -1; z <= 1; z++)
            if (grid.Owner(new Cell(x, z)) == 1) owned++;
        Assert.Equal(red, owned);
        Assert.Equal(red, grid.Changes.Count);
        // Cell (0,-1) lies behind a peer facing +z, and the test expects it to be owned only when
        // keepOnExit is off.
        Assert.Equal(keepOnExit ? 0L : 1L, grid.Owner(new Cell(0, -1)));
    }

    [Theory]
    [InlineData(true, 3f)]
    [InlineData(false, 2f)]
    public void DelayedSwitchReachesChangesOnlyAfterItsDelay(bool directional, float wait)
    {
        // Two rows ahead lies in the yellow tier of the directional grid.
        var grid = Grid(directional, pattern: GridCoveragePattern.Rounded5x5);
        // Cell (0,2) is expected to wait 3 s (the outer delay) on the directional grid and 2 s
        // (the full delay) otherwise.
        var cell = new Cell(0, 2);
        // Both before the delay (at 0 and 0.1 s short of it) the cell stays unowned, is absent
        // from Changes, and Wait still reports the full delay.
        foreach (var now in new[] { 0f, wait - 0.1f })
        {
            grid.Update(Peers((1, 0)), now);
            Assert.DoesNotContain(cell, grid.Changes);
            Assert.Equal(0L, grid.Owner(cell));
            Assert.Equal(wait, grid.Wait(cell));
        }
        // At exactly the delay, the switch lands.
        grid.Update(Peers((1, 0)), wait);
        Assert.Contains(cell, grid.Changes);
        Assert.Equal(1L, grid.Owner(cell));
    }

    [Fact]
    public void OverlapGoesToLowerPingBeyondTheMarginAndIsHeld()
    {
        var ping = new Dictionary<long, float> { [1] = 100f, [2] = 80f };
        // A full delay of 0 makes ownership switch at once, so only the 30 ms margin and the 1 s
        // cooldown decide.
        var grid = Grid(directional: false, full: 0f, latency: uid => ping[uid], cooldown: 1f);
        // Cell (1,0) lies in the 3x3 squares of both the peer at column 0 and the peer at column
        // 2.
        var cell = new Cell(1, 0);
        var both = Peers((1, 0), (2, 2));
        grid.Update(Peers((1, 0)), 0f);
        // 80 ms against 100 ms is only 20 ms better, inside the margin, so uid 1 keeps the cell.
        grid.Update(both, 1f);
        Assert.Equal(1L, grid.Owner(cell));
        // RanksChanged must follow a ping change so the grid re-ranks; 50 ms better is beyond the
        // margin, so uid 2 takes over.
        ping[2] = 50f; grid.RanksChanged(); grid.Update(both, 2f);
        Assert.Equal(2L, grid.Owner(cell));
        Assert.Contains(cell, grid.Changes);
        // Uid 1 now leads by 50 ms, but the switch at 2 s is held for the 1 s cooldown, so uid 2
        // still owns the cell at 2.5 s.
        ping[1] = 0f; grid.RanksChanged(); grid.Update(both, 2.5f);
        Assert.Equal(2L, grid.Owner(cell));
        // Expiry alone transfers nothing; the next decision does.
        grid.Update(both, 3.5f);
        Assert.Equal(2L, grid.Owner(cell));
        grid.RanksChanged(); grid.Update(both, 3.6f);
        Assert.Equal(1L, grid.Owner(cell));
    }

    [Theory]
    [InlineData(true, 1L)]
    [InlineData(false, 0L)]
    public void VacatedCellIsKeptOnlyWithKeepOnExit(bool keepOnExit, long owner)
    {
        // The peer jumps from column 0 to column 10, so its old and new 3x3 squares share no cell.
        var grid = Grid(directional: false, keepOnExit: keepOnExit, full: 0f);
        grid.Update(Peers((1, 0)), 0f);
        grid.Update(Peers((1, 10)), 1f);
        Assert.Equal(owner, grid.Owner(new Cell(0, 0)));
        // 18 is two 3x3 squares of 9 cells each when the vacated square is kept; 9 is the new
        // square alone.
        Assert.Equal(keepOnExit ? 18 : 9, grid.CachedCells);
    }
}
