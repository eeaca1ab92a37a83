/*
 * Parses the tray's command line: "show" requests the welcome screen, while "regserver" and
 * "unregserver" pick the DCOM registration operation.
 */
using System.Windows.Forms;

using Obrabex.Sdx.Common;
using Obrabex.SystemTray.Forms;

namespace Obrabex.SystemTray
{
    internal class TrayCommandLineParser : CommandLineParser
    {
        public bool ShowWelcome
        {
            get;
            private set;
        }
        public DComOperation DComOperation
        {
            get;
            private set;
        }

        /// <summary>
        /// Names are matched exactly as given, and an unknown name changes neither property. If
        /// both registration commands appear, the later one wins. Every command, recognised or not,
        /// is still passed on to the base parser.
        /// </summary>
        protected override bool OnProcessCmd(string cmd, string[] arguments)
        {
            switch (cmd)
            {
                case "show":
                    ShowWelcome = true;
                    break;

                case "regserver":
                    DComOperation = DComOperation.Register;
                    break;

                case "unregserver":
                    DComOperation = DComOperation.UnRegister;
                    break;
            }

            return base.OnProcessCmd(cmd, arguments);
        }
    }
}
