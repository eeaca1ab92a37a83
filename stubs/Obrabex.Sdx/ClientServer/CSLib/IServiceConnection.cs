// Stand-in for the maker's CSLib IConnectionFactory and IServiceConnection: how a user session reaches the service.
using System.Collections.Generic;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.EsiLibrary;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    /// <summary>
    /// Makes the session's service connections and its local user cache.
    /// </summary>
    public interface IConnectionFactory
    {
        IServiceConnection GetConnection();
        UsersCache GetCache();
    }

    /// <summary>
    /// The service calls of a signed-in account. Every call checks the credentials
    /// (InvalidCredentialException) and throws WebException when the service cannot be reached.
    /// </summary>
    public interface IServiceConnection
    {
        AuthenticateResult Authenticate();
        /// <summary>The account's encrypted entropy (created on the first sign-in).</summary>
        byte[] GetEncryptedEntropy();
        List<EncodedPolicy> GetPolicies();
        BillingInfo GetBillingInfo();
        int GetPendingRequestCount();
        /// <summary>The record, or null unless the account owns it.</summary>
        MediaInfo FindMedia(MediaId id, MediaInfoComponents components);
        void RegisterMedia(MediaInfo info);
        UploadLocation ConfirmUploadLocation(DEMType type, MediaId id, MediaProperties properties, MediaContents contents);
        MultiPartUploadInfo MultiPartGetUpload(string uri, object unused, int partIndex, UploadPart part);
        MultiPartCompleteInfo MultiPartComplete(string uri, List<UploadPart> parts);
    }
}
