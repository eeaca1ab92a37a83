// Stand-in for the maker's Obrabex.Sdx.Common PackageTask, UploadInfo, TaskStatus, StatusCode and StatusSubCode: a queued package upload/registration and its status.
using System;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Transfers;

namespace Obrabex.Sdx.Common
{
    public enum StatusCode
    {
        Pending,
        Retry,
        UploadProcessing,
        RegistrationProcessing,
        Completed,
        Removed
    }

    public enum StatusSubCode
    {
        None,
        Pending,
        ResumingAfterRestart,
        Retrying,
        Failed,
        Paused,
        Cancelled,
        Interrupted
    }

    [Serializable]
    public class TaskStatus
    {
        public TaskStatus()
        {
        }

        public TaskStatus(StatusCode code, StatusSubCode subCode)
        {
            Code = code;
            SubCode = subCode;
        }

        public StatusCode Code { get; set; }
        public StatusSubCode SubCode { get; set; }
        public string ErrorMessage { get; set; }

        // Each static returns a new instance, so callers may change what they get.
        public static TaskStatus UploadPending
        {
            get { return new TaskStatus(StatusCode.UploadProcessing, StatusSubCode.Pending); }
        }

        public static TaskStatus UploadProcessing
        {
            get { return new TaskStatus(StatusCode.UploadProcessing, StatusSubCode.None); }
        }

        public static TaskStatus RegistrationPending
        {
            get { return new TaskStatus(StatusCode.RegistrationProcessing, StatusSubCode.Pending); }
        }

        public static TaskStatus RegistrationProcessing
        {
            get { return new TaskStatus(StatusCode.RegistrationProcessing, StatusSubCode.None); }
        }

        public static TaskStatus Complete
        {
            get { return new TaskStatus(StatusCode.Completed, StatusSubCode.None); }
        }

        public static TaskStatus Removed
        {
            get { return new TaskStatus(StatusCode.Removed, StatusSubCode.None); }
        }

        public override string ToString()
        {
            return Code + "/" + SubCode + (string.IsNullOrEmpty(ErrorMessage) ? string.Empty : ": " + ErrorMessage);
        }
    }

    /// <summary>
    /// Where and how a package file is uploaded.
    /// </summary>
    [Serializable]
    public class UploadInfo
    {
        public string SourceFile { get; set; }
        public UploadLocation Location { get; set; }
        public DataExchangeMechanism DataExchangeMechanism { get; set; }
    }

    [Serializable]
    public class PackageTask
    {
        public PackageTask()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }
        public MediaInfo MediaInfo { get; set; }
        public TaskStatus Status { get; set; }
        public UploadInfo UploadInfo { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        public int AttemptNo { get; set; }
        public UploadFilenames Filenames { get; set; }
        public UploadPartCache Parts { get; set; }

        /// <summary>
        /// True when the task is paused, cancelled or removed.
        /// </summary>
        public bool PendingCancellation
        {
            get
            {
                return Status != null
                    && (Status.SubCode == StatusSubCode.Paused || Status.SubCode == StatusSubCode.Cancelled
                        || Status.Code == StatusCode.Removed);
            }
        }

        /// <summary>
        /// Clears the sub-code and the attempts, keeping the status code.
        /// </summary>
        public void Reset()
        {
            if (Status != null)
                Status = new TaskStatus(Status.Code, StatusSubCode.None);
            AttemptNo = 0;
            LastAttemptUtc = null;
        }
    }
}
