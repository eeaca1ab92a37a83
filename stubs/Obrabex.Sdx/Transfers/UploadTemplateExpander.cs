// Stand-in for the maker's Transfers UploadTemplateExpander, UploadFilenames and UploadPartCache: upload file names from templates, and what a task keeps of them between runs.
using System;
using System.Collections.Generic;
using System.Text;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.Transfers
{
    [Serializable]
    public class UploadFilenames
    {
        public string Filename { get; set; }
        public string TempFilename { get; set; }
    }

    [Serializable]
    public class UploadPartCache
    {
        public List<UploadPart> Parts { get; set; }
    }

    /// <summary>
    /// Expands {MediaId}, {MediaLabel}, {SwitchId}, {UserId} and {Date} (UTC, yyyy-MM-dd).
    /// </summary>
    public class UploadTemplateExpander
    {
        public Guid MediaId { get; set; }
        public string MediaLabel { get; set; }
        public string SwitchId { get; set; }
        public string UserId { get; set; }

        /// <summary>
        /// The template with its tokens replaced; with sanitizeForFileName the values have the
        /// characters not allowed in file names replaced by '_'.
        /// </summary>
        public string ExpandTemplate(string template, bool sanitizeForFileName)
        {
            if (template == null)
                return null;
            Func<string, string> v = s => sanitizeForFileName ? Sanitize(s ?? string.Empty) : (s ?? string.Empty);
            return template
                .Replace("{MediaId}", v(MediaId.ToString("D")))
                .Replace("{MediaLabel}", v(MediaLabel))
                .Replace("{SwitchId}", v(SwitchId))
                .Replace("{UserId}", v(UserId))
                .Replace("{Date}", v(DateTime.UtcNow.ToString("yyyy-MM-dd")));
        }

        /// <summary>
        /// DownloadUrlTemplate expanded, else the server's absolute URI combined with the expanded
        /// package file name.
        /// </summary>
        public string GetDownloadUrl(UploadLocation location)
        {
            if (location == null)
                throw new ArgumentNullException("location");
            if (!string.IsNullOrEmpty(location.DownloadUrlTemplate))
                return ExpandTemplate(location.DownloadUrlTemplate, false);
            var uri = location.Server == null ? null : location.Server.Uri;
            return CombineUrl(uri != null ? uri.AbsoluteUri : null, ExpandTemplate(location.PackageFilenameTemplate, true));
        }

        /// <summary>
        /// baseUrl and relative joined with exactly one '/'.
        /// </summary>
        public static string CombineUrl(string baseUrl, string relative)
        {
            if (string.IsNullOrEmpty(baseUrl))
                return relative;
            if (string.IsNullOrEmpty(relative))
                return baseUrl;
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }

        static string Sanitize(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
                sb.Append(c < 32 || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
            return sb.ToString();
        }
    }
}
