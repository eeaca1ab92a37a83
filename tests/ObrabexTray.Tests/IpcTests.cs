using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Client.Tray;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Controls.SharedUI;
using Xunit;

namespace Obrabex.SystemTray.Tests
{
    [Collection("tray")]
    public class IpcTests
    {
        private readonly TrayFixture _tray;

        public IpcTests(TrayFixture tray)
        {
            _tray = tray;
        }

        private class Listener : MarshalByRefObject, ILoginCallback
        {
            public readonly List<string> Events = new List<string>();

            public void FireLoginEvent(UserAccountInfo info, bool loggedIn)
            {
                lock (Events)
                    Events.Add((info == null ? "" : info.UserId) + loggedIn);
            }
        }

        [Fact]
        public void SessionCallsServeOtherPrograms()
        {
            IUserSession session = new ClientServices().Session;
            SessionManager.SignOut();
            byte[] password;
            using (Secret secret = Secret.FromString("alice123"))
            using (Secret protect = secret.Protect(SecretProtection.CurrentUser))
                password = protect.DataToArray();
            try
            {
                session.SignIn("alice", password);
                Assert.True(session.IsUserSignedIn());
                Assert.Equal("alice@example.org", session.GetUserAccountInfo().UserPrincipalName);
                Assert.Equal(ConnectionType.Direct, session.GetConnectionState());
                Assert.False(string.IsNullOrEmpty(session.GetPolicy("DEMPolicy").Data));
                Assert.True(session.HasRole("Administrator"));
                Assert.False(session.HasRole("Auditor"));
                session.LogoutCurrentUser();
                Assert.False(SessionManager.IsUserSignedIn);
                Assert.ThrowsAny<Exception>(() => session.GetUserAccountInfo());
                Assert.False(session.IsUserSignedIn());
            }
            finally
            {
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void ForceLoginWaitsForRunningHoldersOnly()
        {
            IUserSession session = new ClientServices().Session;
            int me = Process.GetCurrentProcess().Id;
            _tray.SignIn("alice", "alice123");
            session.DisableSignout(me);
            try
            {
                session.ForceLogin(false, IntPtr.Zero);
                Assert.True(session.IsUserSignedIn());
                Assert.DoesNotContain(_tray.OpenForms(), f => f is LoginForm);
                session.EnableSignout(me);

                using (Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
                {
                    gone.WaitForExit();
                    session.DisableSignout(gone.Id);
                }
                session.ForceLogin(false, IntPtr.Zero);
                Assert.False(session.IsUserSignedIn());
                var form = _tray.FindForm<LoginForm>();
                _tray.OnUi(() => { form.Close(); return 0; });
            }
            finally
            {
                session.EnableSignout(me);
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void RegisteredProgramsHearSignInAndSignOut()
        {
            IApplication application = new ClientServices().Application;
            var listener = new Listener();
            var id = Guid.NewGuid();
            application.RegisterApp(new RegisteredApp { Id = id, Callback = listener });
            try
            {
                _tray.SignIn("alice", "alice123");
                Assert.Equal("aliceTrue", listener.Events.Last());
                SessionManager.SignOut();
                Assert.Equal("False", listener.Events.Last());
                application.UnregisterApp(id);
                int count = listener.Events.Count;
                _tray.SignIn("alice", "alice123");
                Assert.Equal(count, listener.Events.Count);
            }
            finally
            {
                application.UnregisterApp(id);
                SessionManager.SignOut();
            }
        }
    }
}
