/*
 * Kinds of popup form; Unknown is zero, so default values read Unknown.
 */
namespace Obrabex.SystemTray.Forms
{
    internal enum PopupFormType
    {
        Unknown,
        Information,
        Error
    }
}
