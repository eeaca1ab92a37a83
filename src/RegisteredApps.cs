/*
 * Keeps a lock-guarded table of registered apps keyed by Id and pushes sign-in changes to their
 * callbacks. On each session change, callbacks get the current account info with true, or null
 * with false. An app whose callback throws RemotingException is dropped from the table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Diagnostics;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Client.Tray;

namespace Obrabex.SystemTray
{
	internal static class RegisteredApps
	{
		static RegisteredApps()
		{
			SessionManager.SessionChanged += new EventHandler<SessionChangeEventArgs>(SessionManager_SessionChanged);
		}

		private static void SessionManager_SessionChanged(object sender, EventArgs e)
		{
			if (SessionManager.IsUserSignedIn)
			{
				SendLoginEvent(SessionManager.Current.UserAccountInformation, true);
			}
			else
			{
				SendLoginEvent(null, false);
			}
		}

		static void SendLoginEvent(UserAccountInfo userAccountInfo, bool loginEvent)
		{
			RegisteredApp[] apps;
			lock (_lock)
			{
				apps = new RegisteredApp[_apps.Count];
				// The loop runs over this copy, so removing a failed app from _apps does not break
				// the enumeration.
				_apps.Values.CopyTo(apps, 0);

				foreach (RegisteredApp app in apps)
				{
					try
					{
						if (app.Callback != null)
						{
							app.Callback.FireLoginEvent(userAccountInfo, loginEvent);
						}
					}
					catch (RemotingException re)
					{
						Trace.WriteLine(String.Format("[SendLoginEvent] {0} : {1} ", app, re.Message));
						_apps.Remove(app.Id);
					}
				}
			}
		}

		internal static void Add(RegisteredApp app) 
		{
			if (app.Callback != null)
			{
				lock (_lock)
				{
					// A duplicate Id keeps the first registration and ignores later ones.
					if (!_apps.ContainsKey(app.Id))
					{
						_apps.Add(app.Id, app);
					}
				}
			}
		}

		internal static void Remove(Guid id)
		{
			lock (_lock)
			{
				if (_apps.ContainsKey(id))
				{
					_apps.Remove(id);
				}
			}
		}

		private static readonly object _lock = new object();
		private static readonly Dictionary<Guid, RegisteredApp> _apps = new Dictionary<Guid, RegisteredApp>();
	}
}
