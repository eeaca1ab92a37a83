/*
 * Keeps the one user session for the tray process and the file transfer scheduler created with it,
 * and reports sign-in start, sign-in end and session changes through static events. SignIn prefers
 * a cached session, falls back to offline mode when the server is unreachable and cached data
 * exists, then queues a pool thread that reloads cached tasks. A 5000 ms timer and network
 * interface events both run CheckCurrentSessionConnectionState, sharing an interlocked flag so one
 * check runs at a time. Other processes can hold sign-out off by reference count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;

using Obrabex.Common.Crypto;
using Obrabex.Sdx;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.EsiLibrary;
using Obrabex.Sdx.Transfers;
using Obrabex.SystemTray.Forms;

using Microsoft.Win32;

namespace Obrabex.SystemTray
{
	/// <summary>
	/// Handles the singleton user session object
	/// </summary>
	static class SessionManager
	{
		/// <summary>
		/// Runs once, on first use of the class. It subscribes to network, power and session-ending
		/// notifications. The timer only starts later, from SignIn or when the connection type
		/// turns offline.
		/// </summary>
		static SessionManager()
		{
			NetworkInterfaceMonitor.InterfaceStatusChanged += OnNetworkInterfaceChanged;
			SystemEvents.PowerModeChanged += OnSystemPowerModeChanged;
			SystemEvents.SessionEnding	+=
				(o, a) =>
				{
					// Pause all file transfers
					Debug.WriteLine("[SessionManager::SessionEnding]");
					// Scheduler is null before sign-in and after CloseSession, so Windows ending
					// the session with nobody signed in pauses nothing.
					if (Scheduler != null)
						Scheduler.PauseAll();
				};
			// Reconnection timer
			ReconnectTimer.Interval	= 5000;
			ReconnectTimer.Elapsed	+= OnReconnectTimer;
		}

        public static event EventHandler<SessionChangeEventArgs>	SessionChanged;
		public static event EventHandler							SignInStarted;
		public static event EventHandler							SignInComplete;

		// File upload/download manager and scheduler
		private static PackageTaskScheduler							_scheduler;
		static readonly object										sessionLock		= new object();
		static bool													signedIn;
		static UserSession											session;
		static bool													systemSuspended;

		static readonly System.Timers.Timer							ReconnectTimer	= new System.Timers.Timer();
		/// <summary>
		/// 0 when no connection check is running, 1 while the timer or a network event owns it. It
		/// is taken with Interlocked.CompareExchange and released by assigning 0.
		/// </summary>
		static int													ReconnectSpinLock;

		static void OnReconnectTimer(object sender, ElapsedEventArgs e)
		{
			// CompareExchange stores 1 only when the value is 0 and returns the old value, so only
			// one caller sees 0. A tick that sees 1 is skipped, not queued.
			int	taken	= Interlocked.CompareExchange(ref ReconnectSpinLock, 1, 0);

			if (taken == 0)
			{
				Trace.WriteLine("[SessionManager::ReconnectTimer]");
				try
				{
					CheckCurrentSessionConnectionState();
				}
				finally
				{
					// Released, even after an error, so later ticks and network events can check again.
					ReconnectSpinLock	= 0;
				}
			}
		}

		/// <summary>
		/// Connection checks are skipped while systemSuspended is true. Power modes other than
		/// Suspend and Resume leave the flag unchanged.
		/// </summary>
		static void OnSystemPowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			Trace.WriteLine("[SessionManager::PowerModeChanged] " + e.Mode);
			if (e.Mode == PowerModes.Suspend)
				systemSuspended = true;
			else if (e.Mode == PowerModes.Resume)
				systemSuspended	= false;
		}

		public static bool IsUserSignedIn
		{
			get { return signedIn; }
		}

		static bool _isBusy;
		public static bool IsBusy
		{
			get { return _isBusy; }
		}

		public static bool IsSuspendMode
		{
			get { return systemSuspended; }
		}

		public static PackageTaskScheduler Scheduler
		{
			get { return _scheduler; }
		}

		public static UserSession Current
		{
			get
			{
				// Throws NullReferenceException before sign-in, after sign-out and after a failed
				// sign-in, because CloseSession sets session to null.
				ThrowIfNoSession();
				return session;
			}
		}

		public static bool IsSignoutEnabled
		{
			// Reading this also drops references held by processes that no longer run.
			get { return !SignOutLock.IsDisabled; }
		}

		// Disable sign-out due to process reference(s)
		internal static void DisableSignOut(int processId)
		{
			SignOutLock.AddReference(processId);
		}

		internal static void EnableSignout(int processId)
		{
			SignOutLock.RemoveReference(processId);
		}

		/// <summary>
		/// Keeps a count per process id of requests to block sign-out. Sign-out is disabled while
		/// any entry remains.
		/// </summary>
		private static class SignOutLock
		{
			// Check if sign-out is disabled (and clean up any stopped app references)
			public static bool IsDisabled
			{
				get
				{
					CheckProcesses();
					return _references.Count > 0;
				}
			}
			// Add process reference to internal list
			public static void AddReference(int processId)
			{
				lock (_lock)
				{
					// Repeated calls with one id raise its count. Two calls give 2, and two
					// RemoveReference calls are needed to clear it.
					if (_references.ContainsKey(processId))
						_references[processId]++;
					else
						_references.Add(processId, 1);
				}
			}
			// Remove process reference from internal list
			public static void RemoveReference(int processId)
			{
				lock (_lock)
				{
					// Unknown ids are ignored. An entry is removed when its count would reach 0,
					// so the dictionary holds only active holders.
					if (_references.ContainsKey(processId))
					{
						if (_references[processId] == 1)
							_references.Remove(processId);
						else
							_references[processId]--;
					}
				}
			}
			// Check list - remove any stale processes
			static void CheckProcesses()
			{
				// Ids are copied under the lock and the process list is read afterwards, so
				// Process.GetProcesses runs without holding _lock.
				List<int>	deadList	= new List<int>(10);

				lock (_lock)
				{
					foreach (KeyValuePair<int, int> item in _references)
						deadList.Add(item.Key);
				}
				Process[]	running	= Process.GetProcesses();

				foreach (int pid in deadList)
				{
					// An id with no running process is removed with its whole count. A process
					// that exits without calling EnableSignout therefore stops blocking sign-out.
					if (Array.Find<Process>(running, o => o.Id == pid) == null)
					{
						lock (_lock)
							_references.Remove(pid);
					}
				}
			}
			// Data can only be accessed via the defined methods (to ensure thread-safe access)
			private static readonly Dictionary<int, int>	_references	= new Dictionary<int,int>();	// Process references
			private static readonly object					_lock		= new object();
		}

		#region Session methods

		/// <summary>
		/// Runs under sessionLock and raises SignInStarted before the attempt and SignInComplete
		/// after it, even when it fails. When the server is unreachable, sign-in continues offline
		/// only if a cached session exists. Without one, or on any other exception, the session is
		/// closed and the exception rethrown.
		/// </summary>
		public static void SignIn(string username, Secret password)
		{
			bool	connectionFailed;

			lock (sessionLock)
			{
				OnSignInStarted(EventArgs.Empty);
				Trace.WriteLine("[SessionManager::SignIn] username=" + username);
				connectionFailed	= false;
				session				= UsersCache.LoadCachedSession(username, password);
				if (session == null)
					session	= new UserSession(new SessionInfo(username, password));
				else
				{
					// The cached session gets a fresh SessionInfo so it can reach the server with
					// the entered credentials.
					session.ConnectionFactory	= new SessionInfo(username, password);
					connectionFailed			= true;
				}
				try
				{
					// The handler decrypts new entropy with the username and password captured
					// from this call and hands it to the users cache.
					session.EntropyChanged	+=
						(o, a) =>
						{
							using (Secret newEntropy = UserEntropyCryptor.Decrypt(username, password, a.NewEntropy))
								session.UsersCache.ChangeEntropy(newEntropy);
						};
					_scheduler	= new PackageTaskScheduler()
					{
						RetrySettings		= new RetrySettings(SdxUserSettings.Intervals),
						MaxConcurrentUploads= SdxUserSettings.MaxUploads
					};
					// The session is written to the cache only when Synchronise returns true.
					if (session.Synchronise())
						UsersCache.SaveCachedSession(session, username, password);
					signedIn	= true;
				}
				catch (System.Net.WebException e)
				{
					// If we were unable to connect, assume offline mode unless we were unable to 
					// retrieve a cached session
					Trace.WriteLine("[SessionManager::SignIn] Failed to connect");
					Trace.WriteLine(e.ToString());
					// connectionFailed is true only when a cached session was loaded, so offline
					// mode always has cached data to work from.
					if (!connectionFailed)
					{
						CloseSession();
						throw;
					}
					// In offline mode the reconnect timer retries the server every 5000 ms.
					ReconnectTimer.Start();
					signedIn	= true;
				}
				catch (Exception e)
				{
					Trace.WriteLine("[SessionManager::SignIn] Failed to connect");
					Trace.WriteLine(e.ToString());
					CloseSession();
					throw;
				}
				finally
				{
					OnSignInComplete(EventArgs.Empty);
				}
				// Reached only when sign-in succeeded or fell back to offline mode, so handlers
				// are never attached to a closed session.
				session.ConnectionTypeChanged += OnSessionConnectionTypeChanged;
				session.PendingRequestCountChanged	+= OnSessionPendingRequestCountChanged;
				// Show some kind of notifier/popup
				ShowTraySigninPopup();
				OnSessionChanged(new SessionChangeEventArgs(true));
			}
			// Start background thread to download num requests and check if the key cache
			// should be purged due to inactivity, e.t.c
			ThreadPool.QueueUserWorkItem(PostSignInThread);
		}

		/// <summary>
		/// Checks signedIn before and after taking the lock, so concurrent calls close the session
		/// only once. SessionChanged(false) is raised on every call, even when nobody was signed
		/// in.
		/// </summary>
		public static void SignOut()
		{
			if (signedIn)
			{
				lock (sessionLock)
				{
					if (signedIn)
					{
						Trace.WriteLine("[SessionManager::Signout] sign out user");
						CloseSession();
						signedIn				= false;
						ReconnectTimer.Stop();
					}
				}
			}
			OnSessionChanged(new SessionChangeEventArgs(false));
		}

		/// <summary>
		/// Disposes the scheduler before the session and nulls both, so Scheduler returns null and
		/// Current throws afterwards. Both callers hold sessionLock.
		/// </summary>
		private static void CloseSession()
		{
			Trace.WriteLine("[SessionManager::CloseSession]");
			if (_scheduler != null)
			{
				_scheduler.InterruptAll();	// This should remove pending listeners and persist in-memory tasks to disk
				_scheduler.Dispose();
				_scheduler				= null;
			}
			if (session != null)
			{
				session.Dispose();
				session					= null;
			}
		}

		/// <summary>
		/// Shares ReconnectSpinLock with the timer, so an event that arrives while a check runs is
		/// dropped. Any exception from the check, including from Current, is swallowed here.
		/// </summary>
		private static void OnNetworkInterfaceChanged(object sender, NetworkInterfaceEventArgs e)
		{
			Trace.WriteLine("[SessionManager] Network interface changed: " + e.Type);
			int	isIdle	= Interlocked.CompareExchange(ref ReconnectSpinLock, 1, 0);

			if (isIdle == 0)
			{
				try
				{
					if (IsUserSignedIn)
					{
						// On Connect, a check runs when the interface state contradicts the
						// session: a Direct session with the interface Down, or an Offline session
						// with the interface Up.
						if (e.Type == NetworkChangeType.Connect)
						{
							// Network ready - check connection state
							if (   (Current.ConnectionType == ConnectionType.Direct && e.Interface.OperationalStatus == OperationalStatus.Down)
								|| (Current.ConnectionType == ConnectionType.Offline && e.Interface.OperationalStatus == OperationalStatus.Up))
								CheckCurrentSessionConnectionState();
							else if (   e.Type == NetworkChangeType.NetworkAddressChanged && Current.ConnectionType == ConnectionType.Offline
									 || e.Type == NetworkChangeType.AvailabilityChanged && Current.ConnectionType == ConnectionType.Direct)
								CheckCurrentSessionConnectionState();
						}
						else if (e.Type == NetworkChangeType.AvailabilityChanged && Current.ConnectionType == ConnectionType.Direct)
							CheckCurrentSessionConnectionState();
						else if (e.Type == NetworkChangeType.NetworkAddressChanged && Current.ConnectionType == ConnectionType.Offline)
							CheckCurrentSessionConnectionState();
					}
				}
				catch {}
				finally
				{
					// Released whether the check finished or threw.
					ReconnectSpinLock	= 0;
				}
			}
		}

		#endregion

		#region Events

		static void OnSessionChanged(SessionChangeEventArgs args)
		{
			if (SessionChanged != null)
				SessionChanged.Invoke(null, args);
		}

		static void OnSignInStarted(EventArgs args)
		{
			// IsBusy stays true until OnSignInComplete runs.
			_isBusy	= true;
			if (SignInStarted != null)
				SignInStarted.Invoke(null, args);
		}

		static void OnSignInComplete(EventArgs args)
		{
			_isBusy	= false;
			if (SignInComplete != null)
				SignInComplete.Invoke(null, args);
		}

		/// <summary>
		/// Does nothing while signed out or suspended. InvalidCredentialException signs the user
		/// out instead of propagating. Other exceptions go back to the caller, and the network
		/// handler swallows them.
		/// </summary>
		static void CheckCurrentSessionConnectionState()
		{
			Trace.WriteLine(string.Format("[SessionManager::CheckCurrentSessionConnectionState] User={0} Suspended={1}",
										  IsUserSignedIn, systemSuspended));
			// Check connection - exceptions are caught in event handler.
			try
			{
				if (IsUserSignedIn && !systemSuspended)
					Current.CheckConnectionState();
			}
			catch (Exception e)
			{
				Trace.WriteLine("[SessionManager::CheckCurrentSessionConnectionState] Check connection failed");
				Trace.WriteLine(e.ToString());
				// Force sign out on InvalidUserCreds error
				if (e is System.Security.Authentication.InvalidCredentialException)
					SessionManager.SignOut();
				else
					throw;
			}
		}

		/// <summary>
		/// Going offline starts the reconnect timer if it is not already running. Coming back
		/// online stops it and makes the scheduler retry its transfers. Listeners get
		/// SessionChanged(true) once when offline and twice when online.
		/// </summary>
		static void OnSessionConnectionTypeChanged(object sender, EventArgs e)
		{
			if (signedIn)
			{
				OnSessionChanged(new SessionChangeEventArgs(true));
				if (Current.ConnectionType == ConnectionType.Offline)
				{
					if (!ReconnectTimer.Enabled)
						ReconnectTimer.Start();
				}
				else
				{
					ReconnectTimer.Stop();
					Scheduler.ForceRetry();
					OnSessionChanged(new SessionChangeEventArgs(true));
				}
			}
		}

		static void OnSessionPendingRequestCountChanged(object sender, EventArgs e)
		{
			// Forwards the count change as a SessionChanged event that carries the current
			// signed-in flag.
			OnSessionChanged(new SessionChangeEventArgs(IsUserSignedIn));
		}

		static void ThrowIfNoSession()
		{
			if (session == null)
				throw new NullReferenceException("Session object is null");
		}

		/// <summary>
		/// Runs on a pool thread once SignIn returns. It takes sessionLock and rechecks signedIn,
		/// so a sign-out in between leaves nothing to do. It re-adds cached tasks to the scheduler,
		/// refreshes the pending request count, purges keys and forces a retry.
		/// </summary>
		private static void PostSignInThread(object state)
		{
			Trace.WriteLine("[SessionManager::PostSignIn started");
			if (signedIn)
			{
				lock (sessionLock)
				{
					if (signedIn)
					{
						Trace.WriteLine("[SessionManager:PostSignIn updating session information");
						// Update 'stale' session information
						foreach (PackageTask task in Current.UsersCache.Tasks)
							_scheduler.Add(task);
						session.UpdatePendingRequestCount();
						session.Keys.Purge();
						_scheduler.ForceRetry();
					}
				}
			}
		}

		private static void ShowTraySigninPopup()
		{
			string	text;

			// The offline notice omits the server name. Both notices strip HTML from the
			// display name.
			if (Current.ConnectionType == ConnectionType.Offline)
				text	= string.Format(Properties.Resources.loginOfflineMessage,
										CommonToolBox.StripHtmlTags(Current.UserAccountInformation.DisplayName),
										Current.UserAccountInformation.UserPrincipalName);
			else
				text	= string.Format(Properties.Resources.loginSuccessMessage,
										CommonToolBox.StripHtmlTags(Current.UserAccountInformation.DisplayName),
										Current.UserAccountInformation.UserPrincipalName,
										AuthServerProfile.Current.AuthenticationServerDisplayName);
			// Called from SignIn while sessionLock is held, after the session is set up.
			PopupFormManager.Current.ShowStandardPopup(PopupFormType.Information, text);
		}

		#endregion
	}
}
