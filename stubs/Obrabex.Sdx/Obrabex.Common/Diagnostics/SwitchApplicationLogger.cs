// Stand-in for the maker's Obrabex.Common.Diagnostics.SwitchApplicationLogger: logs unhandled exceptions to Trace and to <app>.log in the user's local store.
using System;
using System.Diagnostics;
using System.IO;
using Obrabex.Sdx.Common;

namespace Obrabex.Common.Diagnostics
{
    public class SwitchApplicationLogger
    {
        private readonly string _appName;

        public SwitchApplicationLogger(string appName)
        {
            _appName = string.IsNullOrEmpty(appName) ? "Application" : appName;
        }

        /// <summary>
        /// The AppDomain.UnhandledException handler: writes the dump to Trace and appends it to the log file.
        /// </summary>
        public void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string title = string.Format("[{0}] {1:u} Unhandled exception{2}:", _appName, DateTime.Now,
                e.IsTerminating ? " (terminating)" : string.Empty);
            Exception ex = e.ExceptionObject as Exception;
            string text = ex != null
                ? ExceptionDumper.Dump(title, ex)
                : title + Environment.NewLine + Convert.ToString(e.ExceptionObject) + Environment.NewLine;
            Trace.WriteLine(text);
            try
            {
                File.AppendAllText(Path.Combine(LocalStore.Folder, _appName + ".log"), text);
            }
            catch (Exception writeError)
            {
                Trace.WriteLine("[SwitchApplicationLogger] cannot write the log: " + writeError.Message);
            }
        }
    }
}
