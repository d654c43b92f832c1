/*
 * Tracks authority nodes per grid cell and decides when each one is asked to apply its cell's
 * current owner. Add, Move, Changed and Received put nodes into a pending set with a NotBefore
 * time. Tick updates the AuthorityGrid, requeues the nodes of cells whose ownership changed, then
 * calls Apply on nodes whose time has come. With keepOnExit, each cell bucket counts the nodes
 * that have not yet confirmed its remote Target. When that count reaches zero the grid remembers
 * the cell, and a later change that keeps the same owner skips the cell.
 */
using System;
using System.Collections.Generic;

namespace TooManyLagsStandalone;

// Remembered cells are suppressed only when the delayed Grid authority is unchanged.
internal sealed class AuthorityWorld
{
    internal readonly AuthorityGrid Grid;
    private readonly bool keepOnExit;
    private readonly long server;
    private readonly Dictionary<Cell, ObjectBucket> buckets = new();
    /// <summary>
    /// Nodes awaiting Apply; each node's NotBefore holds the earliest time it may be attempted.
    /// </summary>
    private readonly HashSet<AuthorityNode> pending = new();
    private readonly List<AuthorityNode> scratch = new();
    private float lastTime;
    internal Action AfterGridUpdate;
    internal int Attempts;
    internal int SkippedCells;

    internal AuthorityWorld(long server, float delay, GridCoveragePattern pattern = GridCoveragePattern.Square3x3, bool keepOnExit = true, bool directional = false, float innerDelay = 0f, float outerDelay = 3f, bool forward = false, float forwardDelay = 0.2f, Func<long, float> latency = null, float margin = 30f, float overlapCooldown = 0f)
    {
        Grid = new AuthorityGrid(server, delay, pattern, directional, innerDelay, outerDelay, keepOnExit, forward, forwardDelay, latency, margin, overlapCooldown, !keepOnExit);
        this.keepOnExit = keepOnExit;
        this.server = server;
    }

    internal void Add(AuthorityNode node, float now, bool schedule = true)
    {
        node.Removed = false;
        var bucket = Bucket(node.Cell);
        // A node already in this bucket is left as it is, apart from clearing Removed.
        if (!bucket.Nodes.Add(node)) return;
        node.ConfirmedFieldOwner = 0;
        // A new node has not confirmed the bucket's remote Target, so it raises the count that
        // must fall to zero before the cell can be remembered again.
        if (bucket.Target != 0L) bucket.Unconfirmed++;
        if (keepOnExit) Grid.Forget(node.Cell);
        if (schedule) Queue(node, now);
        else node.Managed = false;
    }

    internal void Remove(AuthorityNode node)
    {
        Detach(node);
        node.Removed = true;
        node.Managed = false;
        pending.Remove(node);
    }

    internal void Move(AuthorityNode node, Cell next, float now, bool schedule = true)
    {
        if (node.Removed || node.Cell.Equals(next)) return;
        // Detach must run while node.Cell still names the old cell, because it finds the bucket by
        // that cell.
        Detach(node);
        node.Cell = next;
        var bucket = Bucket(next);
        bucket.Nodes.Add(node);
        node.ConfirmedFieldOwner = 0;
        if (bucket.Target != 0L) bucket.Unconfirmed++;
        if (keepOnExit) Grid.Forget(next);
        // A moved node waits the grid's delay for its new cell, whereas Add queues at now.
        if (schedule) Queue(node, now + Grid.Wait(next));
        else { pending.Remove(node); node.Managed = false; }
    }

    internal void Changed(AuthorityNode node, float now, bool schedule = true)
    {
        if (!node.Removed) { Invalidate(node); if (schedule) Queue(node, now + Grid.Wait(node.Cell)); else { pending.Remove(node); node.Managed = false; } }
    }

    internal void Received(AuthorityNode node, float now)
    {
        // Taking the later of now and NotBefore keeps a received update from running before the
        // node's existing scheduled time.
        if (!node.Removed) { Invalidate(node); Queue(node, Math.Max(now, node.NotBefore)); }
    }

