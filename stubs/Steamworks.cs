// Stand-in for Steamworks.NET: the networking status types the plug-in reads. There is no Steam
// here, so the real-time status call always reports that the connection is unknown.
namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3,
    }

    public struct HSteamNetConnection : System.IEquatable<HSteamNetConnection>
    {
        public static readonly HSteamNetConnection Invalid = new(0);
        public uint m_HSteamNetConnection;
        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }
        public static bool operator ==(HSteamNetConnection a, HSteamNetConnection b) => a.m_HSteamNetConnection == b.m_HSteamNetConnection;
        public static bool operator !=(HSteamNetConnection a, HSteamNetConnection b) => !(a == b);
        public bool Equals(HSteamNetConnection other) => this == other;
        public override bool Equals(object other) => other is HSteamNetConnection value && this == value;
        public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public float m_flConnectionQualityLocal;
        public int m_nPing;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t { }

    public static class SteamGameServerNetworkingSockets
    {
        /// <summary>
        /// Ignores the connection and lane arguments and always reports no connection, with quality
        /// 0 and ping -1, whereas Steamworks.NET asks Steam for the live status of the given
        /// connection.
        /// </summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            pStatus.m_flConnectionQualityLocal = 0;
            pStatus.m_nPing = -1;
            return EResult.k_EResultNoConnection;
        }
    }
}
