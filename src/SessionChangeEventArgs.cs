using System;

namespace Obrabex.SystemTray
{
    internal class SessionChangeEventArgs : EventArgs
    {
		public bool IsUserSignedIn			{ get; private set; }

		public SessionChangeEventArgs(bool signedIn)
        {
			if (signedIn == false)
				IsUserSignedIn	= false;
			else
				IsUserSignedIn	= true;
        }
    }
}
