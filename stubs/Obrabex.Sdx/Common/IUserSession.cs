// Stand-in for the maker's Obrabex.Sdx.Common.IUserSession: the tray's user session as served over IPC.
using System;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.Common
{
    public interface IUserSession
    {
        /// <summary>The password bytes are protected with SecretProtection.CurrentUser.</summary>
        void SignIn(string userId, byte[] password);
        SecretSerializerProtected GetUserEntropy();
        void LogoutCurrentUser();
        UserAccountInfo GetUserAccountInfo();
        ConnectionType GetConnectionState();
        BillingInfo GetBillingInfo();
        bool IsUserSignedIn();
        EncodedPolicy GetPolicy(string policyType);
        void DisableSignout(int processId);
        void EnableSignout(int processId);
        void ForceLogin(string userId, bool block, IntPtr parentHandle);
        void ForceLogin(bool block, IntPtr parentHandle);
        bool HasRole(string role);
    }
}
