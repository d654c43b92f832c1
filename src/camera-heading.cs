/*
 * Publishes and reads a camera-facing coverage code that is stored as an int on player ZDOs. On a
 * client with a local player, CameraPublisher turns the camera's forward vector into a code at its
 * cadence. It uses CameraPrediction, which may widen the code toward the cell the view is turning
 * into, then writes the code to the player's ZDO and forces it out. CameraHeading.Read prefers
 * that published code from the ZDO's owner and otherwise derives coverage from the player's
 * rotation. CameraWake records what was read, so a later ZDO update can be tested for a real
 * change; valid codes run from 0 to 55.
 */
using System;

namespace TooManyLagsStandalone;

internal static class CameraHeading
{
    internal static readonly int Key = "botanic.toomanylags.standalone.cameraCoverageConfigured".GetStableHashCode();
    private static float overlap = 30f;
    private static float prediction;

    internal static float Overlap => overlap;
    internal static float Prediction => prediction;

    internal static void Configure(float degrees, float seconds = 0)
    {
        // Non-finite input falls back to the defaults; finite input is clamped to 0..45 degrees
        // and 0..0.5 seconds.
        overlap = float.IsNaN(degrees) || float.IsInfinity(degrees) ? 30f : Math.Max(0, Math.Min(45, degrees));
        prediction = float.IsNaN(seconds) || float.IsInfinity(seconds) ? 0 : Math.Max(0, Math.Min(0.5f, seconds));
    }

    internal static int Coverage(float yaw) => AuthorityGrid.HeadingCoverage(yaw, overlap);
    internal static int Coverage(float x, float z)
    {
        // A horizontal direction shorter than 0.001 has no usable heading, so the result is -1.
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z) || x * (double)x + z * (double)z < 1e-6) return -1;
        // Yaw is measured from +z toward +x: (0,1) gives 0 degrees and (1,0) gives 90.
        return Coverage((float)(Math.Atan2(x, z) * (180 / Math.PI)));
    }
    internal static int Read(ZDO player, long peer, bool cameraAvailable, CameraWake wake = null)
    {
        // The published code counts only when the camera is available and the ZDO is owned by the
        // peer being read. Otherwise the result comes from the body rotation.
        var current = cameraAvailable && player.GetOwner() == peer;
        var value = current ? player.GetInt(Key, -1) : -1;
        if (wake != null && current) wake.Track(player.m_uid, peer, value);
        return value >= 0 && value < 56 ? value : Coverage(player.GetRotation().eulerAngles.y);
    }
}

// Camera facing is client-owned, so only a heading from the tracked owner counts as a change.
internal sealed class CameraWake
{
    private struct Stamp { internal long Peer; internal int Coverage; }
    private readonly System.Collections.Generic.Dictionary<ZDOID, Stamp> players = new();
    private static int Valid(int value) => value >= 0 && value < 56 ? value : -1;
    internal void Clear() => players.Clear();
    internal void Track(ZDOID id, long peer, int coverage) => players[id] = new Stamp { Peer = peer, Coverage = Valid(coverage) };
    internal bool Changed(ZDO data)
    {
        // Reports a change only for a tracked ZDO that is still registered and is owned by the
        // peer recorded in Track; after an owner switch it returns false.
        if (data == null || !players.TryGetValue(data.m_uid, out var stamp) || data.GetOwner() != stamp.Peer ||
            !data.IsValid() || ZDOMan.instance == null || !ReferenceEquals(ZDOMan.instance.GetZDO(data.m_uid), data)) return false;
        var value = Valid(data.GetInt(CameraHeading.Key, -1));
        if (value == stamp.Coverage) return false;
        stamp.Coverage = value;
        players[data.m_uid] = stamp;
        return true;
    }
    internal int Count => players.Count;
}

// Holds one predicted neighbouring cell for a short time; expiry and fast or discontinuous
// camera changes collapse to the actual coverage.
internal sealed class CameraPrediction
{
    private bool sampled;
    private int held = -1;
    private float previousYaw, previousTime, heldUntil, previousOverlap, previousSeconds;

    internal void Reset() { sampled = false; held = -1; heldUntil = 0; }

