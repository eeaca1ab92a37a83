using Obrabex.Sdx.Client.Tray;

namespace Obrabex.SystemTray.Ipc
{
    /// <summary>
    /// The tray's address book service; its interface has no members.
    /// </summary>
    internal class AddressBook : IAddressBook
    {
    }
}
