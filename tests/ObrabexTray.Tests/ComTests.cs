/*
 * Drives the COM classes through a shared tray fixture, one test per scenario. Each test signs
 * users in and out, starts a COM call and then answers the dialog that call opens with the
 * fixture's Click or form lookup. It then checks what the COM methods return. Calls that show a
 * modal window run on a pool thread through Task.Run, so the test thread stays free to drive the
 * window, and Await bounds the wait. Each instance works in its own folder and signs out on
 * creation and on Dispose, so no test inherits another's user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Controls.SharedUI;
using Obrabex.SystemTray.Com;
using Xunit;
using RestrictionsDialog = Obrabex.Sdx.ControlsLibrary.PackageRestrictions;

namespace Obrabex.SystemTray.Tests
{
    /// <summary>The COM classes the e-mail add-in and the viewer use.</summary>
    [Collection("tray")]
    public class ComTests : IDisposable
    {
        private readonly TrayFixture _tray;
        private readonly string _dir;

        public ComTests(TrayFixture tray)
        {
            _tray = tray;
            // The "N" format gives 32 hex digits with no hyphens, so every test instance gets a
            // fresh, unique folder under the fixture's root.
            _dir = Path.Combine(tray.Root, "com-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // Signs out whatever user an earlier test in the "tray" collection left signed in.
            SessionManager.SignOut();
        }

        [Fact]
        public void TheCreatorAnswersForTheSignedInUserThroughTheClassFactory()
        {
            // The three classes are registered so that the creator below comes from the ProgID
            // "Obrabex.SwitchCreator" through the class factory rather than from new; finally
            // unregisters them even when an assertion fails.
            var server = new DComServer(typeof(SwitchCreator), typeof(SwitchPackage), typeof(ComPackageExtractor));
            server.Register();
            try
            {
                var creator = (ISwitchCreator)DComServer.CreateObject("Obrabex.SwitchCreator");
                // With nobody signed in, the creator reports no user and an empty user id.
                Assert.False(creator.IsUserSignedIn());
                Assert.Equal(string.Empty, creator.GetSwitchUserId());
                _tray.SignIn("alice", "alice123");
                Assert.True(creator.IsUserSignedIn());
                Assert.Equal("alice@example.org", creator.GetSwitchUserId());
                // Label index 1 of the decoded classification policy; its Icon32 bytes as Base64
                // must equal what GetSecurityLabelIcon(1) returns.
                SecurityLabel label = SessionManager.Current.Policies.FindAndDecode<ClassificationPolicy>().Labels[1];
                Assert.Equal(2, creator.GetSecurityLabelCount());
                Assert.Equal(new[] { "public", "internal" }, new[] { creator.GetSecurityLabelId(0), creator.GetSecurityLabelId(1) });
                Assert.Equal("internal", creator.GetSecurityLabelDefaultLabelId());
                Assert.Equal(Convert.ToBase64String(label.Icon32), creator.GetSecurityLabelIcon(1));
                Assert.True(creator.HasEmailDem());
                // The application path must be sdxcreator.exe in the test's base directory, and
                // the file must exist there.
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sdxcreator.exe");
                Assert.Equal(exe, creator.GetApplicationPath());
                Assert.True(File.Exists(exe));
            }
            finally
            {
                server.Unregister();
            }
        }

        [Fact]
        public void RestrictionsComeFromTheDialogOrStayOnCancel()
        {
            var creator = new SwitchCreator();
            DateTime notBefore = new DateTime(2030, 1, 2, 3, 4, 0, DateTimeKind.Local), notAfter = notBefore.AddDays(7);
            // The restriction text is not-after, not-before and a flag joined by '&', with each
            // date in round-trip "O" format.
            string previous = notAfter.ToString("O") + "&" + notBefore.ToString("O") + "&True";
            foreach (string button in new[] { "Cancel", "OK" })
            {
                // GetRestrictions waits on the dialog, so it runs on a pool thread while the
                // fixture unchecks NotAfter and clicks.
                Task<string> answer = Task.Run(() => creator.GetRestrictions(previous, IntPtr.Zero));
                RestrictionsDialog dialog = _tray.FindForm<RestrictionsDialog>();
                _tray.OnUi(() => ((DateTimePicker)dialog.Controls.Find("NotAfter", true)[0]).Checked = false);
                _tray.Click(button).Wait();
                // Cancel returns the previous text unchanged; OK returns "null" in the not-after
                // slot and keeps not-before and the flag.
                Assert.Equal(button == "OK" ? "null&" + notBefore.ToString("O") + "&True" : previous, Await(answer));
            }
            // The header puts notbefore before notafter, with each date as UTC in RFC 1123 ("r")
            // form.
            Assert.Equal("notbefore=\"" + notBefore.ToUniversalTime().ToString("r") + "\"; notafter=\"" + notAfter.ToUniversalTime().ToString("r") + "\"",
                creator.GetRestrictionHeader(previous));
            // Text that is not a restriction string gives an empty header.
            Assert.Equal(string.Empty, creator.GetRestrictionHeader("not restrictions"));
        }

        [Fact]
        public void SignInFromTheAddInAsksThenShowsTheLoginForm()
        {
            var creator = new SwitchCreator();
            // A program that holds sign-out off does not keep a signed-out user from signing in.
            SessionManager.DisableSignOut(Process.GetCurrentProcess().Id);
            try
            {
                // The click is set up before SignInUser runs; its result must be the "Login
                // Required" prompt's text.
                Task<string> prompt = _tray.Click("Sign in now");
                Task<bool> signIn = Task.Run(() => creator.SignInUser(null, IntPtr.Zero, false));
                Assert.Equal("Login Required", prompt.Result);
                LoginForm form = _tray.FindForm<LoginForm>();
                _tray.OnUi(() => form.Controls.Find("UserId", true)[0].Text = "bob");
                _tray.OnUi(() => form.Controls.Find("Password", true)[0].Text = "bob123");
                Assert.Equal("Sign in to Obrabex Switch", _tray.Click("OK").Result);
                // Waits up to 20 seconds for the sign-in to report success.
                Assert.True(signIn.Wait(20000) && signIn.Result);
                Assert.Equal("bob@example.org", creator.GetSwitchUserId());
            }
            finally
            {
                // Releases the sign-out hold this process took, even when the test fails.
                SessionManager.EnableSignout(Process.GetCurrentProcess().Id);
            }
        }

        [Fact]
        public void AnEmailPackageGoesFromAliceToBob()
        {
            string file = Path.Combine(_dir, "numbers.txt");
            File.WriteAllText(file, "quarterly numbers");
            _tray.SignIn("alice", "alice123");
            var package = new SwitchPackage();
            package.AddRecipient("bob@example.org", "Bob");
            package.AddFile(file);
            package.SetDescription("For Bob");
            // PreparePackage shows the DemWizard; choosing "Protected e-mail" and OK gives Ok and
            // the DEM type "Email".
            Task<PrepareResult> prepare = Task.Run(() => package.PreparePackage(ApplicationType.Email, IntPtr.Zero));
            DemWizard wizard = _tray.FindForm<DemWizard>();
            _tray.OnUi(() => ((RadioButton)TrayFixture.AllControls(wizard).First(c => c.Text == "Protected e-mail")).Checked = true);
            Assert.StartsWith("Send package", _tray.Click("OK").Result);
            Assert.Equal(PrepareResult.Ok, Await(prepare));
            Assert.Equal("Email", package.GetDemType());
            // The output folder is passed with a trailing backslash.
            Task<CreateResult> create = Task.Run(() => package.CreatePackage(ApplicationType.Email, _dir + "\\", IntPtr.Zero));
            Assert.StartsWith("Send package", _tray.Click("OK").Result);
            Assert.Equal(CreateResult.Created, Await(create));
            string path = package.GetContainerPath(), text = package.GetPlainTextHeaderText();
            Assert.True(File.Exists(path));
            string id = package.GetPackageId();
            // The plain-text header holds the recipient, the description and the package id on
            // separate lines.
            Assert.Contains(" to bob@example.org.\nFor Bob\nPackage id: " + id, text);
            Assert.Equal("archive@example.org", package.GetBccRecipientList());
            Assert.True(package.Register());
            // Registration shows up as media/<id>.xml in the fixture's service folder, polled by
            // WaitFor.
            Assert.True(TrayFixture.WaitFor(() => File.Exists(Path.Combine(_tray.Service, "media", id + ".xml"))));
            // Ownership is true for the user who made the package and false after the other user
            // signs in.
            Assert.True(new SwitchCreator().IsPackageOwner(path));
            var loaded = new SwitchPackage();
            // Reopening by id restores the description and the DEM type.
            loaded.OpenPackage(id);
            Assert.Equal(id, loaded.GetPackageId());
            Assert.Equal("For Bob", loaded.GetDescription());
            Assert.Equal("Email", loaded.GetDemType());
            Assert.Contains("Package id: " + id, loaded.GetPlainTextHeaderText());

            _tray.SignIn("bob", "bob123");
            Assert.False(new SwitchCreator().IsPackageOwner(path));
            var extractor = new ComPackageExtractor();
            Assert.Equal(OpenPackageResult.Ok, extractor.OpenPackage(path));
            // An "Email" package's file name is "Email-" plus the package label plus ".switch".
            Assert.Equal("Email-" + extractor.GetPackageLabel() + ".switch", Path.GetFileName(path));
            Assert.Contains(extractor.GetPackageLabel(), text);
            Assert.Equal("<b>Alice</b> Example", extractor.GetCreatedBy());
            Assert.Equal("For Bob", extractor.GetDescription());
            Assert.Equal(1, extractor.GetFileCount());
            // The one file's size is the package's total size.
            Assert.Equal(new FileInfo(file).Length, extractor.GetSizeBytes());
            Assert.True(extractor.ExtractPackage(Path.Combine(_dir, "out")));
            extractor.Close();
            Assert.Equal("quarterly numbers", File.ReadAllText(Path.Combine(_dir, "out", "numbers.txt")));
            // The path contains a space, so the creator's log line must show it in quotes.
            string spaced = Path.Combine(_dir, "for bob.switch");
            extractor.ViewPackage(spaced, false);
            Assert.True(TrayFixture.WaitFor(() => _tray.CreatorLog().Contains("sdxcreator: \"" + spaced + "\"")));
        }

        [Fact]
        public void PackagesThatCannotBeOpenedShowTheirDialogs()
        {
            var package = new SwitchPackage();
            // While signed out, CreatePackage opens the "Login required" dialog; Cancel makes it
            // return Cancelled. CreatePackage runs on this thread, so the click is set up first.
            Task<string> login = _tray.Click("Cancel");
            Assert.Equal(CreateResult.Cancelled, package.CreatePackage(ApplicationType.Email, _dir + "\\", IntPtr.Zero));
            Assert.Equal("Login required", login.Result);
            // A missing package file makes OpenPackage throw rather than return a result code.
            Assert.Throws<TrayApplicationException>(() => new ComPackageExtractor().OpenPackage(Path.Combine(_dir, "x.switch")));

            _tray.SignIn("alice", "alice123");
            package.AddRecipient("carol@example.org", "Carol");
            package.AddFile(typeof(ComTests).Assembly.Location);
            // Forced encryption gives the DEM type "Obrabex" and a file name starting
            // "Secure-Package-", with only one confirmation to click.
            Task<CreateResult> create = Task.Run(() => package.CreatePackage(ApplicationType.EmailForceEncryption, _dir + "\\", IntPtr.Zero));
            Assert.StartsWith("Send package", _tray.Click("OK").Result);
            Assert.Equal(CreateResult.Created, Await(create));
            Assert.Equal("Obrabex", package.GetDemType());
            Assert.StartsWith("Secure-Package-", Path.GetFileName(package.GetContainerPath()));
            Assert.True(package.Register());
            // Waits until the scheduler has no tasks left before the user is switched.
            Assert.True(TrayFixture.WaitFor(() => SessionManager.Scheduler.Count == 0));

            string damaged = Path.Combine(_dir, "damaged.switch");
            File.WriteAllText(damaged, "not a package");
            _tray.SignIn("bob", "bob123");
            // Each tuple holds the file, the button to click and the expected dialog text: another
            // user's package is denied, and a text file is damaged.
            foreach (var open in new[] { Tuple.Create(package.GetContainerPath(), "Close", "Access denied"), Tuple.Create(damaged, "OK", "Package damaged") })
            {
                Task<string> dialog = _tray.Click(open.Item2);
                Assert.NotEqual(OpenPackageResult.Ok, Await(Task.Run(() => new ComPackageExtractor().OpenPackage(open.Item1))));
                Assert.Equal(open.Item3, dialog.Result);
            }
        }

        private static T Await<T>(Task<T> task)
        {
            // A task that gives no answer within 30 seconds fails with "no answer" instead of
            // hanging; a faulted task rethrows as AggregateException through Result.
            Assert.True(task.Wait(30000), "no answer");
            return task.Result;
        }

        public void Dispose()
        {
            // Leaves no user signed in for the next test in the collection.
            SessionManager.SignOut();
        }
    }
}
