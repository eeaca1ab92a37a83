/*
 * Runs package tasks on a one-second timer. Add wraps each PackageTask in a PackageProcessingTask,
 * records it in the session's user cache and queues it. Each tick picks idle tasks that are due,
 * marks them running and runs them on pool threads, raising TaskStarted and TaskCompleted around
 * each run. Each pass then drops tasks with a Completed or Removed status code from the queue and
 * the cache, deletes their upload source file and raises TaskRemoved. _lock guards the queue list,
 * and a lock on a single task guards marking it running and changes made through StopTask,
 * StartTask and RemoveTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using Obrabex.Sdx.Common;

namespace Obrabex.SystemTray
{
    /// <summary>
    /// Provides simple task scheduler for processing packages.
    /// </summary>
    class PackageTaskScheduler : IDisposable
    {
        /// <summary>
        /// Raised when the task begins.
        /// </summary>
        public event EventHandler<PackageTaskEventArgs> TaskStarted;
        /// <summary>
        /// Raised when the task completes (successfully or not).
        /// </summary>
        public event EventHandler<PackageTaskEventArgs> TaskCompleted;
        /// <summary>
        /// Raised when the task is removed from a scheduler.
        /// </summary>
        public event EventHandler<PackageTaskEventArgs> TaskRemoved;


        /// <summary>
        /// Guarded by _lock; GetTasks hands out array copies so callers can loop without holding
        /// the lock.
        /// </summary>
        private readonly List<PackageProcessingTask> _tasks = new List<PackageProcessingTask>();
        private readonly object _lock = new object();
        /// <summary>
        /// Created once by Start; a second Start throws instead of creating another timer.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// 0 when no pass is in progress and 1 while ProcessPendingTasks runs, so a tick that
        /// arrives during a long pass returns at once.
        /// </summary>
        private int _syncLock;
        /// <summary>
        /// Null until assigned; the tick calls GetInterval on it for every idle, unpaused task that
        /// has a LastAttemptUtc.
        /// </summary>
        private RetrySettings _retrySettings;

        private bool _disposed;

        /// <summary>
        /// Creates new scheduler. Tasks processing starts automatically and continues in background
        /// until the scheduler is disposed.
        /// </summary>
        public PackageTaskScheduler()
        {
            // The timer's due time is 0, so the first pass starts right away on a timer thread and
            // the rest follow every second.
            Start();
        }


        /// <summary>
        /// Adds new task to the queue.
        /// </summary>
        /// <param name="task"></param>
        public void Add(PackageTask task)
        {
            // The wrapper is built before the duplicate check, so a task already queued still
            // creates a wrapper that is then discarded.
            var t = new PackageProcessingTask(task);
            // Cache registration comes before queueing, and a task already in the cache is not
            // added to it twice.
            if (!SessionManager.Current.UsersCache.Tasks.Contains(task))
            {
                SessionManager.Current.UsersCache.Tasks.Add(task);
            }
            // A task resumed after a restart keeps its status code but has its subcode cleared to
            // None, so the tick schedules it by code and retry interval alone.
            if (t.Info.Status.SubCode == StatusSubCode.ResumingAfterRestart)
            {
                t.Info.Status = new TaskStatus(t.Info.Status.Code, StatusSubCode.None);
            }
            lock (_lock)
            {
                // A task handed over while PostSignInThread queues the cached ones is queued once.
                if (!_tasks.Exists(o => o.Info.Id == task.Id))
                    _tasks.Add(t);
            }
        }

        private void Start()
        {
            System.Diagnostics.Trace.WriteLine("Starting task scheduler");
            if (_timer != null)
            {
                throw new InvalidOperationException("Scheduler already running");
            }
            else
            {
                // Callback ProcessPendingTasks, state null, due time 0 ms, period 1000 ms.
                _timer = new Timer(ProcessPendingTasks, null, 0, 1000);
            }
        }

        /// <summary>
        /// Acts only on tasks whose subcode is Failed, working on a snapshot so Reset runs outside
        /// _lock.
        /// </summary>
        public void ForceRetry()
        {
            foreach (
                var t in Array.FindAll(GetTasks(),
                    x => x.Info.Status.SubCode == StatusSubCode.Failed))
            {
                t.Reset();
            }
        }

        public PackageProcessingTask[] GetTasks()
        {
            PackageProcessingTask[] tasks;
            lock (_lock)
            {
                tasks = _tasks.ToArray();
            }
            return tasks;
        }

        public int Count
        {
            get { return _tasks.Count; }
        }


        public RetrySettings RetrySettings
        {
            get { return _retrySettings; }
            set { _retrySettings = value; }
        }


        /// <summary>
        /// Upper bound on uploads running at once; when it is null, CanStartUpload never allows an
        /// upload.
        /// </summary>
        public int? MaxConcurrentUploads { get; set; }

        private void ProcessPendingTasks(object p)
        {
            // Atomically swaps _syncLock from 0 to 1 and returns the old value, so only the caller
            // that saw 0 runs the pass.
            int wasnt = Interlocked.CompareExchange(ref _syncLock, 1, 0);
            if (wasnt == 0)
            {
                PackageProcessingTask[] tasks;
                lock (_lock)
                {
                    // Takes a snapshot of idle tasks under _lock, so Add can keep queueing during
                    // the pass while running tasks are skipped.
                    tasks = _tasks.FindAll(o => !o.IsRunning).ToArray();
                }
                foreach (var task in tasks)
                {
                    bool needStart = false;
                    // A paused task waits for StartTask; a task never attempted is due at once;
                    // any other task waits for its retry interval.
                    if (task.Info.Status.SubCode == StatusSubCode.Paused)
                    {
                        needStart = false;
                    }
                    else if (task.Info.LastAttemptUtc == null)
                    {
                        needStart = true;
                    }
                    else
                    {
                        // A null interval leaves the task idle for good. For example, with the
                        // last attempt at 10:00:00 and a 30-second interval, the task starts on
                        // the first tick after 10:00:30.
                        TimeSpan? retryInterval = _retrySettings.GetInterval(task.Info.AttemptNo);
                        if (retryInterval != null
                            && task.Info.LastAttemptUtc + retryInterval < DateTime.UtcNow)
                        {
                            needStart = true;
                        }
                    }
                    if (needStart)
                    {
                        // Only uploads are bound by the upload limit; registrations start as soon
                        // as they are due.
                        if (task.Info.Status.Code == StatusCode.RegistrationProcessing
                            || (task.Info.Status.Code == StatusCode.UploadProcessing && CanStartUpload()))
                        {
                            System.Diagnostics.Trace.WriteLine("Processor starting task " + task.Info.Id);
                            // This takes the same per-task lock as StopTask, StartTask and
                            // RemoveTask. It marks the task before queueing, so later
                            // CanStartUpload checks in this pass count it and the next tick's
                            // snapshot skips it.
                            lock (task)
                            {
                                task.MarkAsRunning();
                            }
                            // The task object is passed as the work item's state. TaskCompleted is
                            // raised only after Run returns, whatever the status it left.
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                var t = o as PackageProcessingTask;
                                OnTaskStarted(t.Info);
                                t.Run();
                                OnTaskCompleted(t.Info);
                            }, task);
                        }
                    }

                }

                // Runs after the start loop, so it drops tasks that finished or were removed since
                // earlier passes.
                RemoveCompleted();

                // Releases the pass so the next tick can run one.
                _syncLock = 0;
            }
        }



        private void RemoveCompleted()
        {
            PackageProcessingTask[] executed;
            lock (_lock)
            {
                executed = _tasks.FindAll(o => o.Info.Status.Code == StatusCode.Completed
                                            || o.Info.Status.Code == StatusCode.Removed).ToArray();
            }
            foreach (var task in executed)
            {
                // Each removal takes _lock on its own, so the cache update, the file delete and
                // the TaskRemoved handlers run outside it.
                lock (_lock)
                {
                    _tasks.Remove(task);
                }
                SessionManager.Current.UsersCache.Tasks.Remove(task.Info);
                if (task.Info.UploadInfo != null)
                {
                    try
                    {
                        // Any exception from the delete, such as a missing or locked file, is
                        // swallowed so that TaskRemoved is still raised.
                        File.Delete(task.Info.UploadInfo.SourceFile);
                    }
                    catch { }
                }
                OnTaskRemoved(task.Info);
            }
        }

        private bool CanStartUpload()
        {
            lock (_lock)
            {
                // Counts only tasks marked running with the UploadProcessing code; running
                // registrations do not use up the limit.
                List<PackageProcessingTask> uploads = _tasks.FindAll(o => o.IsRunning && o.Info.Status.Code == StatusCode.UploadProcessing);

                // A null MaxConcurrentUploads makes the lifted comparison false, so no upload
                // starts until a limit is set. With a limit of 2 and two uploads
                // running, 2 < 2 fails and a third waits for a later tick.
                if (uploads.Count < MaxConcurrentUploads && MaxConcurrentUploads != null)
                {
                    return true;
                }

            }
            return false;
        }



        /// <summary>
        /// Handlers run on the raising thread, which is a pool thread for started and completed
        /// events.
        /// </summary>
        private void OnTaskStarted(PackageTask task)
        {
            if (TaskStarted != null)
            {
                TaskStarted(this, new PackageTaskEventArgs(task));
            }
        }
        /// <summary>
        /// Raised from the timer pass, so its handlers run on a timer thread.
        /// </summary>
        private void OnTaskRemoved(PackageTask task)
        {
            if (TaskRemoved != null)
            {
                TaskRemoved(this, new PackageTaskEventArgs(task));
            }
        }
        private void OnTaskCompleted(PackageTask task)
        {
            if (TaskCompleted != null)
            {
                TaskCompleted(this, new PackageTaskEventArgs(task));
            }
        }

        public bool HasRunningTasks
        {

            get
            {
                lock (_lock)
                {

                    foreach (var task in _tasks)
                    {
                        if (task.IsRunning)
                        {
                            return true;
                        }
                    }

                }
                return false;
            }
        }

        /// <summary>
        /// Gets value indicating whether task scheduler has any failed tasks.
        /// </summary>
        public bool HasFailedTasks
        {
            get
            {
                lock (_lock)
                {

                    foreach (var task in _tasks)
                    {
                        if (task.Info.Status.SubCode == StatusSubCode.Failed)
                        {
                            return true;
                        }
                    }

                }
                return false;
            }
        }


        /// <summary>
        /// Gets value indicating whether task scheduler has any tasks that are not executed yet.
        /// </summary>
        public bool HasPendingTasks
        {
            get
            {
                lock (_lock)
                {

                    foreach (var task in _tasks)
                    {
                        // Pending means not Completed and not running, so failed, paused and
                        // removed-but-not-yet-dropped tasks all count.
                        if (task.Info.Status.Code != StatusCode.Completed && !task.IsRunning)
                        {
                            return true;
                        }
                    }

                }
                return false;
            }
        }


        /// <summary>
        /// Idle tasks are left untouched; only tasks marked running get Interrupt.
        /// </summary>
        public void InterruptAll()
        {

            foreach (var task in GetTasks())
            {
                if (task.IsRunning)
                {
                    task.Interrupt();
                }
            }
        }

        /// <summary>
        /// Only running tasks are paused; idle tasks are not given a Paused subcode here.
        /// </summary>
        public void PauseAll()
        {

            foreach (var task in GetTasks())
            {
                if (task.IsRunning)
                {
                    task.Pause();
                }
            }
        }

        /// <summary>
        /// FindTask throws InvalidOperationException for an unknown id; Pause runs under the task's
        /// own lock.
        /// </summary>
        public void StopTask(Guid id)
        {
            PackageProcessingTask t = FindTask(id);
            lock (t)
            {
                t.Pause();
            }
        }

        /// <summary>
        /// Resets the task's Info, not the wrapper as ForceRetry does, under the task lock.
        /// </summary>
        public void StartTask(Guid id)
        {
            PackageProcessingTask t = FindTask(id);
            lock (t)
            {
                t.Info.Reset();
            }
        }

        public void RemoveTask(Guid id)
        {
            PackageProcessingTask t = FindTask(id);
            lock (t)
            {

                // A running task is asked to Remove itself. An idle task just gets the Removed
                // status, which the next pass's RemoveCompleted uses to drop it, delete its upload
                // file and raise TaskRemoved.
                if (t.IsRunning)
                {
                    t.Remove();
                }
                else
                {
                    t.Info.Status = TaskStatus.Removed;
                }
            }
        }

        private PackageProcessingTask FindTask(Guid id)
        {
            // Searches a snapshot, so the task returned may have left the queue by the time the
            // caller locks it.
            PackageProcessingTask t = Array.Find(GetTasks(), o => o.Info.Id.Equals(id));
            if (t == null)
            {
                throw new InvalidOperationException("Task not found");
            }
            return t;
        }


        #region IDisposable Members

        /// <summary>
        /// Disposes instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the timer is released, and a second call does nothing. Work items already on pool
        /// threads keep running.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _timer != null)
                {
                    _timer.Dispose();
                }
                _disposed = true;
            }
        }

        #endregion
    }

}
