// Helper of the Obrabex.Sdx.Controls stand-ins (no maker's type): remembers the tray's UI thread so that calls arriving on other threads (IPC, COM stand-in, workers) run their UI there.
using System;
using System.Threading;
using System.Windows.Forms;

namespace Obrabex.Sdx.Controls
{
    /// <summary>
    /// The first thread that creates a tray control (SdxNotifyIcon) and has a Windows Forms
    /// synchronization context is taken as the UI thread.
    /// </summary>
    internal static class UiThread
    {
        private static SynchronizationContext _context;
        private static Thread _thread;

        /// <summary>
        /// Records the calling thread when it is a Windows Forms thread and none is recorded yet.
        /// </summary>
        internal static void Capture()
        {
            var context = SynchronizationContext.Current as WindowsFormsSynchronizationContext;
            if (context != null && _context == null)
            {
                _thread = Thread.CurrentThread;
                _context = context;
            }
        }

        /// <summary>
        /// Runs func on the UI thread and waits for it; runs it here when this is the UI thread or
        /// none is alive.
        /// </summary>
        internal static T Run<T>(Func<T> func)
        {
            if (_context == null || _thread == Thread.CurrentThread || !_thread.IsAlive)
            {
                return func();
            }
            T result = default(T);
            Exception error = null;
            _context.Send(_ =>
            {
                try
                {
                    result = func();
                }
                catch (Exception e)
                {
                    error = e;
                }
            }, null);
            if (error != null)
            {
                throw error;
            }
            return result;
        }
    }
}
