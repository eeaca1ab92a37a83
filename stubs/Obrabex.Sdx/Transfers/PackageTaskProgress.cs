// Stand-in for the maker's Transfers PackageTaskProgress, PackageTaskState and PackageProgressType: the saved progress of a task's transfer.
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.Transfers
{
    public enum PackageTaskState
    {
        Idle,
        InProgress
    }

    public enum PackageProgressType
    {
        UploadProgress
    }

    /// <summary>
    /// DoneBytes is where a resumed transfer continues. Changes are saved by the user cache that
    /// handed the object out.
    /// </summary>
    [Serializable]
    public class PackageTaskProgress
    {
        PackageTaskState _state;

        [NonSerialized]
        internal Action<bool> Changed;

        public Guid TaskId { get; set; }
        public PackageProgressType Type { get; set; }
        public long? DoneBytes { get; set; }
        public long TotalBytes { get; set; }

        /// <summary>Bytes per second of the last update (0 before any).</summary>
        public double BytesPerSecond { get; set; }

        public PackageTaskState State
        {
            get { return _state; }
            set
            {
                _state = value;
                Changed?.Invoke(true);
            }
        }

        /// <summary>
        /// done: bytes transferred in all (offset included); offset: where this run started.
        /// </summary>
        public void Update(long total, long done, long offset, TimeSpan elapsed)
        {
            TotalBytes = total;
            DoneBytes = done;
            BytesPerSecond = elapsed.TotalSeconds > 0 ? (done - offset) / elapsed.TotalSeconds : 0;
            Changed?.Invoke(false);
        }
    }
}
