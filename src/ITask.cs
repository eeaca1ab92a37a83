using System;

namespace Obrabex.SystemTray
{
    /// <summary>
    /// Contract for a queued task that may be requeued after failure. Call MarkAsRunning before
    /// Run; State, AttemptNo and LastAttemptUtc then describe its progress and retries.
    /// </summary>
    interface ITask
    {
        /// <summary>
        /// Run the task
        /// </summary>
        void Run();

        /// <summary>
        /// Call before run so RequeueFailed works properly.
        /// </summary>
        void MarkAsRunning();

        /// <summary>
        /// Is the task running?
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Get the current state of the task
        /// </summary>
        TaskState State { get; }

        /// <summary>
        /// Returns the number of times this task has be run and failed.
        /// </summary>
        int AttemptNo { get; }

        /// <summary>
        /// Returns the date and time of the last attempt, or null if the task hasn't been run yet.
        /// </summary>
        DateTime? LastAttemptUtc { get; }
    }
}
