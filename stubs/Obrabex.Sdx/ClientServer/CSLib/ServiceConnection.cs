// Stand-in for the maker's Obrabex.Sdx.ClientServer.CSLib.ServiceConnection: the service calls of one account, run against the service folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    /// <summary>
    /// Each call first checks that the service folder exists (WebException ConnectFailure) and that
    /// the user name and password match an account (InvalidCredentialException).
    /// </summary>
    public class ServiceConnection : IServiceConnection
    {
        readonly string _username;
        readonly Secret _password;

        /// <summary>
        /// The first argument (the maker's endpoint settings) is not used. The password is not copied.
        /// </summary>
        public ServiceConnection(object unused, string username, Secret password)
        {
            _username = username;
            _password = password;
        }

        public AuthenticateResult Authenticate()
        {
            return new AuthenticateResult { UserAccountInfo = SignIn().Info, ID = Guid.NewGuid() };
        }

        /// <summary>
        /// The stored entropy when it opens with these credentials; otherwise (first sign-in, or a
        /// password changed in the account file) a new entropy is made, stored and returned.
        /// </summary>
        public byte[] GetEncryptedEntropy()
        {
            var account = SignIn();
            if (account.EncryptedEntropy != null)
            {
                try
                {
                    UserEntropyCryptor.Decrypt(_username, _password, account.EncryptedEntropy).Dispose();
                    return account.EncryptedEntropy;
                }
                catch (InvalidCredentialException)
                {
                    System.Diagnostics.Trace.WriteLine("[ServiceConnection] stored entropy does not open, making a new one");
                }
            }
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            using (var entropy = Secret.FromByteArray(bytes, SecretProtection.None))
                ServiceStore.SaveEncryptedEntropy(account, UserEntropyCryptor.Encrypt(_username, _password, entropy));
            Array.Clear(bytes, 0, bytes.Length);
            return account.EncryptedEntropy;
        }

        public List<EncodedPolicy> GetPolicies()
        {
            SignIn();
            return ServiceStore.LoadPolicies();
        }

        /// <summary>
        /// The account's plan and the number of its packages registered this (UTC) month.
        /// </summary>
        public BillingInfo GetBillingInfo()
        {
            var account = SignIn();
            var now = DateTime.UtcNow;
            int count = ServiceStore.LoadAllMedia().Count(m => IsOwner(m, account)
                && m.Properties.CreatedUtc.Year == now.Year && m.Properties.CreatedUtc.Month == now.Month);
            return new BillingInfo { Plan = account.Plan, PackagesThisMonth = count };
        }

        public int GetPendingRequestCount()
        {
            return SignIn().PendingRequestCount;
        }

        public MediaInfo FindMedia(MediaId id, MediaInfoComponents components)
        {
            var account = SignIn();
            if (id == null)
                return null;
            if (!string.IsNullOrEmpty(id.ServerName)
                && !string.Equals(id.ServerName, ServiceStore.ServiceName, StringComparison.OrdinalIgnoreCase))
                return null;
            var media = ServiceStore.LoadMedia(id.MediaGuid);
            if (media == null || !IsOwner(media, account))
                return null;
            if (id.OrganizationId != Guid.Empty && media.Id.OrganizationId != id.OrganizationId)
                return null;
            if (components == MediaInfoComponents.Header)
                media.Contents = new MediaContents { MediaLabel = media.Contents == null ? null : media.Contents.MediaLabel };
            return media;
        }

        /// <summary>
        /// Writes the record with this account as owner. AccessDeniedException when another account
        /// registered the same media id.
        /// </summary>
        public void RegisterMedia(MediaInfo info)
        {
            if (info == null || info.Id == null)
                throw new ArgumentNullException("info");
            var account = SignIn();
            var existing = ServiceStore.LoadMedia(info.Id.MediaGuid);
            if (existing != null && !IsOwner(existing, account))
                throw new AccessDeniedException("The package " + info.Id.MediaGuid + " is registered to another account");
            if (info.Id.OrganizationId == Guid.Empty)
                info.Id.OrganizationId = account.Info.OrganizationId;
            if (string.IsNullOrEmpty(info.Id.ServerName))
                info.Id.ServerName = ServiceStore.ServiceName;
            if (info.Contents == null)
                info.Contents = new MediaContents();
            if (info.Properties == null)
                info.Properties = new MediaProperties();
            var p = info.Properties;
            p.OwnerUserId = account.Info.UserId;
            p.OwnerDisplayName = account.Info.DisplayName;
            p.OwnerPrincipalName = account.Info.UserPrincipalName;
            if (existing != null && existing.Properties != null && existing.Properties.CreatedUtc != default(DateTime))
                p.CreatedUtc = existing.Properties.CreatedUtc;
            else if (p.CreatedUtc == default(DateTime))
                p.CreatedUtc = DateTime.UtcNow;
            ServiceStore.SaveMedia(info);
        }

        /// <summary>
        /// The location of the service's DEM policy mechanism of that type (a ServerUpload one).
        /// </summary>
        public UploadLocation ConfirmUploadLocation(DEMType type, MediaId id, MediaProperties properties, MediaContents contents)
        {
            SignIn();
            var set = new PolicySet { Policies = ServiceStore.LoadPolicies() };
            var policy = set.FindAndDecode<DEMPolicy>();
            var config = policy == null ? null : policy.Mechanisms
                .Where(m => m.Type == type)
                .Select(m => m.Configuration as ServerUpload_DEMConfiguration)
                .FirstOrDefault(c => c != null && c.Location != null);
            if (config == null)
                throw new ConnectionPointException("The service has no upload location for " + type);
            return config.Location;
        }

        public MultiPartUploadInfo MultiPartGetUpload(string uri, object unused, int partIndex, UploadPart part)
        {
            SignIn();
            if (part == null)
                throw new ArgumentNullException("part");
            return new MultiPartUploadInfo { Uri = uri, PartIndex = partIndex, Offset = part.Offset, Length = part.Length, Hash = part.Hash };
        }

        public MultiPartCompleteInfo MultiPartComplete(string uri, List<UploadPart> parts)
        {
            SignIn();
            parts = parts ?? new List<UploadPart>();
            return new MultiPartCompleteInfo { Uri = uri, PartCount = parts.Count, TotalLength = parts.Sum(p => p.Length), CompletedUtc = DateTime.UtcNow };
        }

        ServiceAccount SignIn()
        {
            ServiceStore.EnsureReachable();
            var account = string.IsNullOrEmpty(_username) ? null : ServiceStore.LoadAccount(_username);
            if (account == null || _password == null || account.Password != _password.ToUnsecureString())
                throw new InvalidCredentialException("The user name or password is incorrect");
            return account;
        }

        static bool IsOwner(MediaInfo media, ServiceAccount account)
        {
            return media.Properties != null
                && string.Equals(media.Properties.OwnerUserId, account.Info.UserId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
