using System;
using System.Collections.Generic;

namespace TooManyLagsStandalone;

// A cell is decided again only when its coverage changes, a peer holding it leaves or ranks
// change; otherwise it keeps its owner and any pending switch.
internal sealed class AuthorityGrid
{
    // Unit steps (x, z) of the eight headings, clockwise from +z.
    private static readonly int[] StepX = { 0, 1, 1, 1, 0, -1, -1, -1 };
    private static readonly int[] StepZ = { 1, 1, 0, -1, -1, -1, 0, 1 };
    private readonly long server;
    private readonly GridCoveragePattern pattern;
    private readonly bool directional, keepOnExit, forward, fullFootprint;
    private readonly Func<long, float> latency;
    private readonly float margin;
    private readonly Dictionary<Cell, CellState> states = new();
    private readonly HashSet<Cell> switching = new();
    private readonly HashSet<Cell> dirty = new();
    private readonly HashSet<Cell> renewed = new();
    private readonly HashSet<long> present = new();
    private readonly List<Cell> scratch = new();
    private readonly Stack<List<Candidate>> spare = new();
    private Dictionary<Cell, List<Candidate>> coverage = new();
    private Dictionary<Cell, List<Candidate>> previous = new();
    private float delay, innerDelay, forwardDelay, outerDelay, overlapCooldown, lastTime;
    private bool ranksChanged;
    internal readonly HashSet<Cell> Changes = new();
    internal readonly HashSet<Cell> Accelerations = new();
    /// <summary>
    /// Called after each Update for every cell a present player entered, left or changed tier on.
    /// </summary>
    internal Action<Cell> Renewed;

    internal AuthorityGrid(long server, float delay, GridCoveragePattern pattern, bool directional, float innerDelay, float outerDelay, bool keepOnExit, bool forward, float forwardDelay, Func<long, float> latency, float margin, float overlapCooldown, bool fullFootprint)
    {
        this.server = server;
        this.pattern = pattern;
        this.directional = directional;
        this.keepOnExit = keepOnExit;
        this.forward = forward;
        this.latency = latency;
        this.margin = margin;
        this.fullFootprint = fullFootprint;
        ConfigureDelays(delay, innerDelay, forwardDelay, outerDelay);
        ConfigureOverlapCooldown(overlapCooldown);
    }

    internal bool Directional => directional;
    internal bool HasPeers { get; private set; }
    internal int CachedCells => states.Count;

    internal void ConfigureDelays(float full, float inner, float forward, float outer) { delay = full; innerDelay = inner; forwardDelay = forward; outerDelay = outer; }
    internal void ConfigureOverlapCooldown(float seconds) => overlapCooldown = seconds;
    internal void RanksChanged() => ranksChanged = true;

    internal long Owner(Cell cell) => states.TryGetValue(cell, out var state) ? state.Owner : server;

    /// <summary>
    /// The delay of the tier at which the pending candidate, else the owner, covers the cell; a
    /// cell its owner does not cover waits the outer delay.
    /// </summary>
    internal float Wait(Cell cell)
    {
        if (!directional) return delay;
        if (states.TryGetValue(cell, out var state))
        {
            if (state.Pending != server) return Delay(state.Tier);
            if (coverage.TryGetValue(cell, out var candidates) && Find(candidates, state.Owner, out var tier)) return Delay(tier);
        }
        return outerDelay;
    }

    internal void Remember(Cell cell, long owner)
    {
        if (owner == server) { Forget(cell); return; }
        if (!states.TryGetValue(cell, out var state)) states.Add(cell, state = Fresh());
        state.Memory = owner;
    }

    internal bool IsRemembered(Cell cell, long owner) => owner != server && states.TryGetValue(cell, out var state) && state.Memory == owner;

    internal void Forget(Cell cell)
    {
        if (!states.TryGetValue(cell, out var state)) return;
        state.Memory = server;
        Trim(cell, state);
    }

