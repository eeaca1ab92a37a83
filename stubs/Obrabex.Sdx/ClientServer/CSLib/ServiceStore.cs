// Stand-in helper (no maker's type): the service played by a folder (service.xml, accounts/, policies/, media/, uploads/) that the CSLib stand-ins read and write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    /// <summary>
    /// An account as the service keeps it in accounts/&lt;user&gt;.xml.
    /// </summary>
    internal class ServiceAccount
    {
        public string FilePath;
        public UserAccountInfo Info;
        public string Password;
        public int PendingRequestCount;
        public string Plan;
        public byte[] EncryptedEntropy;
    }

    internal static class ServiceStore
    {
        static readonly object FileLock = new object();

        /// <summary>
        /// OBRABEX_SERVICE when set, else &lt;base directory&gt;/service; read on every call.
        /// </summary>
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("OBRABEX_SERVICE");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service");
                return Path.GetFullPath(folder);
            }
        }

        /// <summary>
        /// Throws WebException (ConnectFailure) when the service folder does not exist.
        /// </summary>
        public static void EnsureReachable()
        {
            string folder = Folder;
            if (!Directory.Exists(folder))
                throw new WebException("Unable to connect to the service at " + folder, WebExceptionStatus.ConnectFailure);
        }

        public static string ServiceName
        {
            get
            {
                EnsureReachable();
                return AuthServerProfile.Current.AuthenticationServer;
            }
        }

        public static MediaInfo LoadMedia(Guid mediaGuid)
        {
            EnsureReachable();
            string path = MediaPath(mediaGuid);
            lock (FileLock)
            {
                if (!File.Exists(path))
                    return null;
                using (var stream = File.OpenRead(path))
                    return (MediaInfo)new XmlSerializer(typeof(MediaInfo)).Deserialize(stream);
            }
        }

        public static void SaveMedia(MediaInfo info)
        {
            EnsureReachable();
            string path = MediaPath(info.Id.MediaGuid);
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                using (var stream = File.Create(temp))
                    new XmlSerializer(typeof(MediaInfo)).Serialize(stream, info);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// Every registered media record.
        /// </summary>
        public static List<MediaInfo> LoadAllMedia()
        {
            EnsureReachable();
            var list = new List<MediaInfo>();
            string folder = Path.Combine(Folder, "media");
            if (!Directory.Exists(folder))
                return list;
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                Guid id;
                if (Guid.TryParse(Path.GetFileNameWithoutExtension(file), out id))
                {
                    var info = LoadMedia(id);
                    if (info != null)
                        list.Add(info);
                }
            }
            return list;
        }

        /// <summary>
        /// The account whose file name or user id is userName (case-insensitive), or null.
        /// </summary>
        public static ServiceAccount LoadAccount(string userName)
        {
            return LoadAccounts().FirstOrDefault(a =>
                string.Equals(Path.GetFileNameWithoutExtension(a.FilePath), userName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.Info.UserId, userName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stores the account's encrypted entropy (base64) in its file.
        /// </summary>
        public static void SaveEncryptedEntropy(ServiceAccount account, byte[] encryptedEntropy)
        {
            EnsureReachable();
            lock (FileLock)
            {
                var doc = XDocument.Load(account.FilePath);
                doc.Root.SetElementValue("EncryptedEntropy", Convert.ToBase64String(encryptedEntropy));
                doc.Save(account.FilePath);
            }
            account.EncryptedEntropy = encryptedEntropy;
        }

        /// <summary>
        /// The policies in policies/&lt;TypeName&gt;.xml, encoded as their XML text.
        /// </summary>
        public static List<EncodedPolicy> LoadPolicies()
        {
            EnsureReachable();
            var list = new List<EncodedPolicy>();
            string folder = Path.Combine(Folder, "policies");
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                    list.Add(new EncodedPolicy { PolicyType = Path.GetFileNameWithoutExtension(file), Data = File.ReadAllText(file) });
            }
            return list;
        }

        static IEnumerable<ServiceAccount> LoadAccounts()
        {
            EnsureReachable();
            string folder = Path.Combine(Folder, "accounts");
            if (!Directory.Exists(folder))
                yield break;
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                XElement root;
                lock (FileLock)
                    root = XDocument.Load(file).Root;
                yield return ReadAccount(file, root);
            }
        }

        static ServiceAccount ReadAccount(string file, XElement root)
        {
            Func<string, string> value = name => (string)root.Element(name);
            Guid org;
            int pending;
            string entropy = value("EncryptedEntropy");
            return new ServiceAccount
            {
                FilePath = file,
                Password = value("Password") ?? string.Empty,
                PendingRequestCount = int.TryParse(value("PendingRequestCount"), out pending) ? pending : 0,
                Plan = value("Plan"),
                EncryptedEntropy = string.IsNullOrWhiteSpace(entropy) ? null : Convert.FromBase64String(entropy.Trim()),
                Info = new UserAccountInfo
                {
                    UserId = value("UserId") ?? Path.GetFileNameWithoutExtension(file),
                    DisplayName = value("DisplayName"),
                    UserPrincipalName = value("UserPrincipalName"),
                    OrganizationId = Guid.TryParse(value("OrganizationId"), out org) ? org : Guid.Empty,
                    Roles = root.Elements("Roles").Elements("Role").Select(r => r.Value.Trim()).ToArray()
                }
            };
        }

        static string MediaPath(Guid mediaGuid)
        {
            return Path.Combine(Folder, "media", mediaGuid.ToString("D") + ".xml");
        }
    }
}
