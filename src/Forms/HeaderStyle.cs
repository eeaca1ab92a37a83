/*
 * Lists two header styles, Flat and Glass; Flat is zero, the default.
 */
namespace Obrabex.SystemTray.Forms
{
    internal enum HeaderStyle
    {
        Flat,
        Glass
    }
}
