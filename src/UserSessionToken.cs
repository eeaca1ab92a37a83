using System;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;

namespace Obrabex.SystemTray
{
    /// <summary>
    /// Wrapper class for an authenticated user
    /// </summary>
    internal sealed class UserSessionToken : IDisposable
    {
        /// <summary>
        /// Session id and account details are fixed for the life of the token.
        /// </summary>
        private readonly Guid _sessionId;
        private readonly UserAccountInfo _accountInfo;
        [NonSerialized]
        private Secret _password;
        [NonSerialized]
        private bool _disposed;

        /// <summary>
        /// Initialise internal variables.
        /// </summary>
        /// <param name="info">User account information</param>
        /// <param name="sessionId">Session ID</param>
        public UserSessionToken( UserAccountInfo info, Guid sessionId)
        {
            // This constructor leaves _password null, and Dispose then skips it.
            _sessionId = sessionId;
            _accountInfo = info;
        }
        /// <summary>
        /// Initialise internal variables.
        /// </summary>
        /// <param name="result">Authentication result</param>
        /// <param name="password">Password used to authenticate</param>
        public UserSessionToken(AuthenticateResult result, Secret password)
            : this(result.UserAccountInfo, result.ID)
        {
            // Keeps the result of password.Copy(), not the argument itself, so the caller still
            // disposes what it passed in. A null password or result throws here.
            _password = password.Copy();
        }

        /// <summary>
        /// Get the session ID used to get the account
        /// </summary>
        public Guid ID { get { return _sessionId; } }

        /// <summary>
        /// Get the account details
        /// </summary>
        /// <returns>User account information</returns>
        public UserAccountInfo UserAccountInfo
        {
            get { return _accountInfo; }
        }

        /// <summary>
        /// Allow un-managed resources to be disposed
        /// </summary>
        ~UserSessionToken() { Dispose(false); }

        /// <summary>
        /// Get or set the password used to perform the authentication
        /// </summary>
        public Secret Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Dispose the object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is not run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        /// <param name="disposing">true to dispose the password</param>
        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless: the password is disposed at most
            // once.
            if (_disposed == false)
            {
                if (disposing == true && _password != null)
                {
                    _password.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
