using System;

namespace Obrabex.SystemTray
{
    /// <summary>
    /// What the scheduler does after a PackageProcessingException; values combine.
    /// </summary>
    [Flags]
    internal enum PackageProcessingExceptionAction
    {
        None = 0,
        Retry = 1,
        SignOut = 2
    }
}
