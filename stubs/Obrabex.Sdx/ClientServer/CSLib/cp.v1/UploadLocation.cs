// Stand-in for the maker's cp.v1 UploadLocation, MultiPartUploadInfo and MultiPartCompleteInfo: where a package is uploaded and what the service acknowledges of a multipart upload.
using System;
using Obrabex.Sdx.ClientServer.CommonData;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// An upload target: the server (here a folder) and the file name templates
    /// (tokens as in Transfers.UploadTemplateExpander).
    /// </summary>
    [Serializable]
    public class UploadLocation
    {
        public ServerLocation Server { get; set; }
        public string PackageFilenameTemplate { get; set; }
        public string TempFilenameTemplate { get; set; }
        public string DownloadUrlTemplate { get; set; }
    }

    /// <summary>
    /// The service's acknowledgement of one part about to be uploaded.
    /// </summary>
    [Serializable]
    public class MultiPartUploadInfo
    {
        public string Uri { get; set; }
        public int PartIndex { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
        public string Hash { get; set; }
    }

    /// <summary>
    /// The service's acknowledgement of a completed multipart upload.
    /// </summary>
    [Serializable]
    public class MultiPartCompleteInfo
    {
        public string Uri { get; set; }
        public int PartCount { get; set; }
        public long TotalLength { get; set; }
        public DateTime CompletedUtc { get; set; }
    }
}
