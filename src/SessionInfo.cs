/*
 * Holds one user's name and a private copy of their password, and from them builds service
 * connections, a users cache created on first request, and decrypted user entropy. The cache needs
 * the current session from SessionManager. Dispose releases only the password copy.
 */
using System;

using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.EsiLibrary;

namespace Obrabex.SystemTray
{
	class SessionInfo : IDisposable, IConnectionFactory
	{
		public SessionInfo(string username, Secret password)
		{
			if (password == null)
				throw new ArgumentNullException("password");
			if (String.IsNullOrEmpty(username))
				throw new ArgumentException("Invalid username");
			this._username	= username;
			// The copy belongs to this object, so the caller may dispose its own Secret; Dispose
			// releases this copy once, guarded by _disposed.
			this._password	= password.Copy();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					_password.Dispose();
				}
				_disposed	= true;
			}
		}

		private bool	_disposed;
		Secret			_password;
		string			_username;
		UsersCache		_cache;

		#region IConnectionFactory Members

		public IServiceConnection GetConnection()
		{
			return new ServiceConnection(null, _username, _password);
		}

		public UsersCache GetCache()
		{
			if (_cache == null)
				_cache	= new UsersCache(_username, DecryptUserEntropy(SessionManager.Current.EncryptedEntropy));
			return _cache;
		}

		#endregion IConnectionFactory Members

		public Secret DecryptUserEntropy(byte[] encryptedEntropy)
		{
			return UserEntropyCryptor.Decrypt(_username, _password, encryptedEntropy);
		}
	}
}
