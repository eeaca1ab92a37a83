// Stand-in for the maker's Obrabex.Sdx.ClientServer.CSLib.UserSession and EntropyChangedEventArgs: a signed-in user's session with the service (online or from the cached session).
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.EsiLibrary;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    /// <summary>
    /// The service's new encrypted entropy (encrypted for the user with the password).
    /// </summary>
    public class EntropyChangedEventArgs : EventArgs
    {
        public EntropyChangedEventArgs(byte[] newEntropy)
        {
            NewEntropy = newEntropy;
        }

        public byte[] NewEntropy { get; private set; }
    }

    /// <summary>
    /// A user's session. A new session is Offline until Synchronise reaches the service; a session
    /// from UsersCache.LoadCachedSession starts Offline with the cached account, policies and entropy.
    /// </summary>
    public class UserSession : IDisposable
    {
        readonly object _lock = new object();
        IConnectionFactory _factory;
        IServiceConnection _connection;
        UsersCache _cache;

        public UserSession(IConnectionFactory factory) : this()
        {
            _factory = factory;
        }

        internal UserSession()
        {
            Keys = new KeyManager(this);
            Policies = new PolicySet();
            ConnectionType = ConnectionType.Offline;
        }

        public event EventHandler<EntropyChangedEventArgs> EntropyChanged;
        public event EventHandler ConnectionTypeChanged;
        public event EventHandler PendingRequestCountChanged;

        /// <summary>
        /// Replacing the factory drops the connection and the user cache made by the old one.
        /// </summary>
        public IConnectionFactory ConnectionFactory
        {
            get { return _factory; }
            set
            {
                lock (_lock)
                {
                    _factory = value;
                    _connection = null;
                    _cache = null;
                }
            }
        }

        public ConnectionType ConnectionType { get; internal set; }
        public UserAccountInfo UserAccountInformation { get; internal set; }
        public KeyManager Keys { get; private set; }
        public PolicySet Policies { get; internal set; }
        public byte[] EncryptedEntropy { get; internal set; }
        public BillingInfo BillingInfo { get; internal set; }
        public int PendingRequestCount { get; internal set; }

        /// <summary>The id of the service's last authentication.</summary>
        internal Guid SessionId { get; private set; }

        /// <summary>
        /// The user's local cache, made once by the connection factory.
        /// </summary>
        public UsersCache UsersCache
        {
            get
            {
                lock (_lock)
                    return _cache ?? (_cache = RequireFactory().GetCache());
            }
        }

        /// <summary>The cache when it has been made, else null.</summary>
        internal UsersCache CreatedCache
        {
            get { lock (_lock) return _cache; }
        }

        /// <summary>
        /// A copy of the user's decrypted entropy (the key the user cache was opened with).
        /// </summary>
        public Secret UserEntropy
        {
            get { return UsersCache.Entropy; }
        }

        public IServiceConnection ServiceConnection
        {
            get
            {
                lock (_lock)
                    return _connection ?? (_connection = RequireFactory().GetConnection());
            }
        }

        public bool HasRole(string role)
        {
            var account = UserAccountInformation;
            return account != null && account.Roles != null
                && account.Roles.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Authenticates and reads account, policies, billing, pending requests and entropy. Raises
        /// EntropyChanged (before taking the new entropy) when the service's differs from the one held,
        /// and ConnectionTypeChanged when the session was not Direct. Throws WebException when the
        /// service is unreachable and InvalidCredentialException for bad credentials.
        /// </summary>
        public bool Synchronise()
        {
            var connection = RequireFactory().GetConnection();
            var result = connection.Authenticate();
            var entropy = connection.GetEncryptedEntropy();
            var policies = new PolicySet { Policies = connection.GetPolicies() };
            var billing = connection.GetBillingInfo();
            int pending = connection.GetPendingRequestCount();

            lock (_lock)
                _connection = connection;
            SessionId = result.ID;
            UserAccountInformation = result.UserAccountInfo;
            Policies = policies;
            BillingInfo = billing;
            bool pendingChanged = pending != PendingRequestCount;
            PendingRequestCount = pending;
            if (EncryptedEntropy != null && !EncryptedEntropy.SequenceEqual(entropy))
                EntropyChanged?.Invoke(this, new EntropyChangedEventArgs(entropy));
            EncryptedEntropy = entropy;
            SetConnectionType(ConnectionType.Direct);
            if (pendingChanged)
                PendingRequestCountChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Reachable and not Direct: synchronises again (Direct). Unreachable and Direct: Offline.
        /// Only InvalidCredentialException escapes; other failures count as unreachable.
        /// </summary>
        public void CheckConnectionState()
        {
            if (ConnectionFactory == null)
                return;
            try
            {
                RequireFactory().GetConnection().Authenticate();
                if (ConnectionType != ConnectionType.Direct)
                    Synchronise();
            }
            catch (InvalidCredentialException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[UserSession::CheckConnectionState] service not reachable: " + ex.Message);
                SetConnectionType(ConnectionType.Offline);
            }
        }

        /// <summary>
        /// Reads the pending request count when online; raises PendingRequestCountChanged when it
        /// changed. Never throws.
        /// </summary>
        public void UpdatePendingRequestCount()
        {
            if (ConnectionType != ConnectionType.Direct || ConnectionFactory == null)
                return;
            try
            {
                int count = ServiceConnection.GetPendingRequestCount();
                if (count != PendingRequestCount)
                {
                    PendingRequestCount = count;
                    PendingRequestCountChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[UserSession::UpdatePendingRequestCount] " + ex.Message);
            }
        }

        /// <summary>
        /// Registers the media record with the signed-in account as owner. WebException when offline.
        /// </summary>
        public void RegisterPackage(MediaInfo info)
        {
            Online(c => { c.RegisterMedia(info); return true; });
        }

        /// <summary>
        /// The upload location the service assigns (its DEM policy's location for that mechanism type).
        /// </summary>
        public UploadLocation ConfirmUploadLocation(DEMType type, MediaId id, MediaProperties properties, MediaContents contents)
        {
            return Online(c => c.ConfirmUploadLocation(type, id, properties, contents));
        }

        /// <summary>
        /// The registered record, or null unless the signed-in account owns it. WebException when offline.
        /// </summary>
        public MediaInfo FindMedia(MediaId id, MediaInfoComponents components)
        {
            return Online(c => c.FindMedia(id, components));
        }

        /// <summary>
        /// Saves the user cache's tasks and progress and lets go of the connection.
        /// </summary>
        public void Dispose()
        {
            UsersCache cache;
            lock (_lock)
            {
                cache = _cache;
                _cache = null;
                _connection = null;
            }
            if (cache != null)
            {
                try
                {
                    cache.Save();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[UserSession::Dispose] saving the user cache failed: " + ex.Message);
                }
                cache.Dispose();
            }
        }

        /// <summary>
        /// Runs a service call when Direct; a WebException also takes the session Offline.
        /// </summary>
        T Online<T>(Func<IServiceConnection, T> call)
        {
            if (ConnectionType != ConnectionType.Direct)
                throw new WebException("The session is offline: the service cannot be reached", WebExceptionStatus.ConnectFailure);
            try
            {
                return call(ServiceConnection);
            }
            catch (WebException)
            {
                SetConnectionType(ConnectionType.Offline);
                throw;
            }
        }

        void SetConnectionType(ConnectionType type)
        {
            if (ConnectionType == type)
                return;
            ConnectionType = type;
            ConnectionTypeChanged?.Invoke(this, EventArgs.Empty);
        }

        IConnectionFactory RequireFactory()
        {
            var factory = _factory;
            if (factory == null)
                throw new InvalidOperationException("The session has no connection factory");
            return factory;
        }
    }
}
