/*
 * Tests the session calls that other programs reach through ClientServices. Sign-in takes a
 * password protected for the current user; the tests then check account, connection, policy and
 * role queries, and logout. ForceLogin is checked to wait only on sign-out holders whose process
 * still runs, and to open the login form with the requested user id. A separate process started
 * from the example program is checked to print sign-in and sign-out notices. Each test signs out
 * in a finally block, so the shared tray starts the next test signed out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Controls.SharedUI;
using Xunit;

namespace Obrabex.SystemTray.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share the TrayFixture and never run in parallel, so they
    /// take turns with one tray instance.
    /// </summary>
    [Collection("tray")]
    public class IpcTests
    {
        private readonly TrayFixture _tray;

        public IpcTests(TrayFixture tray)
        {
            _tray = tray;
        }

        [Fact]
        public void SessionCallsServeOtherPrograms()
        {
            // The session comes from a fresh ClientServices, the entry point other programs use.
            // SessionManager is the tray's own state and shows the effect from the tray's side.
            IUserSession session = new ClientServices().Session;
            // Signing out first makes the SignIn call below the only thing that can establish the
            // session.
            SessionManager.SignOut();
            // The password crosses over as the bytes of a Secret protected for the current user.
            // Both Secret instances are disposed, and only the copied array is kept.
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
                // Once logged out, asking for account info must fail; any exception type passes.
                Assert.ThrowsAny<Exception>(() => session.GetUserAccountInfo());
                Assert.False(session.IsUserSignedIn());
            }
            finally
            {
                // Signing out in finally keeps a failed assertion from leaving the shared tray
                // signed in.
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void ForceLoginWaitsForRunningHoldersOnly()
        {
            IUserSession session = new ClientServices().Session;
            // This test process registers itself as a holder that stops the session from being
            // signed out.
            int me = Process.GetCurrentProcess().Id;
            _tray.SignIn("alice", "alice123");
            // With a running holder registered, ForceLogin(false, ...) must keep the session and
            // show no LoginForm.
            session.DisableSignout(me);
            try
            {
                session.ForceLogin(false, IntPtr.Zero);
                Assert.True(session.IsUserSignedIn());
                Assert.DoesNotContain(_tray.OpenForms(), f => f is LoginForm);
                session.EnableSignout(me);

                // The program exits at once, so after WaitForExit its id names no running process.
                // A holder registered under that id must not block.
                using (Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
                {
                    gone.WaitForExit();
                    session.DisableSignout(gone.Id);
                }
                // ForceLogin with a user id blocks until the login form is closed, so it runs on a
                // pool thread while the test inspects the form.
                var blocked = System.Threading.Tasks.Task.Run(() => session.ForceLogin("bob", true, IntPtr.Zero));
                var form = _tray.FindForm<LoginForm>();
                // The only holder left is the dead process, so the session has already ended.
                Assert.False(session.IsUserSignedIn());
                Assert.Equal("bob", _tray.OnUi(() => TrayFixture.AllControls(form).First(c => c.Name == "UserId").Text));
                Assert.False(blocked.IsCompleted);
                _tray.OnUi(() => { form.Close(); return 0; });
                // Closing the form must release the blocked call within 20 seconds.
                Assert.True(blocked.Wait(20000));
            }
            finally
            {
                // The holder is released again here because an assertion may fail before the
                // earlier EnableSignout runs.
                session.EnableSignout(me);
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void RegisteredProgramsHearSignInAndSignOut()
        {
            // The listener is the example's "watch", in a process of its own as registered programs are.
            string example = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "ObrabexTray.Tests"), Path.Combine("examples", "ObrabexExample"));
            // The test's output folder is mapped to the example's folder, and the example runs
            // under mono. Standard input and output are redirected so the test can read each
            // notice and send Enter to stop it.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(example, "ObrabexExample.exe") + "\" watch")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            SessionManager.SignOut();
            using (Process watch = Process.Start(info))
            {
                // Each read waits at most 20 seconds, so a silent watcher fails the test instead
                // of hanging it.
                Func<string> next = () =>
                {
                    var line = watch.StandardOutput.ReadLineAsync();
                    Assert.True(line.Wait(20000), "the watcher printed nothing");
                    return line.Result;
                };
                try
                {
                    // Waiting for the greeting first makes sure the watcher is listening before
                    // the sign-in it must report.
                    Assert.Equal("watching sign-in; press Enter to stop", next());
                    using (Secret secret = Secret.FromString("alice123"))
                        SessionManager.SignIn("alice", secret);
                    Assert.Equal("signed in: alice@example.org", next());
                    SessionManager.SignOut();
                    Assert.Equal("signed out", next());
                    // An empty line is the Enter the greeting asks for; the watcher must then exit
                    // with code 0.
                    watch.StandardInput.WriteLine();
                    Assert.True(watch.WaitForExit(20000));
                    Assert.Equal(0, watch.ExitCode);
                    _tray.SignIn("alice", "alice123");
                    Assert.True(SessionManager.IsUserSignedIn);
                }
                finally
                {
                    // The watcher is killed only when an assertion failed before it could exit.
                    if (!watch.HasExited)
                        watch.Kill();
                    SessionManager.SignOut();
                }
            }
        }
    }
}
