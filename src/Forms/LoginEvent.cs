/*
 * Declares a parameterless, void delegate type, so handlers receive no arguments.
 */
namespace Obrabex.SystemTray.Forms
{
    public delegate void LoginEvent();
}
