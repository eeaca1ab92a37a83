/*
 * Three library pages; Sent is value zero and so the default.
 */
namespace Obrabex.SystemTray.PopupMenu
{
    public enum LibraryPage
    {
        Sent,
        Pending,
        Outbox
    }
}
