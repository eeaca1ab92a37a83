/*
 * Runs one tray for all tests in the "tray" collection. The constructor builds a fresh temp root
 * holding a copy of the service folder plus user and autorun folders, points environment variables
 * at them, and resets the HKCU settings key. It then starts the tray on its own STA thread. Tests
 * reach the tray's UI through OnUi, which posts work to the tray context and blocks until it
 * finishes. They poll for effects that appear later with WaitFor. The assembly attribute runs
 * tests one at a time, because they share static session state and the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Obrabex.Common.Crypto;
using Obrabex.SystemTray;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrabex.SystemTray.Tests
{
    [CollectionDefinition("tray")]
    public class TrayCollection : ICollectionFixture<TrayFixture>
    {
    }

    /// <summary>
    /// Runs the tray in this process as Program does (its own UI thread and message loop) against a
    /// copy of the sample service folder and a fresh per-user folder.
    /// </summary>
    public class TrayFixture : IDisposable
    {
        public const string SettingsKey = @"Software\Obrabex\Switch";
        public readonly string Root, Service, UserData, AutoRun;
        /// <summary>
        /// Set on the UI thread in Start. It is ready once Start has returned.
        /// </summary>
        internal SdxTrayApplicationContext Context;
        private Thread _ui;

        public TrayFixture()
        {
            // A Guid in the root name keeps each run's folders apart from those of other runs.
            Root = Path.Combine(Path.GetTempPath(), "obrabex-tests-" + Guid.NewGuid().ToString("N"));
            Service = Path.Combine(Root, "service");
            UserData = Path.Combine(Root, "user");
            AutoRun = Path.Combine(Root, "autorun");
            CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service"), Service);
            Directory.CreateDirectory(AutoRun);
            // The variables are set before Start so the tray context reads these folders. Child
            // processes from StartTray inherit them.
            Environment.SetEnvironmentVariable("OBRABEX_SERVICE", Service);
            Environment.SetEnvironmentVariable("OBRABEX_USERDATA", UserData);
            Environment.SetEnvironmentVariable("OBRABEX_AUTORUN_DIR", AutoRun);
            // The false argument makes the delete quietly do nothing when the key does not exist
            // yet.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                // Turns the welcome screen off at start, so the first forms on screen are those
                // the tests open.
                key.SetValue("ShowWelcomeScreen", 0);
                key.SetValue("RetryIntervals", "1,1");
            }
            Start();
        }

        public void Start()
        {
            var started = new ManualResetEvent(false);
            Exception error = null;
            // Creates and starts the context, signals the waiting caller, and only then enters the
            // message loop. Application.Run blocks until the loop ends.
            _ui = new Thread(() =>
            {
                try
                {
                    Context = new SdxTrayApplicationContext();
                    Context.StartApplication();
                }
                catch (Exception e)
                {
                    error = e;
                }
                // Signalled before Application.Run, because Run does not return while the tray
                // lives.
                started.Set();
                if (error == null)
                    Application.Run(Context);
            });
            // WinForms needs a single-threaded apartment on its UI thread.
            _ui.SetApartmentState(ApartmentState.STA);
            // A background thread, so it cannot keep the test process alive if Dispose's join
            // times out.
            _ui.IsBackground = true;
            _ui.Start();
            started.WaitOne();
            // A start-up exception is rethrown on the caller's thread, so fixture creation fails
            // with it.
            if (error != null)
                throw error;
        }

        public bool WaitForExit(int ms)
        {
            // Returns true only if the message loop has ended within ms.
            return _ui.Join(ms);
        }

        /// <summary>Runs the action on the tray's UI thread and waits for it.</summary>
        public T OnUi<T>(Func<T> f)
        {
            var done = new ManualResetEvent(false);
            T result = default(T);
            Exception error = null;
            // Exceptions are caught on the UI thread and rethrown wrapped here, so they fail the
            // test instead of the loop.
            Context.Post(_ =>
            {
                try { result = f(); }
                catch (Exception e) { error = e; }
                done.Set();
            }, null);
            // Gives up after 20000 ms and throws a TimeoutException instead of waiting forever.
            if (!done.WaitOne(20000))
                throw new TimeoutException("UI thread did not answer");
            if (error != null)
                throw new Exception("UI call failed", error);
            return result;
        }

        public List<Form> OpenForms()
        {
            // Returns only visible forms, so hidden forms still in OpenForms are left out.
            return OnUi(() => Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList());
        }

        public T FindForm<T>(int ms = 10000) where T : Form
        {
            T form = null;
            // The form is assigned inside the condition, so the one WaitFor found is the one
            // returned.
            Assert.True(WaitFor(() => (form = OpenForms().OfType<T>().FirstOrDefault()) != null, ms), "no " + typeof(T).Name + " shown");
            return form;
        }

        /// <summary>
        /// Waits in the background for a shown form with a button of that text and clicks it, as a
        /// user answers a dialog.
        /// </summary>
        public Task<string> Click(string buttonText, int ms = 20000)
        {
            // Returns the title of the form whose button was clicked, or null if none appeared
            // within ms, because WaitFor's result is ignored.
            return Task.Run(() =>
            {
                string title = null;
                WaitFor(() => OnUi(() =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    {
                        // The button must be enabled and visible, as a user could only click such
                        // a button.
                        Button b = AllControls(f).OfType<Button>().FirstOrDefault(x => x.Text == buttonText && x.Enabled && x.Visible);
                        if (b != null)
                        {
                            title = f.Text;
                            b.PerformClick();
                            return true;
                        }
                    }
                    return false;
                }), ms);
                return title;
            });
        }

        /// <summary>
        /// Depth-first order: each control is yielded before its children.
        /// </summary>
        public static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in AllControls(c))
                    yield return d;
            }
        }

        /// <summary>
        /// Polls every 100 ms. A last check after the deadline still counts a condition that became
        /// true during the final sleep.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public void SignIn(string user, string password)
        {
            // Signs out first, so the sign-in starts from no session.
            SessionManager.SignOut();
            using (Secret secret = Secret.FromString(password))
                SessionManager.SignIn(user, secret);
        }

        /// <summary>Runs ObrabexTray.exe from the build folder under mono, as a user starts it.</summary>
        public static Process StartTray(string arguments)
        {
            // Output is redirected so the child's console does not mix with the test runner's.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObrabexTray.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return Process.Start(info);
        }

        public string CreatorLog()
        {
            string log = Path.Combine(UserData, "sdxcreator.log");
            // Returns an empty string when the log file does not exist.
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        public static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void Dispose()
        {
            // Errors while stopping the tray are swallowed so the registry key and temp root are
            // still removed.
            try
            {
                SessionManager.SignOut();
                Context.Post(_ => Context.ExitThread(), null);
                _ui.Join(5000);
            }
            catch (Exception)
            {
            }
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            // An IOException from files still in use is ignored, and the folder is left behind.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
