/*
 * Carries a signed-in flag to handlers of session change notifications.
 */
using System;

namespace Obrabex.SystemTray
{
    internal class SessionChangeEventArgs : EventArgs
    {
		public bool IsUserSignedIn			{ get; private set; }

		public SessionChangeEventArgs(bool signedIn)
        {
			IsUserSignedIn	= signedIn;
        }
    }
}
