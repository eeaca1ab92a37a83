/*
 * Identifies popup menu commands; None is value zero, so a default or unset command reads as None.
 */
namespace Obrabex.SystemTray.PopupMenu
{
    public enum PopupCommandId
    {
        None,
        SignIn,
        SignOut,
        CreatePackage,
        ManagePackage,
        Settings,
        CreateAccount,
        Transfers,
        PendingRequests,
        OnlineHelp,
        About,
        ComposeMessage
    }
}
