/*
 * Supplies the tray application's own implementation of the tray service interface. The policy,
 * key and account properties read SessionManager.Current on every access, so they follow whichever
 * session is current at that moment. The other service properties build a new object on each get
 * instead of caching one.
 */
using System;
using Obrabex.Sdx.Client.Tray;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;
using Obrabex.SystemTray.Ipc;

namespace Obrabex.SystemTray
{
	/// <summary>
	/// Provides implementation of tray service for use within the system tray application.
	/// </summary>
	internal class InternalTrayService : ITrayServices
	{
		public ClassificationPolicy ClassificationPolicy
		{
			// Nothing is cached here; each read asks the current session's policies for this type
			// again.
			get { return SessionManager.Current.Policies.FindAndDecode<ClassificationPolicy>(); }
		}

		public EventFormatStringsPolicy EventFormatStringsPolicy
		{
			get { return SessionManager.Current.Policies.FindAndDecode<EventFormatStringsPolicy>(); }
		}

		public DEMPolicy DEMPolicy
		{
			get { return SessionManager.Current.Policies.FindAndDecode<DEMPolicy>(); }
		}

		public IKeyManager KeyManager
		{
			get { return SessionManager.Current.Keys; }
		}

		public UserAccountInfo UserAccountInfo
		{
			get { return SessionManager.Current.UserAccountInformation; }
		}

		public IUserSession Session
		{
			// Every read yields a distinct instance, so two reads never return the same object.
			get { return new UserSessionIpc(); }
		}

		public IUploadServerManager ServerCache
		{
			get { return new UploadServers(); }
		}

		public IClientServices ServiceConnection
		{
			get { return new ClientServiceConnection(); }
		}

		public ISdxNetworkCredentialCache CredentialCache
		{
			get { return new CredentialCache(); }
		}

		public IAddressBook AddressBook
		{
			get { return new Obrabex.SystemTray.Ipc.AddressBook(); }
		}

		public IApplication Application
		{
			get { return new ApplicationIpc(); }
		}

		public event EventHandler<UserLoginEventsArgs> UserLogin;
	}
}
