/*
 * Every call works on SessionManager.Scheduler, the scheduler of the current session. The
 * Scheduler property guards adding, stopping, starting and removing tasks: it throws
 * InvalidOperationException when nobody is signed in or no scheduler exists. GetTasks instead
 * returns an empty array in that case, and otherwise copies each scheduled task's Info into a new
 * array.
 */
using System;
using System.Linq;
using Obrabex.Sdx.Client.Tray;
using Obrabex.Sdx.Common;

namespace Obrabex.SystemTray.Ipc
{
    /// <summary>
    /// Package processing for other processes: hands tasks to the signed-in user's scheduler and
    /// controls them there.
    /// </summary>
    internal class ClientServiceConnection : MarshalByRefObject, IClientServices
    {
        public void ProcessPackage(PackageTask task)
        {
            Scheduler.Add(task);
        }

        /// <summary>
        /// Empty when nobody is signed in.
        /// </summary>
        public PackageTask[] GetTasks()
        {
            PackageTaskScheduler scheduler = SessionManager.IsUserSignedIn ? SessionManager.Scheduler : null;
            // Only each entry's Info is returned, so callers get the PackageTask data and not the
            // scheduler's own task objects.
            return scheduler == null ? new PackageTask[0] : scheduler.GetTasks().Select(t => t.Info).ToArray();
        }

        public void StopTask(Guid id)
        {
            Scheduler.StopTask(id);
        }

        public void StartTask(Guid id)
        {
            Scheduler.StartTask(id);
        }

        public void RemoveTask(Guid id)
        {
            Scheduler.RemoveTask(id);
        }

        private static PackageTaskScheduler Scheduler
        {
            get
            {
                // The scheduler is read before the sign-in check, and both conditions must hold. A
                // signed-in session with a null scheduler still throws.
                PackageTaskScheduler scheduler = SessionManager.Scheduler;
                if (!SessionManager.IsUserSignedIn || scheduler == null)
                {
                    throw new InvalidOperationException("User not signed in");
                }
                return scheduler;
            }
        }
    }
}