    internal void Tick(List<GridPeer> peers, float now)
    {
        // With nothing to track, the grid's change and acceleration sets are emptied so they are
        // not processed on a later tick.
        if (peers.Count == 0 && !Grid.HasPeers && Grid.CachedCells == 0 && pending.Count == 0)
        {
            Grid.Changes.Clear();
            Grid.Accelerations.Clear();
            return;
        }
        // A clock that went backwards reschedules every pending node from the new time.
        if (now < lastTime) foreach (var node in pending) node.NotBefore = now + Grid.Wait(node.Cell);
        lastTime = now;
        Grid.Update(peers, now);
        AfterGridUpdate?.Invoke();
        foreach (var cell in Grid.Changes)
        {
            if (keepOnExit && Grid.Owner(cell) == 0) continue;
            if (!buckets.TryGetValue(cell, out var cellBucket)) continue;
            var owner = Grid.Owner(cell);
            // Example: a bucket with Target 7, all of whose nodes confirmed owner 7, is skipped
            // when the changed cell still resolves to remembered owner 7.
            if (keepOnExit && Grid.IsRemembered(cell, owner) && cellBucket.Target == owner && cellBucket.Unconfirmed == 0)
            {
                SkippedCells++;
                continue;
            }
            // Target is 0 when keepOnExit is off or this world's server owns the cell, so no
            // confirmation counting runs. Otherwise every node starts unconfirmed: three nodes
            // give Unconfirmed 3.
            cellBucket.Target = keepOnExit && owner != server ? owner : 0;
            cellBucket.Unconfirmed = cellBucket.Target == 0 ? 0 : cellBucket.Nodes.Count;
            foreach (var node in cellBucket.Nodes)
            {
                node.ConfirmedFieldOwner = 0;
                if (!pending.Contains(node)) Queue(node, now);
                else if (Grid.Directional) node.NotBefore = Math.Min(node.NotBefore, now + Grid.Wait(cell));
            }
        }
        // Apply results remove nodes from pending, so the loop walks a snapshot rather than the
        // set itself.
        scratch.Clear();
        foreach (var node in pending) scratch.Add(node);
        foreach (var node in scratch)
        {
            if (node.Removed || !pending.Contains(node)) continue;
            // Dropping speed can only make an already queued remote cell inner sooner.
            if (Grid.Accelerations.Count != 0 && Grid.Accelerations.Contains(node.Cell))
                node.NotBefore = Math.Min(node.NotBefore, now + Grid.Wait(node.Cell));
            if (now < node.NotBefore) continue;
            Attempts++;
            var attempt = node.Apply(Grid.Owner(node.Cell));
            // Only a Pending result stays queued; Done and Dropped both leave the set.
            if (attempt != ApplyResult.Pending) pending.Remove(node);
            if (attempt == ApplyResult.Dropped) node.Managed = false;
            else if (attempt == ApplyResult.Done && keepOnExit && !node.Removed) Confirm(node);
        }
        scratch.Clear();
    }

    internal void Dismiss(AuthorityNode node) { Invalidate(node); pending.Remove(node); node.Managed = false; }

    private void Queue(AuthorityNode node, float at) { node.NotBefore = at; pending.Add(node); }

    private void Invalidate(AuthorityNode node)
    {
        if (!keepOnExit) return;
        Grid.Forget(node.Cell);
        // Only a node that had confirmed the current Target goes back into the count, so repeated
        // invalidation does not count it twice.
        if (buckets.TryGetValue(node.Cell, out var bucket) && bucket.Target != 0 && node.ConfirmedFieldOwner == bucket.Target) { node.ConfirmedFieldOwner = 0; bucket.Unconfirmed++; }
    }

    private void Confirm(AuthorityNode node)
    {
        // Confirms a node at most once per Target, and only when the node reports it can remember
        // that owner; the count then drops by one and Certify checks for zero.
        if (!buckets.TryGetValue(node.Cell, out var bucket) || bucket.Target == 0 || node.ConfirmedFieldOwner == bucket.Target || !node.CanRemember(bucket.Target)) return;
        node.ConfirmedFieldOwner = bucket.Target;
        bucket.Unconfirmed--;
        Certify(node.Cell, bucket);
    }

    private void Certify(Cell cell, ObjectBucket bucket) { if (keepOnExit && bucket.Target != 0 && bucket.Unconfirmed == 0) Grid.Remember(cell, bucket.Target); }

    private void Detach(AuthorityNode node)
    {
        if (!buckets.TryGetValue(node.Cell, out var bucket) || !bucket.Nodes.Remove(node)) return;
        // A node that had not confirmed the Target was counted in Unconfirmed. Detaching it
        // removes it from that count, which can leave the remaining nodes fully confirmed.
        var debt = bucket.Target != 0 && node.ConfirmedFieldOwner != bucket.Target;
        if (debt) bucket.Unconfirmed--;
        node.ConfirmedFieldOwner = 0;
        if (bucket.Nodes.Count == 0) { buckets.Remove(node.Cell); Grid.Forget(node.Cell); }
        else if (debt) Certify(node.Cell, bucket);
    }

    private ObjectBucket Bucket(Cell cell)
    {
        // A new bucket takes the cell's current owner as Target, by the same rule Tick uses.
        if (!buckets.TryGetValue(cell, out var found)) { var owner = Grid.Owner(cell); found = new ObjectBucket { Target = keepOnExit && owner != server ? owner : 0 }; buckets.Add(cell, found); }
        return found;
    }

    internal int BucketCount => buckets.Count;
    internal int PendingCount => pending.Count;

    private sealed class ObjectBucket
    {
        internal readonly HashSet<AuthorityNode> Nodes = new();
        internal long Target;
        internal int Unconfirmed;
    }
}