    internal void Update(List<GridPeer> peers, float now)
    {
        Changes.Clear();
        Accelerations.Clear();
        HasPeers = peers.Count != 0;
        // A clock that went backwards restarts pending switches and holds from the new time.
        if (now < lastTime)
            foreach (var state in states.Values)
            {
                state.Due = Math.Min(state.Due, now + Delay(state.Tier));
                state.HeldUntil = Math.Min(state.HeldUntil, now + overlapCooldown);
            }
        lastTime = now;
        (previous, coverage) = (coverage, previous);
        foreach (var list in coverage.Values) { list.Clear(); spare.Push(list); }
        coverage.Clear();
        present.Clear();
        foreach (var peer in peers) { present.Add(peer.Uid); Cover(peer); }
        dirty.Clear();
        renewed.Clear();
        foreach (var pair in coverage)
        {
            previous.TryGetValue(pair.Key, out var before);
            foreach (var candidate in pair.Value)
                if (!Find(before, candidate.Uid, out var tier) || tier != candidate.Tier) { renewed.Add(pair.Key); break; }
            if (ranksChanged && pair.Value.Count > 1) dirty.Add(pair.Key);
        }
        foreach (var pair in previous)
        {
            coverage.TryGetValue(pair.Key, out var after);
            foreach (var candidate in pair.Value)
            {
                if (present.Contains(candidate.Uid)) { if (!Find(after, candidate.Uid, out _)) renewed.Add(pair.Key); }
                // A departed peer's pending switch is decided again at once; a cell it owned only
                // where nobody or another peer's inner field covers it.
                else if (states.TryGetValue(pair.Key, out var state) && (state.Pending == candidate.Uid || state.Owner == candidate.Uid && (after == null || HasInner(after))))
                    dirty.Add(pair.Key);
            }
        }
        ranksChanged = false;
        dirty.UnionWith(renewed);
        foreach (var cell in dirty) Decide(cell, now);
        scratch.Clear();
        foreach (var cell in switching) if (states[cell].Due <= now) scratch.Add(cell);
        foreach (var cell in scratch)
        {
            // A new owner invalidates the memory of confirmations for the previous one.
            var state = states[cell];
            state.Owner = state.Pending;
            state.Memory = server;
            Cancel(cell, state);
            Changes.Add(cell);
        }
        scratch.Clear();
        foreach (var cell in renewed) Renewed?.Invoke(cell);
    }

    /// <summary>
    /// Eight 45-degree directions from +z toward +x; a yaw closer than overlap / 2 to a border
    /// gives 8 + the lower of both neighbours, e.g. 22.5 with overlap 30 gives 8 (0 and 1).
    /// </summary>
    internal static int HeadingCoverage(float yaw, float overlap)
    {
        if (float.IsNaN(yaw) || float.IsInfinity(yaw)) return -1;
        var folded = yaw % 360.0;
        if (folded < 0) folded += 360;
        var half = overlap > 0 ? Math.Min(45f, overlap) / 2.0 : 0;
        var shifted = folded + 22.5;
        var step = Math.Floor(shifted / 45);
        // Offset is the distance past the direction's lower border, 0..45.
        var offset = shifted - step * 45;
        var direction = (int)step & 7;
        if (45 - offset < half) return 8 + direction;
        if (offset < half) return 8 + ((direction + 7) & 7);
        return direction;
    }

    private void Decide(Cell cell, float now)
    {
        coverage.TryGetValue(cell, out var candidates);
        states.TryGetValue(cell, out var state);
        if (candidates == null)
        {
            if (state == null) return;
            // A vacated field keeps its owner with keepOnExit; otherwise its state is dropped.
            if (keepOnExit) { Cancel(cell, state); Trim(cell, state); return; }
            if (state.Owner != server) Changes.Add(cell);
            switching.Remove(cell);
            states.Remove(cell);
            return;
        }
        if (state == null) states.Add(cell, state = Fresh());
        var choice = candidates[0];
        var target = state.Pending != server ? state.Pending : state.Owner;
        // Exclusive fields have no hold; a live hold keeps an overlap's target while it covers.
        if (candidates.Count == 1) state.HeldUntil = 0;
        else if (now < state.HeldUntil && Find(candidates, target, out var held)) choice = new Candidate { Uid = target, Tier = held };
        else
        {
            foreach (var candidate in candidates) if (Better(candidate, choice)) choice = candidate;
            // The owner stays unless the best is more than the margin faster.
            if (choice.Uid != state.Owner && Find(candidates, state.Owner, out var tier) && Ping(state.Owner) <= Ping(choice.Uid) + margin)
                choice = new Candidate { Uid = state.Owner, Tier = tier };
        }
        if (choice.Uid == state.Owner)
        {
            Cancel(cell, state);
            // The owner it kept covers the cell again, so the world re-checks it.
            previous.TryGetValue(cell, out var before);
            if (!Find(before, state.Owner, out _)) Changes.Add(cell);
            return;
        }
        var due = now + Delay(choice.Tier);
        if (choice.Uid == state.Pending)
        {
            // A faster tier brings the switch forward; a slower one never delays it.
            state.Tier = choice.Tier;
            if (due < state.Due) { state.Due = due; Accelerations.Add(cell); }
            return;
        }
        if (candidates.Count > 1 && overlapCooldown > 0) state.HeldUntil = now + overlapCooldown;
        state.Pending = choice.Uid;
        state.Tier = choice.Tier;
        state.Due = due;
        switching.Add(cell);
    }

