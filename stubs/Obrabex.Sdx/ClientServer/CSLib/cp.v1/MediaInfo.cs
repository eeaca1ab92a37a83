// Stand-in for the maker's cp.v1 media record types (MediaId, MediaInfo, MediaContents, MediaProperties, HashInfo, UploadPart, RecipientInfo, MediaRecipients, MediaInfoComponents): a package as the service registers it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// Header: id and properties only. ProtectedMedia: the whole record.
    /// </summary>
    public enum MediaInfoComponents
    {
        Header,
        ProtectedMedia
    }

    [Serializable]
    public class MediaId
    {
        public Guid MediaGuid { get; set; }
        public Guid OrganizationId { get; set; }
        public string ServerName { get; set; }

        public override string ToString()
        {
            return MediaGuid + "@" + ServerName;
        }
    }

    /// <summary>
    /// A package record: id, contents (label, hashes, upload) and properties (recipients, dates, owner).
    /// </summary>
    [Serializable]
    public class MediaInfo
    {
        public MediaInfo()
        {
            Id = new MediaId();
            Contents = new MediaContents();
            Properties = new MediaProperties();
        }

        public MediaId Id { get; set; }
        public MediaContents Contents { get; set; }
        public MediaProperties Properties { get; set; }
    }

    [Serializable]
    public class HashInfo
    {
        public DEMHashAlgorithms Algorithm { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// One part of a multipart upload: its byte range in the file and its hash (hex, may be null).
    /// </summary>
    [Serializable]
    public class UploadPart
    {
        public int Index { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
        public string Hash { get; set; }
    }

    [Serializable]
    public class MediaContents
    {
        public string MediaLabel { get; set; }
        public long? UploadPartSize { get; set; }
        public HashInfo[] HashInfo { get; set; }
        public string UploadUrl { get; set; }

        /// <summary>
        /// Splits the stream into parts of partSize bytes (one part when null), hashes each part with
        /// SHA-1 when algs has Sha1, and sets HashInfo to the whole stream's hashes (Sha1 / Sha256).
        /// Reads from the current position to the end.
        /// </summary>
        public List<UploadPart> CalculateHashesAndUploadParts(Stream s, DEMHashAlgorithms algs, long? partSize, object progress)
        {
            if (s == null)
                throw new ArgumentNullException("s");
            if (partSize.HasValue && partSize.Value <= 0)
                throw new ArgumentOutOfRangeException("partSize");
            bool sha1 = (algs & DEMHashAlgorithms.Sha1) != 0;
            var parts = new List<UploadPart>();
            var whole1 = sha1 ? SHA1.Create() : null;
            var whole256 = (algs & DEMHashAlgorithms.Sha256) != 0 ? SHA256.Create() : null;
            var buffer = new byte[64 * 1024];
            long offset = 0;
            try
            {
                do
                {
                    long size = partSize ?? long.MaxValue;
                    var part = new UploadPart { Index = parts.Count, Offset = offset };
                    using (var partHash = sha1 ? SHA1.Create() : null)
                    {
                        int read;
                        while (part.Length < size
                            && (read = s.Read(buffer, 0, (int)Math.Min(buffer.Length, size - part.Length))) > 0)
                        {
                            partHash?.TransformBlock(buffer, 0, read, null, 0);
                            whole1?.TransformBlock(buffer, 0, read, null, 0);
                            whole256?.TransformBlock(buffer, 0, read, null, 0);
                            part.Length += read;
                        }
                        if (part.Length == 0 && parts.Count > 0)
                            break;
                        if (partHash != null)
                        {
                            partHash.TransformFinalBlock(buffer, 0, 0);
                            part.Hash = ToHex(partHash.Hash);
                        }
                    }
                    parts.Add(part);
                    offset += part.Length;
                }
                while (partSize.HasValue && parts[parts.Count - 1].Length == partSize.Value);

                var hashes = new List<HashInfo>();
                if (whole1 != null)
                {
                    whole1.TransformFinalBlock(buffer, 0, 0);
                    hashes.Add(new HashInfo { Algorithm = DEMHashAlgorithms.Sha1, Value = ToHex(whole1.Hash) });
                }
                if (whole256 != null)
                {
                    whole256.TransformFinalBlock(buffer, 0, 0);
                    hashes.Add(new HashInfo { Algorithm = DEMHashAlgorithms.Sha256, Value = ToHex(whole256.Hash) });
                }
                HashInfo = hashes.Count > 0 ? hashes.ToArray() : null;
            }
            finally
            {
                whole1?.Dispose();
                whole256?.Dispose();
            }
            return parts;
        }

        internal static string ToHex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    [Serializable]
    public class MediaProperties
    {
        public string Description { get; set; }
        public string[] Tags { get; set; }
        public MediaRecipients Recipients { get; set; }
        public DateTime? NotBeforeUtc { get; set; }
        public DateTime? NotAfterUtc { get; set; }
        public string SecurityLabelId { get; set; }
        public string SecurityLabelName { get; set; }
        public string DownloadUrl { get; set; }
        public string OwnerUserId { get; set; }
        public string OwnerDisplayName { get; set; }
        public string OwnerPrincipalName { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DataExchangeMechanism DemMechanism { get; set; }
    }

    /// <summary>
    /// A recipient: Filter is the e-mail address (compared case-insensitively with principal names).
    /// </summary>
    [Serializable]
    public class RecipientInfo
    {
        public string Filter { get; set; }
        public string DisplayName { get; set; }
    }

    [Serializable]
    public class MediaRecipients : List<RecipientInfo>
    {
    }
}