    internal int Sample(float x, float z, float now, float overlap, float seconds)
    {
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z) || x * (double)x + z * (double)z < 1e-6)
        {
            Reset();
            return -1;
        }
        return Sample((float)(Math.Atan2(x, z) * (180 / Math.PI)), now, overlap, seconds);
    }

    internal int Sample(float yaw, float now, float overlap, float seconds)
    {
        var actual = AuthorityGrid.HeadingCoverage(yaw, overlap);
        if (actual < 0 || float.IsNaN(now) || float.IsInfinity(now) || float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0)
        {
            Reset();
            return actual;
        }
        seconds = Math.Min(0.5f, seconds);
        overlap = float.IsNaN(overlap) || float.IsInfinity(overlap) ? 30f :
            Math.Max(0, Math.Min(45, overlap));
        yaw %= 360;
        var dt = now - previousTime;
        // History is dropped on the first sample, on a gap over 0.5 seconds or a clock that does
        // not advance, and when overlap or prediction seconds change.
        var invalid = !sampled || dt <= 0 || dt > 0.5f || overlap != previousOverlap || seconds != previousSeconds;
        var delta = yaw - previousYaw;
        // Wraps the turn into -180..180 so that crossing zero reads short: going from 350 to 10
        // degrees gives +20.
        if (delta > 180) delta -= 360;
        else if (delta < -180) delta += 360;
        previousYaw = yaw; previousTime = now; previousOverlap = overlap; previousSeconds = seconds; sampled = true;
        if (invalid)
        {
            held = -1;
            return actual;
        }

        var proposed = -1;
        if (Math.Abs(delta) > 0.001f && Math.Abs(delta) < 179.999f)
        {
            var actualCell = actual & 7;
            // The candidate is the cell index just past the covered span when yaw increases, or
            // just before it when yaw decreases.
            var entered = delta > 0 ? (actualCell + (actual < 8 ? 1 : 2)) & 7 :
                (actualCell + 7) & 7;
            // Projects the turn rate over the prediction window, capped at 45 degrees: 10 degrees
            // in 0.05 seconds with a 0.2-second window gives 40.
            var travel = Math.Min(45, Math.Abs(delta / dt * seconds));
            var heading = AuthorityGrid.HeadingCoverage(yaw + (delta > 0 ? travel : -travel), overlap);
            if ((Bits(heading) & (1 << entered)) != 0) proposed = entered;
        }

        // A held cell is released once the actual coverage already includes it or its hold time
        // has ended.
        if (held >= 0 && (Join(actual, held) == actual || now >= heldUntil)) held = -1;
        // A different proposal cannot replace a live hold, and each hold lasts at most 0.1
        // seconds.
        if (proposed >= 0 && (held < 0 || held == proposed)) { held = proposed; heldUntil = now + Math.Min(seconds, 0.1f); }
        return held >= 0 ? Join(actual, held) : actual;
    }

    /// <summary>
    /// Decodes a coverage code into an 8-bit cell mask. Codes 0-23 give a start cell (code &amp; 7)
    /// spanning one to three cells; 24-39 add the cell after a 0-15 span, and 40-55 add the cell
    /// before it. Example: 9 and 25 both give mask 6 (cells 1 and 2), while 41 gives mask 3.
    /// </summary>
    internal static int Bits(int coverage)
    {
        if (coverage < 0 || coverage >= 56) return 0;
        if (coverage >= 24)
        {
            var actual = (coverage - 24) & 15;
            var cell = actual & 7;
            var extra = coverage < 40 ? (cell + (actual < 8 ? 1 : 2)) & 7 : (cell + 7) & 7;
            return Bits(actual) | (1 << extra);
        }
        var first = coverage & 7;
        var width = (coverage / 8) + 1;
        var bits = 0;
        for (var i = 0; i < width; i++) bits |= 1 << ((first + i) & 7);
        return bits;
    }

    /// <summary>
    /// Encodes a 0-15 span plus one adjacent cell back into a code: Join(1,2) gives 25 and
    /// Join(1,0) gives 41. A cell that is already covered or not adjacent leaves the span
    /// unchanged.
    /// </summary>
    internal static int Join(int actual, int extra)
    {
        if (actual < 0 || actual >= 16 || extra < 0 || extra >= 8) return actual;
        var cell = actual & 7;
        if ((Bits(actual) & (1 << extra)) != 0) return actual;
        if (extra == ((cell + 7) & 7)) return 40 + actual;
        if (extra == ((cell + (actual < 8 ? 1 : 2)) & 7)) return 24 + actual;
        return actual;
    }
}