    /// <summary>
    /// Adds the peer's footprint to coverage; in full-grid mode every cell is one (inner) tier.
    /// </summary>
    private void Cover(GridPeer peer)
    {
        var radius = pattern == GridCoveragePattern.Square3x3 ? 1 : pattern == GridCoveragePattern.Rounded5x5 ? 2 : 3;
        var reach = radius == 3 ? 10 : 5;
        // No facing (a negative or unknown code gives no bits) keeps the whole shape.
        var bits = directional ? CameraPrediction.Bits(float.IsNaN(peer.Yaw) ? peer.Coverage : CameraHeading.Coverage(peer.Yaw)) : 0;
        for (var dx = -radius; dx <= radius; dx++)
        for (var dz = -radius; dz <= radius; dz++)
        {
            if (dx * dx + dz * dz > reach) continue;
            if (directional && !fullFootprint && bits != 0 && (dx != 0 || dz != 0) && !Facing(bits, dx, dz)) continue;
            var red = dx >= -1 && dx <= 1 && dz >= -1 && dz <= 1;
            var tier = !directional || red ? FieldTier.Inner : forward && radius > 1 && Ahead(bits, dx, dz) ? FieldTier.Forward : FieldTier.Outer;
            Add(new Cell(peer.Cell.X + dx, peer.Cell.Z + dz), peer.Uid, tier);
        }
    }

    private void Add(Cell cell, long uid, FieldTier tier)
    {
        if (!coverage.TryGetValue(cell, out var list)) coverage.Add(cell, list = spare.Count != 0 ? spare.Pop() : new());
        // A uid listed twice keeps its better tier.
        for (var i = 0; i < list.Count; i++)
            if (list[i].Uid == uid) { if (Rank(tier) < Rank(list[i].Tier)) list[i] = new Candidate { Uid = uid, Tier = tier }; return; }
        list.Add(new Candidate { Uid = uid, Tier = tier });
    }

    /// <summary>
    /// Rear fields are those behind every covered direction (negative dot product with each step).
    /// </summary>
    private static bool Facing(int bits, int dx, int dz)
    {
        for (var i = 0; i < 8; i++) if ((bits & (1 << i)) != 0 && StepX[i] * dx + StepZ[i] * dz >= 0) return true;
        return false;
    }

    /// <summary>
    /// The orange row two steps ahead: 2v and 2v +- the perpendicular for a cardinal step v, and
    /// (2a, 2b), (2a, b), (a, 2b) for a diagonal step (a, b).
    /// </summary>
    private static bool Ahead(int bits, int dx, int dz)
    {
        for (var i = 0; i < 8; i++)
        {
            if ((bits & (1 << i)) == 0) continue;
            int a = StepX[i], b = StepZ[i];
            if (a == 0 ? dz == 2 * b && Math.Abs(dx) <= 1 :
                b == 0 ? dx == 2 * a && Math.Abs(dz) <= 1 :
                dx == 2 * a && (dz == 2 * b || dz == b) || dx == a && dz == 2 * b) return true;
        }
        return false;
    }

    /// <summary>
    /// Lower ping first, then the better tier, then the lower uid; an unmeasured ping is infinite.
    /// </summary>
    private bool Better(Candidate a, Candidate b)
    {
        float pa = Ping(a.Uid), pb = Ping(b.Uid);
        if (pa != pb) return pa < pb;
        if (a.Tier != b.Tier) return Rank(a.Tier) < Rank(b.Tier);
        return a.Uid < b.Uid;
    }

    private float Ping(long uid)
    {
        var ms = latency == null ? 0f : latency(uid);
        return float.IsNaN(ms) ? float.PositiveInfinity : ms;
    }

    private static int Rank(FieldTier tier) => tier == FieldTier.Inner ? 0 : tier == FieldTier.Forward ? 1 : 2;

    private float Delay(FieldTier tier) => !directional ? delay : tier == FieldTier.Inner ? innerDelay : tier == FieldTier.Forward ? forwardDelay : outerDelay;

    private static bool Find(List<Candidate> list, long uid, out FieldTier tier)
    {
        tier = FieldTier.Outer;
        if (list == null) return false;
        foreach (var candidate in list) if (candidate.Uid == uid) { tier = candidate.Tier; return true; }
        return false;
    }

    private static bool HasInner(List<Candidate> list)
    {
        foreach (var candidate in list) if (candidate.Tier == FieldTier.Inner) return true;
        return false;
    }

    private CellState Fresh() => new() { Owner = server, Pending = server, Memory = server };

    private void Cancel(Cell cell, CellState state) { state.Pending = server; switching.Remove(cell); }

    /// <summary>
    /// A cell with no owner, pending switch or memory is not cached.
    /// </summary>
    private void Trim(Cell cell, CellState state) { if (state.Owner == server && state.Pending == server && state.Memory == server) states.Remove(cell); }

    private struct Candidate
    {
        internal long Uid;
        internal FieldTier Tier;
    }

    private sealed class CellState
    {
        internal long Owner, Pending, Memory;
        internal FieldTier Tier;
        internal float Due, HeldUntil;
    }
}
