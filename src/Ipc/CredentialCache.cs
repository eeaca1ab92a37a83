using Obrabex.Sdx.Client.Tray;

namespace Obrabex.SystemTray.Ipc
{
    /// <summary>
    /// The tray's network credential cache service; its interface has no members.
    /// </summary>
    internal class CredentialCache : ISdxNetworkCredentialCache
    {
    }
}
