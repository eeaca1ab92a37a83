using System;

namespace Obrabex.SystemTray
{
    internal class SessionChangeEventArgs : EventArgs
    {
		public bool IsUserSignedIn			{ get; private set; }

		public SessionChangeEventArgs(bool signedIn)
        {
			// The value comes from SessionManager.IsUserSignedIn at construction time.
			if (SessionManager.IsUserSignedIn == false)
				IsUserSignedIn	= false;
			else
				IsUserSignedIn	= true;
        }
    }
}
