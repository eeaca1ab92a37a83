namespace Obrabex.SystemTray
{
    /// <summary>
    /// Where a queued task stands in its run (see ITask.State).
    /// </summary>
    internal enum TaskState
    {
        Pending,
        Running,
        Failed,
        Completed
    }
}
