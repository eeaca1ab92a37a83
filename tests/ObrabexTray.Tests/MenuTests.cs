/*
 * Drives the tray's popup menu and its commands on the fixture's UI thread. The tests check the
 * popup's command list when signed out and signed in, and that Settings opens a single account
 * window. Package commands must start the creator, which the tests see through the creator log.
 * Sign-out must be refused while a process holds the session. A package file dropped in the
 * autorun folder must offer the viewer. A click is armed with _tray.Click before the command that
 * opens a dialog runs, and its result text is compared afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Obrabex.SystemTray.Forms;
using Obrabex.SystemTray.PopupMenu;
using Xunit;
using static Obrabex.SystemTray.PopupMenu.PopupCommandId;

namespace Obrabex.SystemTray.Tests
{
    [Collection("tray")]
    public class MenuTests
    {
        private readonly TrayFixture _tray;

        public MenuTests(TrayFixture tray)
        {
            _tray = tray;
        }

        /// <summary>
        /// ProcessCommand must run on the UI thread; OnUi takes a function, hence the dummy 0.
        /// </summary>
        private void Run(PopupCommandId id)
        {
            _tray.OnUi(() => { TrayMenuCommands.ProcessCommand(id); return 0; });
        }

        [Fact]
        public void PopupOffersTheCommandsOfTheState()
        {
            // Each call builds, populates and disposes a fresh popup. It collects, in control
            // order, the Tag values that are PopupCommandId, so both the set of commands and their
            // order are compared.
            Func<PopupCommandId[]> commands = () => _tray.OnUi(() =>
            {
                using (var popup = new SdxTrayPopupForm())
                {
                    popup.Populate();
                    return TrayFixture.AllControls(popup).Select(c => c.Tag).OfType<PopupCommandId>().ToArray();
                }
            });
            Assert.Equal(new[] { CreateAccount, OnlineHelp, SignIn, About }, commands());
            _tray.SignIn("alice", "alice123");
            try
            {
                Assert.Equal(new[] { CreatePackage, ManagePackage, Transfers, PendingRequests, ComposeMessage, Settings, OnlineHelp, SignOut, About }, commands());
            }
            finally
            {
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void SettingsOpensOneAccountWindowAndAboutADialog()
        {
            _tray.SignIn("alice", "alice123");
            try
            {
                Run(Settings);
                // Running Settings a second time must not open another window; exactly one
                // ManageAccount stays open.
                Run(Settings);
                var account = _tray.FindForm<ManageAccount>();
                Assert.Single(_tray.OpenForms().OfType<ManageAccount>());
                Assert.Contains(TrayFixture.AllControls(account), c => c.Text == "alice@example.org");
                _tray.OnUi(() => { account.Close(); return 0; });

                // The OK click is armed before About runs, since the About dialog would otherwise
                // wait for input on the UI thread.
                var click = _tray.Click("OK");
                Run(About);
                Assert.Equal("Obrabex Switch", click.Result);
            }
            finally
            {
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void PackageCommandsStartTheCreator()
        {
            // Only log text written after this offset counts, so entries left by earlier tests
            // cannot satisfy the check.
            int from = _tray.CreatorLog().Length;
            Run(CreatePackage);
            Run(ManagePackage);
            // The creator starts asynchronously, so the log is polled for up to 20 seconds. On
            // failure, the new log text is the assertion message.
            Assert.True(TrayFixture.WaitFor(() =>
            {
                string log = _tray.CreatorLog().Substring(from);
                return log.Contains("sdxcreator: /new") && log.Contains("sdxcreator: /library Sent");
            }, 20000), _tray.CreatorLog().Substring(from));
        }

        [Fact]
        public void SignOutWaitsForProgramsThatHoldTheSession()
        {
            int me = Process.GetCurrentProcess().Id;
            _tray.SignIn("alice", "alice123");
            SessionManager.DisableSignOut(me);
            try
            {
                // With this process holding the session, SignOut must show the "Sign out disabled"
                // dialog and stay signed in; after EnableSignout, the same command signs out.
                var click = _tray.Click("OK");
                Run(SignOut);
                Assert.Equal("Sign out disabled", click.Result);
                Assert.True(SessionManager.IsUserSignedIn);
                SessionManager.EnableSignout(me);
                Run(SignOut);
                Assert.False(SessionManager.IsUserSignedIn);
            }
            finally
            {
                // Releasing the holder in finally keeps a failed assertion from blocking sign-out
                // in later tests.
                SessionManager.EnableSignout(me);
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void InsertedPackageOffersTheViewer()
        {
            int from = _tray.CreatorLog().Length;
            // A fresh GUID name keeps the file distinct from any file earlier tests left in the
            // autorun folder.
            string package = Path.Combine(_tray.AutoRun, Guid.NewGuid().ToString("N") + ".switch");
            // The click is armed before the file is written because the tray reacts to the file
            // appearing.
            var click = _tray.Click("View contents now");
            File.WriteAllText(package, "not opened by the tray");
            try
            {
                Assert.Equal("Switch Optical Media", click.Result);
                bool started = TrayFixture.WaitFor(() => _tray.CreatorLog().Substring(from).Contains(package), 20000);
                // If the creator log never names the file, a pending dialog is answered before the
                // assertion fails, so it does not hold the UI thread for later tests.
                if (!started)
                    _tray.Click("OK").Wait(); // the viewer's error dialog
                Assert.True(started);
            }
            finally
            {
                // Deleting the file in finally keeps it out of the autorun folder for later tests.
                File.Delete(package);
            }
        }
    }
}