internal sealed class CameraPublisher
{
    private readonly OwnershipCadence cadence;
    private readonly CameraPrediction prediction = new();
    private ZDO previous;
    private ZNet network;
    private ZDOMan world;
    private UnityEngine.Vector3 previousPosition;

    internal CameraPublisher(float interval) => cadence = new OwnershipCadence(interval, 0.05f);
    internal void Configure(float interval) { cadence.Configure(interval, 0.05f); prediction.Reset(); }
    internal void Sample(float now)
    {
        if (!cadence.Due(now)) return;
        var net = ZNet.instance;
        // Dedicated servers, single player, and clients without a confirmed plugin connection
        // publish nothing. Reset here clears local state without writing -1.
        if (net == null || net.IsDedicated() || ZNet.IsSinglePlayer || ZDOMan.instance == null) { Reset(); return; }
        if (!net.IsServer() && (Plugin.Network == null || !Plugin.Network.Confirmed)) { Reset(); return; }
        var player = Player.m_localPlayer; if (player == null || (!net.IsServer() && net.GetServerPeer() == null)) { Reset(); return; }
        var view = player.GetComponent<ZNetView>(); if (view == null || !view.IsValid() || !view.IsOwner()) { Reset(); return; }
        var data = view.GetZDO(); if (data == null || !data.IsValid() || data.m_uid.IsNone() || !ReferenceEquals(ZDOMan.instance.GetZDO(data.m_uid), data)) { Reset(); return; }
        // A different player ZDO, ZNet or ZDOMan starts a new scope. Prediction restarts, the key
        // is registered with AddSessionHash, and the code is sent even if unchanged.
        var newScope = !ReferenceEquals(previous, data) || !ReferenceEquals(network, net) || !ReferenceEquals(world, ZDOMan.instance);
        if (newScope) prediction.Reset();

        if (CameraHeading.Prediction > 0)
        {
            var pos = data.GetPosition();
            var dx = pos.x - previousPosition.x; var dy = pos.y - previousPosition.y; var dz = pos.z - previousPosition.z;
            // A jump of more than 16 units on any axis restarts prediction, so turn history is not
            // carried across it.
            if (dx > 16 || dx < -16 || dy > 16 || dy < -16 || dz > 16 || dz < -16) prediction.Reset();
            previousPosition = pos;
        }
        var camera = GameCamera.instance;
        var desired = -1;
        if (camera != null && !GameCamera.InFreeFly())
        {
            var f = camera.transform.forward;
            desired = prediction.Sample(f.x, f.z, now, CameraHeading.Overlap, CameraHeading.Prediction);
        }
        else prediction.Reset();
        if (newScope) ZDOExtraData.AddSessionHash(CameraHeading.Key);
        // Writes and force-sends only on a change or a new scope; a host also notifies the
        // controller directly.
        if (newScope || data.GetInt(CameraHeading.Key, -1) != desired)
        {
            data.Set(CameraHeading.Key, desired, false);
            ZDOMan.instance.ForceSendZDO(data.m_uid);
            if (net.IsServer() && Plugin.Controller != null) Plugin.Controller.CameraChanged(data);
        }
        previous = data; network = net; world = ZDOMan.instance;
    }
    internal void Reset(bool invalidate = false)
    {
        // Writes -1 only while the previous ZDO is owned by this session, is the live instance
        // under the same ZNet and ZDOMan, and still holds a code.
        if (invalidate && previous != null && ReferenceEquals(network, ZNet.instance) && ReferenceEquals(world, ZDOMan.instance) &&
            previous.IsValid() && previous.GetOwner() == ZDOMan.GetSessionID() && ReferenceEquals(world.GetZDO(previous.m_uid), previous) && previous.GetInt(CameraHeading.Key, -1) != -1)
        {
            previous.Set(CameraHeading.Key, -1, false);  // invalidation reset, not a sample
            world.ForceSendZDO(previous.m_uid);
            if (network.IsServer() && Plugin.Controller != null) Plugin.Controller.CameraChanged(previous);
        }
        prediction.Reset(); previous = null; network = null; world = null;
    }
}
