// Stand-in for the maker's UsersCache task stores (the types of UsersCache.Tasks and UsersCache.TaskProgress): thread-safe collections saved to the user cache on every change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Transfers;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// The user's queued tasks, in tasks.dat. Tasks read back that were mid-run (an Upload/Registration
    /// code with sub-code None, Cancelled or Interrupted) get sub-code ResumingAfterRestart.
    /// </summary>
    public class PackageTaskCollection : IEnumerable<PackageTask>
    {
        const string FileName = "tasks.dat";
        readonly UsersCache _owner;
        readonly List<PackageTask> _tasks = new List<PackageTask>();

        internal PackageTaskCollection(UsersCache owner)
        {
            _owner = owner;
            _tasks.AddRange(owner.ReadList<PackageTask>(FileName));
            foreach (var task in _tasks)
            {
                var s = task.Status;
                if (s != null && (s.Code == StatusCode.UploadProcessing || s.Code == StatusCode.RegistrationProcessing)
                    && (s.SubCode == StatusSubCode.None || s.SubCode == StatusSubCode.Cancelled || s.SubCode == StatusSubCode.Interrupted))
                    task.Status = new TaskStatus(s.Code, StatusSubCode.ResumingAfterRestart) { ErrorMessage = s.ErrorMessage };
            }
        }

        public int Count
        {
            get { lock (_tasks) return _tasks.Count; }
        }

        /// <summary>True for the same task object or a task with the same Id.</summary>
        public bool Contains(PackageTask task)
        {
            lock (_tasks)
                return task != null && _tasks.Exists(t => ReferenceEquals(t, task) || t.Id == task.Id);
        }

        /// <summary>Adds the task, replacing one with the same Id.</summary>
        public void Add(PackageTask task)
        {
            if (task == null)
                throw new ArgumentNullException("task");
            lock (_tasks)
            {
                _tasks.RemoveAll(t => t.Id == task.Id);
                _tasks.Add(task);
                Save();
            }
        }

        public bool Remove(PackageTask task)
        {
            lock (_tasks)
            {
                if (task == null || _tasks.RemoveAll(t => ReferenceEquals(t, task) || t.Id == task.Id) == 0)
                    return false;
                Save();
                return true;
            }
        }

        /// <summary>Enumerates a snapshot, so the collection may change meanwhile.</summary>
        public IEnumerator<PackageTask> GetEnumerator()
        {
            lock (_tasks)
                return _tasks.ToArray().AsEnumerable().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Save()
        {
            lock (_tasks)
            {
                _owner.WriteList(FileName, _tasks);
            }
        }
    }

    /// <summary>
    /// The transfer progress of the tasks, in progress.dat (saved at most every 200 ms while a
    /// transfer updates it, and on every Get, Remove and state change).
    /// </summary>
    public class PackageTaskProgressCollection : IEnumerable<PackageTaskProgress>
    {
        const string FileName = "progress.dat";
        readonly UsersCache _owner;
        readonly List<PackageTaskProgress> _items = new List<PackageTaskProgress>();
        DateTime _lastSave;

        internal PackageTaskProgressCollection(UsersCache owner)
        {
            _owner = owner;
            _items.AddRange(owner.ReadList<PackageTaskProgress>(FileName));
            foreach (var item in _items)
            {
                item.State = PackageTaskState.Idle;
                item.Changed = OnChanged;
            }
        }

        /// <summary>
        /// The stored progress of that task and type, made (and stored) when there is none.
        /// </summary>
        public PackageTaskProgress Get(PackageTask task, PackageProgressType type)
        {
            if (task == null)
                throw new ArgumentNullException("task");
            PackageTaskProgress progress;
            lock (_items)
            {
                progress = _items.Find(p => p.TaskId == task.Id && p.Type == type);
                if (progress == null)
                {
                    progress = new PackageTaskProgress { TaskId = task.Id, Type = type, Changed = OnChanged };
                    _items.Add(progress);
                }
                Save();
            }
            // The task's file names and parts are fixed by now: keep them for a resumed run.
            _owner.Tasks.Save();
            return progress;
        }

        public void Remove(PackageTaskProgress progress)
        {
            if (progress == null)
                return;
            lock (_items)
            {
                if (_items.RemoveAll(p => ReferenceEquals(p, progress) || (p.TaskId == progress.TaskId && p.Type == progress.Type)) > 0)
                    Save();
            }
            progress.Changed = null;
        }

        public IEnumerator<PackageTaskProgress> GetEnumerator()
        {
            lock (_items)
                return _items.ToArray().AsEnumerable().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void OnChanged(bool force)
        {
            lock (_items)
            {
                if (force || DateTime.UtcNow - _lastSave >= TimeSpan.FromMilliseconds(200))
                    Save();
            }
        }

        internal void Save()
        {
            lock (_items)
            {
                _owner.WriteList(FileName, _items);
                _lastSave = DateTime.UtcNow;
            }
        }
    }
}
