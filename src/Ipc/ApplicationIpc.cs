using System;
using Obrabex.Sdx.Client.Tray;

namespace Obrabex.SystemTray.Ipc
{
    /// <summary>
    /// The tray application as other processes see it: welcome screen, shutdown and the programs
    /// that want sign-in and sign-out notices.
    /// </summary>
    internal class ApplicationIpc : MarshalByRefObject, IApplication
    {
        public void ShowWelcomeForm()
        {
            SdxTrayApplicationContext.Current.ShowWelcomeScreen(null);
        }

        /// <summary>
        /// Returns at once; the message loop ends on the UI thread.
        /// </summary>
        public void Shutdown()
        {
            SdxTrayApplicationContext.Current.Post(o => SdxTrayApplicationContext.Current.ExitThread(), null);
        }

        public void RegisterApp(RegisteredApp app)
        {
            RegisteredApps.Add(app);
        }

        public void UnregisterApp(Guid id)
        {
            RegisteredApps.Remove(id);
        }
    }
}
