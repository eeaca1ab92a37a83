using Obrabex.Sdx.Client.Tray;

namespace Obrabex.SystemTray.Ipc
{
    /// <summary>
    /// The tray's upload server cache service; its interface has no members.
    /// </summary>
    internal class UploadServers : IUploadServerManager
    {
    }
}
