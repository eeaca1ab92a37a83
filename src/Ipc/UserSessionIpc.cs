/*
 * Exposes the tray's current user session to callers across a remoting boundary: as a
 * MarshalByRefObject, remote callers get a proxy and their calls run on this tray's instance. Each
 * method forwards straight to the static SessionManager or its Current session, so the class keeps
 * no state of its own. The ForceLogin pair also drives the login UI through
 * SdxTrayApplicationContext.Current.
 */
using System;

using Obrabex.Common.Crypto;

using Obrabex.Sdx.Common;

using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.SystemTray.Properties;


namespace Obrabex.SystemTray.Ipc
{
    internal class UserSessionIpc : MarshalByRefObject, IUserSession
    {
        public void SignIn(string userId, byte[] password)
        {
            // The bytes are rebuilt into a Secret under CurrentUser protection.
            // LoginFormInstance.StartSignIn applies this same protection to its password before it
            // hands the array on.
            SessionManager.SignIn(userId, Secret.FromByteArray(password, SecretProtection.CurrentUser));
        }

        public SecretSerializerProtected GetUserEntropy()
        {
            return new SecretSerializerProtected(SessionManager.Current.UserEntropy, SecretProtection.CurrentUser);
        }

        public void LogoutCurrentUser()
        {
            SessionManager.SignOut();
        }

        public UserAccountInfo GetUserAccountInfo()
        {
            return SessionManager.Current.UserAccountInformation;
        }

        public ConnectionType GetConnectionState()
        {
            return SessionManager.Current.ConnectionType;
        }

        public BillingInfo GetBillingInfo()
        {
            return SessionManager.Current.BillingInfo;
        }

        public bool IsUserSignedIn()
        {
            return SessionManager.IsUserSignedIn;
        }

        public EncodedPolicy GetPolicy(string policyType)
        {
            return SessionManager.Current.Policies.GetEncodedPolicy(policyType);
        }

        public void DisableSignout(int processId)
        {
            SessionManager.DisableSignOut(processId);
        }

        public void EnableSignout(int processId)
        {
            SessionManager.EnableSignout(processId);
        }

        public void ForceLogin(string userId, bool block, IntPtr parentHandle)
        {
            // When sign-out is not enabled, the whole call does nothing and raises no error.
            // Otherwise the session is signed out first and the login form is opened for userId.
            // If block is true, ShowLoginModal is used, which waits until the form closes; if it
            // is false, ShowLoginScreen is used, which returns at once.
            if (SessionManager.IsSignoutEnabled)
            {
                SessionManager.SignOut();
                if (block)
                {
                    SdxTrayApplicationContext.Current.ShowLoginModal(userId, new Sdx.Controls.SdxWindowWrapper(parentHandle));
                }
                else
                {
                    SdxTrayApplicationContext.Current.ShowLoginScreen(userId, new Sdx.Controls.SdxWindowWrapper(parentHandle));
                }
            }
        }

        public void ForceLogin(bool block, IntPtr parentHandle)
        {
            // A null userId leaves the login form's user field untouched, because
            // LoginFormInstance applies only non-empty ids.
            this.ForceLogin(null, block, parentHandle);
        }

        public bool HasRole(string role)
        {
            return SessionManager.Current.HasRole(role);
        }
    }
}
