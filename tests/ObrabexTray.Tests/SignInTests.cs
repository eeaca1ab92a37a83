/*
 * Tests sign-in through SessionManager against the one in-process tray that TrayFixture runs. They
 * cover a direct sign-in that checks the password, an offline sign-in made while the service
 * folder is moved away, the login form's wrong-password and success paths, and queued tasks
 * surviving a sign-out. Session state is static and shared by the whole "tray" collection, so each
 * test signs out in its finally block. Forms and controls are reached through the fixture's OnUi,
 * and WaitFor polls for effects that appear later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Windows.Forms;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Controls.SharedUI;
using Obrabex.SystemTray.Forms;
using Xunit;

namespace Obrabex.SystemTray.Tests
{
    /// <summary>
    /// Joins the collection whose single TrayFixture every test class in it shares.
    /// </summary>
    [Collection("tray")]
    public class SignInTests
    {
        private readonly TrayFixture _tray;

        public SignInTests(TrayFixture tray)
        {
            _tray = tray;
        }

        /// <summary>
        /// Wraps the password in a Secret that is disposed right after the call. Unlike
        /// TrayFixture.SignIn, it does not sign out first, so the test sets up the prior state
        /// itself.
        /// </summary>
        private static void SignIn(string user, string password)
        {
            using (Secret secret = Secret.FromString(password))
                SessionManager.SignIn(user, secret);
        }

        /// <summary>
        /// Joins the Text of every nested control with "|", so a test can search a form's whole
        /// wording as one string. The controls are read on the UI thread.
        /// </summary>
        private string Texts(Control form)
        {
            return _tray.OnUi(() => string.Join("|", TrayFixture.AllControls(form).Select(c => c.Text)));
        }

        [Fact]
        public void SignInChecksThePassword()
        {
            // Records IsUserSignedIn from each SessionChanged event. The handler is attached after
            // the first SignOut, so the list holds only events raised by this test.
            var changes = new List<bool>();
            EventHandler<SessionChangeEventArgs> changed = (o, e) => changes.Add(e.IsUserSignedIn);
            SessionManager.SignOut();
            SessionManager.SessionChanged += changed;
            try
            {
                SignIn("alice", "alice123");
                Assert.True(SessionManager.IsUserSignedIn);
                Assert.Equal(ConnectionType.Direct, SessionManager.Current.ConnectionType);
                Assert.Equal(new[] { true }, changes);
                SessionManager.SignOut();
                // With the service reachable, a wrong password throws InvalidCredentialException
                // and leaves nobody signed in.
                Assert.Throws<InvalidCredentialException>(() => SignIn("alice", "wrong"));
                Assert.False(SessionManager.IsUserSignedIn);
            }
            finally
            {
                // SessionManager is static, so a handler left attached would keep adding to this
                // list during later tests.
                SessionManager.SessionChanged -= changed;
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void UnreachableServiceSignsInOfflineFromTheCacheOnly()
        {
            // Signs alice in once while the service is reachable, so she has a local cache to fall
            // back on later.
            _tray.SignIn("alice", "alice123");
            SessionManager.SignOut();
            // Removes any cache bob has from earlier runs or tests, so an offline sign-in has
            // nothing to use for him.
            string bobCache = Path.Combine(_tray.UserData, "users", "bob", "session.dat");
            if (File.Exists(bobCache))
                File.Delete(bobCache);
            var tip = _tray.OnUi(() => { var f = new NotifyIconToolTipForm { ShowInTaskbar = false }; f.Show(); return f; });
            string away = _tray.Service + ".away";
            // Moving the service folder away makes the service unreachable for every sign-in
            // below.
            Directory.Move(_tray.Service, away);
            try
            {
                // Bob has no cache, so the service error comes through as a WebException. Alice
                // with a wrong password also gets a WebException, not an
                // InvalidCredentialException.
                Assert.Throws<WebException>(() => SignIn("bob", "bob123"));
                Assert.False(SessionManager.IsUserSignedIn);
                Assert.Throws<WebException>(() => SignIn("alice", "wrong"));
                Assert.False(SessionManager.IsUserSignedIn);

                // The right password matches alice's cache, so sign-in succeeds and the connection
                // is Offline.
                SignIn("alice", "alice123");
                Assert.Equal(ConnectionType.Offline, SessionManager.Current.ConnectionType);
                Assert.Equal("alice@example.org", SessionManager.Current.UserAccountInformation.UserPrincipalName);
                Assert.True(TrayFixture.WaitFor(() => Texts(tip).Contains("Offline mode")), Texts(tip));
                string notice = null;
                // Polls for up to 30000 ms, because the offline notice may be queued behind
                // earlier popups.
                Assert.True(TrayFixture.WaitFor(() => (notice = _tray.OnUi(() =>
                {
                    // Notices still queued from earlier sign-ins are closed to bring this one on.
                    foreach (PopupForm f in Application.OpenForms.OfType<PopupForm>().Where(f => f.Visible).ToList())
                    {
                        if (f.Message.Contains("offline"))
                            return f.Message;
                        f.Close();
                    }
                    return null;
                })) != null, 30000), "no offline notice");
                Assert.StartsWith("Alice Example (alice@example.org) is signed in offline.", notice);

                // With the folder back, the session is expected to return to Direct by itself
                // within 15000 ms.
                Directory.Move(away, _tray.Service);
                Assert.True(TrayFixture.WaitFor(() => SessionManager.Current.ConnectionType == ConnectionType.Direct, 15000));
                Assert.True(TrayFixture.WaitFor(() => !Texts(tip).Contains("Offline mode")), Texts(tip));
                Assert.Contains("You are signed in as alice@example.org", Texts(tip));
                // The outline runs round the tooltip only, not round each label painted over it.
                Assert.True(TrayFixture.WaitFor(() => _tray.OnUi(() =>
                {
                    // Refresh repaints the tooltip before the screen is read, so the captured
                    // pixels show its current state.
                    tip.Refresh();
                    // Screen coordinates of the label, because CopyFromScreen copies from the
                    // screen rather than from the control.
                    Rectangle label = tip.SubTextLinkLabel.RectangleToScreen(tip.SubTextLinkLabel.ClientRectangle);
                    // A bitmap one pixel high holds the top row of the label as it appears on
                    // screen.
                    using (var row = new Bitmap(label.Width, 1))
                    {
                        using (Graphics g = Graphics.FromImage(row))
                            g.CopyFromScreen(label.Location, Point.Empty, row.Size);
                        // Tests pixels 8 to Width-9 and skips the ends. For a label 100 wide that
                        // is x = 8..91, 84 pixels, each of whose red channel must exceed 200.
                        return Enumerable.Range(8, label.Width - 16).All(x => row.GetPixel(x, 0).R > 200);
                    }
                })), "an outline round the label");
            }
            finally
            {
                // Puts the service folder back if the test failed before doing so, so later tests
                // still find the service.
                if (Directory.Exists(away))
                    Directory.Move(away, _tray.Service);
                SessionManager.SignOut();
                // Closes the tooltip form on the UI thread that created it.
                _tray.OnUi(() => { tip.Close(); return 0; });
            }
        }

        [Fact]
        public void LoginFormSignsInAndShowsAWrongPassword()
        {
            SessionManager.SignOut();
            // The login form appears separately from this call, so FindForm polls for it.
            SdxTrayApplicationContext.Current.ShowLoginScreen(null, null);
            var form = _tray.FindForm<LoginForm>();
            // Searches nested controls by Name, so it must run on the UI thread, as it does inside
            // OnUi.
            Func<string, Control> field = name => TrayFixture.AllControls(form).First(c => c.Name == name);
            // Fills both fields and clicks OK in one UI call, so the values are never seen
            // half-set.
            Action<string> submit = password => _tray.OnUi(() =>
            {
                field("UserId").Text = "alice";
                field("Password").Text = password;
                ((Button)field("OK")).PerformClick();
                return 0;
            });
            try
            {
                submit("wrong");
                // The test treats OK becoming enabled again as the end of the failed attempt,
                // after which the error text is read.
                Assert.True(TrayFixture.WaitFor(() => _tray.OnUi(() => field("OK").Enabled)));
                Assert.Equal("The user name or password is incorrect", _tray.OnUi(() => field("Details").Text));
                Assert.False(SessionManager.IsUserSignedIn);

                submit("alice123");
                // On success the login form closes, so the test waits for it to leave the visible
                // forms.
                Assert.True(TrayFixture.WaitFor(() => !_tray.OpenForms().Contains(form)));
                Assert.True(SessionManager.IsUserSignedIn);
            }
            finally
            {
                _tray.OnUi(() => { form.Close(); return 0; });
                SessionManager.SignOut();
            }
        }

        [Fact]
        public void SignOutKeepsQueuedTasksForTheNextSignIn()
        {
            // A Pending task stays queued, which lets it be found after the sign-out.
            var task = new PackageTask { Status = new TaskStatus(StatusCode.Pending, StatusSubCode.None) };
            // Checks bob's stored task list in his user cache, not the scheduler.
            Func<bool> queued = () => SessionManager.Current.UsersCache.Tasks.Any(t => t.Id == task.Id);
            _tray.SignIn("bob", "bob123");
            try
            {
                SessionManager.Scheduler.Add(task);
                SessionManager.SignOut();
                // The task added before the sign-out must come back from bob's cache on his next
                // sign-in.
                _tray.SignIn("bob", "bob123");
                Assert.True(queued());
                // The task is also expected to be loaded into the scheduler again.
                Assert.True(TrayFixture.WaitFor(() => SessionManager.Scheduler.GetTasks().Any(t => t.Info.Id == task.Id)));
                SessionManager.Scheduler.RemoveTask(task.Id);
                // Removing the task from the scheduler is expected to drop it from the cache as
                // well, some time later.
                Assert.True(TrayFixture.WaitFor(() => !queued()));
            }
            finally
            {
                SessionManager.SignOut();
            }
        }
    }
}
