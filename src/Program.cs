/*
 * Starts the tray application by parsing the command line and running a browser-uninstall step. It
 * then either registers or unregisters the DCOM server, or, in the usual case, runs the tray
 * message loop. Only the first instance starts the loop; a later instance asked to show the
 * welcome screen passes that request on and exits.
 */
using System;
using System.Windows.Forms;
using Obrabex.Sdx.Common;
using System.Diagnostics;
using Obrabex.SystemTray.Forms;
using Obrabex.Common.Diagnostics;
using System.ServiceProcess;


namespace Obrabex.SystemTray
{
    static class Program
    {
        public static bool ShowingWelcome = false;
        public static HiddenForm MainForm;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must come before any window is created, which is why they run first.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            TrayCommandLineParser parser = new TrayCommandLineParser();
            parser.Parse(args);
           
            // Do browser uninstall switch tasks if required
            CommonToolBox.SwitchBrowserUninstall();

            // The context is disposed when Main leaves this block, whether after DCOM registration
            // or after the message loop ends.
            using (SdxTrayApplicationContext appContext = new SdxTrayApplicationContext())
            {
                switch (parser.DComOperation)
                {
                    // The registration paths do only the DCOM work and never start the tray UI.
                    case DComOperation.Register:
                        appContext.DComServer.Register();
                        break;
                    case DComOperation.UnRegister:
                        appContext.DComServer.Unregister();
                        break;
                    default:
                        if (appContext.IsFirstInstance())
                        {
                            appContext.StartApplication();
                            Application.Run( appContext);
                        }
                        else
                        {
                            Trace.WriteLine("[Tray::Startup] Tray instance already running!");
                            // We were asked to show the welcome screen, and there is another instance running
                            // so ask it to show the welcome form.
                            if (parser.ShowWelcome)
                            {
                                // This process starts no message loop of its own; the request goes
                                // out through a new client object and Main then returns.
                                ClientServices client = new ClientServices();
                                client.Application.ShowWelcomeForm();
                            }
                        }
                        break;
                }
            }
        }

        private static bool ServiceAndSPCheck()
        {
            ServiceController service =
                Array.Find(ServiceController.GetServices(),
                    delegate(ServiceController m)
                      {
                          return string.Equals(m.ServiceName, "Obrabex", StringComparison.Ordinal);
                      });

            // Gives false only when the named service exists and is stopped, and the .NET 2.0
            // setup key reports a service pack below 2. A missing service, a running one or a
            // missing key all give true.
            if (service != null && service.Status == ServiceControllerStatus.Stopped)
            {
                Microsoft.Win32.RegistryKey net =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727");
                if (net != null)
                {
                    int sp = (int) net.GetValue("SP");
                    if (sp < 2)
                        return false;
                }
            }

            return true;
        }
    }
}
