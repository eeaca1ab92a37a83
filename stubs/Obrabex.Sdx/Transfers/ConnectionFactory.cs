// Stand-in for the maker's Transfers upload engine (ConnectionFactory, FolderConnection, TransferInfo, ITransferProgress, State, TransferException and the multipart event args): copies a package into an upload folder in parts, with progress, cancel and resume.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.Transfers
{
    public enum State
    {
        Starting,
        Progress,
        Completed
    }

    /// <summary>
    /// Told of each step of a transfer; returning true cancels it (OperationCanceledException).
    /// </summary>
    public interface ITransferProgress
    {
        bool ShouldCancel(State currentState, long totalSize, long done, long offset, int partIndex);
    }

    [Serializable]
    public class TransferException : Exception
    {
        public TransferException(string message) : base(message)
        {
        }

        public TransferException(string message, Exception inner) : base(message, inner)
        {
        }

        protected TransferException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Raised before a part is uploaded; the handler sets Info to the service's acknowledgement.
    /// </summary>
    public class GetMultiPartInfoEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public int PartIndex { get; set; }
        public UploadPart Part { get; set; }
        public MultiPartUploadInfo Info { get; set; }
    }

    /// <summary>
    /// Raised after the last part; the handler sets Info to the service's acknowledgement.
    /// </summary>
    public class CompleteMultiPartEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public List<UploadPart> Parts { get; set; }
        public MultiPartCompleteInfo Info { get; set; }
    }

    /// <summary>
    /// One transfer: the source stream, its parts (null: no multipart), where to resume, the names
    /// to write and the expected whole-file SHA-1 (hex).
    /// </summary>
    public class TransferInfo
    {
        public TransferInfo(List<UploadPart> parts, Stream stream, long offset)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            Parts = parts;
            Stream = stream;
            Offset = offset;
        }

        public List<UploadPart> Parts { get; private set; }
        public Stream Stream { get; private set; }
        public long Offset { get; private set; }
        public string UploadFilename { get; set; }
        public string TempFilename { get; set; }
        public bool UploadLocationConfirmed { get; set; }
        public string HashInfo { get; set; }
    }

    public static class ConnectionFactory
    {
        /// <summary>
        /// A connection to the location's server; only folders (file URIs or paths) are served.
        /// </summary>
        public static FolderConnection Create(UploadLocation location)
        {
            if (location == null || location.Server == null || location.Server.Uri == null)
                throw new ArgumentException("The upload location has no server", "location");
            if (!location.Server.Uri.IsFile)
                throw new NotSupportedException("Only folder upload locations are supported: " + location.Server.UriString);
            return new FolderConnection(location.Server);
        }
    }

    /// <summary>
    /// Uploads into a folder: writes the temp file (or the upload file) in 64 KiB chunks, then
    /// renames it. OBRABEX_TRANSFER_DELAY_MS, when set, sleeps that long after each chunk.
    /// </summary>
    public class FolderConnection
    {
        const int ChunkSize = 64 * 1024;
        readonly ServerLocation _server;

        internal FolderConnection(ServerLocation server)
        {
            _server = server;
        }

        public event EventHandler<GetMultiPartInfoEventArgs> GetPartInfo;
        public event EventHandler<CompleteMultiPartEventArgs> CompleteMultiPart;

        /// <summary>A transfer continues an existing temp file from TransferInfo's offset.</summary>
        public bool SupportResume
        {
            get { return true; }
        }

        /// <summary>
        /// WebException (ConnectFailure) when the folder is missing, AuthenticationException when the
        /// server requires other credentials, TransferException when a hash does not match,
        /// OperationCanceledException when progress asks to cancel.
        /// </summary>
        public void Upload(TransferInfo info, ITransferProgress progress)
        {
            if (info == null)
                throw new ArgumentNullException("info");
            if (string.IsNullOrEmpty(info.UploadFilename))
                throw new ArgumentException("No upload file name", "info");
            string folder = _server.Uri.LocalPath;
            if (!Directory.Exists(folder))
                throw new WebException("Unable to connect to the upload server " + _server.UriString, WebExceptionStatus.ConnectFailure);
            CheckCredentials();

            string target = Path.Combine(folder, info.UploadFilename);
            string temp = Path.Combine(folder, string.IsNullOrEmpty(info.TempFilename) ? info.UploadFilename : info.TempFilename);
            string uri = UploadTemplateExpander.CombineUrl(_server.Uri.AbsoluteUri, Uri.EscapeDataString(info.UploadFilename));
            long total = info.Stream.Length;
            long start = File.Exists(temp) ? Math.Max(0, Math.Min(info.Offset, Math.Min(new FileInfo(temp).Length, total))) : 0;
            int delay;
            int.TryParse(Environment.GetEnvironmentVariable("OBRABEX_TRANSFER_DELAY_MS"), out delay);
            int partIndex = 0;

            Report(progress, State.Starting, total, start, start, 0);
            try
            {
                Write(info, progress, temp, start, total, uri, delay, ref partIndex);
            }
            catch (TransferException)
            {
                File.Delete(temp);
                throw;
            }
            if (info.Parts != null)
                CompleteMultiPart?.Invoke(this, new CompleteMultiPartEventArgs { Uri = uri, Parts = info.Parts });
            if (!string.IsNullOrEmpty(info.HashInfo))
            {
                string hash;
                using (var sha = SHA1.Create())
                using (var written = File.OpenRead(temp))
                    hash = MediaContents.ToHex(sha.ComputeHash(written));
                if (!string.Equals(hash, info.HashInfo, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    throw new TransferException("The uploaded file does not match the package hash");
                }
            }
            if (!string.Equals(temp, target, StringComparison.Ordinal))
            {
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(temp, target);
            }
            if (progress != null)
                progress.ShouldCancel(State.Completed, total, total, start, partIndex);
        }

        /// <summary>
        /// Writes the parts from start on into temp; checks each part's SHA-1 when it has one.
        /// </summary>
        void Write(TransferInfo info, ITransferProgress progress, string temp, long start, long total, string uri, int delay, ref int partIndex)
        {
            var source = info.Stream;
            var parts = info.Parts ?? new List<UploadPart> { new UploadPart { Index = 0, Offset = 0, Length = total } };
            using (var output = new FileStream(temp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                output.SetLength(start);
                output.Position = start;
                var buffer = new byte[ChunkSize];
                foreach (var part in parts)
                {
                    partIndex = part.Index;
                    long end = part.Offset + part.Length;
                    if (end <= start && part.Length > 0)
                        continue;
                    if (info.Parts != null)
                        GetPartInfo?.Invoke(this, new GetMultiPartInfoEventArgs { Uri = uri, PartIndex = part.Index, Part = part });
                    // The whole part is read (and hashed); only what lies past the resume point is written.
                    using (var sha = SHA1.Create())
                    {
                        source.Position = part.Offset;
                        long pos = part.Offset;
                        while (pos < end)
                        {
                            int read = source.Read(buffer, 0, (int)Math.Min(ChunkSize, end - pos));
                            if (read <= 0)
                                throw new TransferException("The source ended before part " + part.Index + " was complete");
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            long skip = Math.Max(0, Math.Min(read, start - pos));
                            pos += read;
                            if (skip < read)
                            {
                                output.Write(buffer, (int)skip, read - (int)skip);
                                output.Flush();
                                if (delay > 0)
                                    Thread.Sleep(delay);
                                Report(progress, State.Progress, total, pos, start, part.Index);
                            }
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        if (!string.IsNullOrEmpty(part.Hash) && !string.Equals(part.Hash, MediaContents.ToHex(sha.Hash), StringComparison.OrdinalIgnoreCase))
                            throw new TransferException("Part " + part.Index + " does not match its hash: the source changed");
                    }
                }
            }
        }

        void CheckCredentials()
        {
            if (string.IsNullOrEmpty(_server.RequiredUserName))
                return;
            var creds = _server.Credentials;
            if (creds == null || creds.Password == null
                || !string.Equals(creds.UserName, _server.RequiredUserName, StringComparison.OrdinalIgnoreCase)
                || creds.Password.ToUnsecureString() != (_server.RequiredPassword ?? string.Empty))
                throw new AuthenticationException("The upload server " + _server.UriString + " did not accept the credentials");
        }

        static void Report(ITransferProgress progress, State state, long total, long done, long offset, int partIndex)
        {
            if (progress != null && progress.ShouldCancel(state, total, done, offset, partIndex))
                throw new OperationCanceledException("The transfer was cancelled");
        }
    }
}
