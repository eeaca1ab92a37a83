/*
 * Tests tray start-up from outside the process. The cases are refusing a second instance,
 * forwarding "/show" to the running tray, parsing the command line, registering and unregistering
 * COM classes, signing in at start from a saved token, and uninstall stopping a tray. Extra trays
 * run under mono through TrayFixture.StartTray and are expected to exit with 0 while the fixture's
 * tray keeps running. StartApart gives a process its own user, autorun and temp folders, so the
 * tray it starts is a first instance.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Common;
using Obrabex.SystemTray.Forms;
using Xunit;

namespace Obrabex.SystemTray.Tests
{
    [Collection("tray")]
    public class StartTests
    {
        private readonly TrayFixture _tray;

        public StartTests(TrayFixture tray)
        {
            _tray = tray;
        }

        [Fact]
        public void TrayServesIpcAndRefusesASecondInstance()
        {
            // ClientServices talks to the fixture's tray. Nobody should be signed in here, because
            // every sign-in test signs out when it finishes.
            Assert.False(new ClientServices().Session.IsUserSignedIn());

            // With the fixture's tray already running, a second start with no switches must exit
            // with code 0, and the first tray must still answer.
            var second = TrayFixture.StartTray("");
            Assert.True(second.WaitForExit(60000), "a second tray kept running");
            Assert.Equal(0, second.ExitCode);
            Assert.True(new ClientServices().IsTrayRunning());
        }

        [Fact]
        public void ShowFromASecondStartOpensTheWelcomeScreen()
        {
            // The second start passes "/show" on and exits, and the fixture's tray then opens the
            // welcome screen.
            var second = TrayFixture.StartTray("/show");
            Assert.True(second.WaitForExit(60000));
            var welcome = _tray.FindForm<WelcomeScreen>();
            Assert.True(Program.ShowingWelcome);
            _tray.OnUi(() => { welcome.Close(); return 0; });
            // Closing the form inside the OnUi call clears the flag before that call returns.
            Assert.False(Program.ShowingWelcome);
        }

        [Fact]
        public void CommandLineAsksForWelcomeOrRegistration()
        {
            var parser = new TrayCommandLineParser();
            // Accepts both "/" and "-" prefixes. An unknown switch such as "/frobnicate:1,2" does
            // not make Parse return false.
            Assert.True(parser.Parse(new[] { "/show", "-regserver", "/frobnicate:1,2" }));
            Assert.True(parser.ShowWelcome);
            Assert.Equal(DComOperation.Register, parser.DComOperation);
            parser = new TrayCommandLineParser();
            // Given "/regserver" and then "/unregserver", UnRegister is expected. ShowWelcome
            // stays false without "/show".
            parser.Parse(new[] { "/regserver", "/unregserver" });
            Assert.Equal(DComOperation.UnRegister, parser.DComOperation);
            Assert.False(parser.ShowWelcome);
        }

        /// <summary>
        /// Follows the ProgId's CLSID default value to CLSID\{value}\LocalServer32 under HKCU
        /// Software\Classes. It returns true only when both keys exist.
        /// </summary>
        private static bool Registered(string progId)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId + @"\CLSID"))
            {
                if (key == null)
                    return false;
                using (RegistryKey cls = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + key.GetValue("") + @"\LocalServer32"))
                    return cls != null;
            }
        }

        [Fact]
        public void RegserverAndUnregserverChangeTheComClassesAndExit()
        {
            string[] progIds = { "Obrabex.SwitchCreator", "Obrabex.SwitchPackage", "Obrabex.PackageExtractor" };
            // Records whether the classes were registered before the test, so the finally block
            // can register them again through the fixture's DComServer.
            bool registered = Registered(progIds[0]);
            try
            {
                // Runs "/regserver" first and "/unregserver" second. After each run, all three
                // ProgIds must match the state the operation sets.
                foreach (string operation in new[] { "/regserver", "/unregserver" })
                {
                    var run = TrayFixture.StartTray(operation);
                    Assert.True(run.WaitForExit(20000), operation + " kept running");
                    Assert.Equal(0, run.ExitCode);
                    Assert.All(progIds, id => Assert.Equal(operation == "/regserver", Registered(id)));
                }
                // Neither run may stop the fixture's tray.
                Assert.True(new ClientServices().IsTrayRunning());
            }
            finally
            {
                if (registered)
                    _tray.Context.DComServer.Register();
            }
        }

        /// <summary>
        /// Runs a program with a user folder and a temp folder of its own (kept short: the tray's
        /// IPC socket lives there), so a tray started so is a first instance beside the fixture's.
        /// </summary>
        private static Process StartApart(string home, string program, string arguments)
        {
            // UseShellExecute must be false for EnvironmentVariables to reach the child process.
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            info.EnvironmentVariables["OBRABEX_USERDATA"] = home;
            info.EnvironmentVariables["OBRABEX_AUTORUN_DIR"] = Path.Combine(home, "autorun");
            // The temp folder is named after the last segment of home. The finally blocks of both
            // callers delete it.
            info.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetFileName(home))).FullName;
            return Process.Start(info);
        }

        /// <summary>
        /// Quoted so that a path containing spaces reaches mono as one argument.
        /// </summary>
        private static readonly string Exe = "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ObrabexTray.exe") + "\"";

        [Fact]
        public void SavedTokenSignsInAtStart()
        {
            string home = Directory.CreateDirectory(Path.Combine(_tray.Root, Path.GetRandomFileName())).FullName;
            // Save writes logintoken.xml into the fixture's user folder, and the move hands that
            // file to the separate tray.
            new UserLoginToken("alice", Secret.FromString("alice123"), true).Save();
            File.Move(Path.Combine(_tray.UserData, "logintoken.xml"), Path.Combine(home, "logintoken.xml"));
            using (Process tray = StartApart(home, "mono", Exe))
            {
                try
                {
                    // A session.dat for alice appearing under the separate home shows the tray
                    // signed in from the token at start.
                    Assert.True(TrayFixture.WaitFor(() => File.Exists(Path.Combine(home, "users", "alice", "session.dat")), 30000));
                }
                finally
                {
                    if (!tray.HasExited)
                        tray.Kill();
                    Directory.Delete(Path.Combine(Path.GetTempPath(), Path.GetFileName(home)), true);
                }
            }
        }

        [Fact]
        public void UninstallStopsTheRunningTray()
        {
            // The installer runs in a process of its own, as an installer host runs it.
            string home = Directory.CreateDirectory(Path.Combine(_tray.Root, Path.GetRandomFileName())).FullName;
            using (Process tray = StartApart(home, "mono", Exe))
            {
                try
                {
                    // StartApart does not create the autorun folder, so its appearing shows the
                    // separate tray has started.
                    Assert.True(TrayFixture.WaitFor(() => Directory.Exists(Path.Combine(home, "autorun")), 30000), "the tray did not start");
                    // Runs SystemTrayInstaller.Uninstall in a csharp process with the same home,
                    // passing an empty saved-state Hashtable.
                    var installer = StartApart(home, "csharp", "-r:" + Exe + " -r:System.Configuration.Install -e \"new Obrabex.SystemTray.SystemTrayInstaller().Uninstall(new System.Collections.Hashtable());\"");
                    Assert.True(installer.WaitForExit(30000) && installer.ExitCode == 0, "the uninstall failed");
                    Assert.True(tray.WaitForExit(20000), "the tray kept running");
                    Assert.Equal(0, tray.ExitCode);
                }
                finally
                {
                    if (!tray.HasExited)
                        tray.Kill();
                    Directory.Delete(Path.Combine(Path.GetTempPath(), Path.GetFileName(home)), true);
                }
            }
            // Uninstalling under a separate home must leave the fixture's tray running.
            Assert.True(new ClientServices().IsTrayRunning());
        }
    }
}
