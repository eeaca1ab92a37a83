// Stand-in for the maker's Obrabex.Sdx.Common.ConnectionType: how a user session reaches the service.
namespace Obrabex.Sdx.Common
{
    /// <summary>
    /// Direct: online. Cached: signed in from the cached session, not yet confirmed by the service.
    /// Offline: the service cannot be reached.
    /// </summary>
    public enum ConnectionType
    {
        Direct,
        Cached,
        Offline
    }
}
