// Stand-in for the maker's Obrabex.Sdx.EsiLibrary.UsersCache: a user's local state (queued tasks, their progress, the cached session for offline sign-in) under <LocalStore.Folder>/users/<user>/.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// tasks.dat and progress.dat are encrypted with a key from the user's entropy; session.dat with
    /// a key from the user name and password.
    /// </summary>
    public class UsersCache : IDisposable
    {
        readonly object _lock = new object();
        Secret _entropy;

        public UsersCache(string username, Secret entropy)
        {
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("Invalid username", "username");
            if (entropy == null)
                throw new ArgumentNullException("entropy");
            _entropy = entropy.Copy();
            Folder = FolderFor(username);
            Directory.CreateDirectory(Folder);
            Tasks = new PackageTaskCollection(this);
            TaskProgress = new PackageTaskProgressCollection(this);
        }

        /// <summary>The user's queued package tasks (saved on every change).</summary>
        public PackageTaskCollection Tasks { get; private set; }

        /// <summary>The saved transfer progress of the tasks.</summary>
        public PackageTaskProgressCollection TaskProgress { get; private set; }

        internal string Folder { get; private set; }

        /// <summary>A copy of the entropy the cache is keyed with.</summary>
        internal Secret Entropy
        {
            get { lock (_lock) return _entropy.Copy(); }
        }

        /// <summary>
        /// Re-keys the stored tasks and progress with the new entropy.
        /// </summary>
        public void ChangeEntropy(Secret newEntropy)
        {
            if (newEntropy == null)
                throw new ArgumentNullException("newEntropy");
            lock (_lock)
            {
                var old = _entropy;
                _entropy = newEntropy.Copy();
                old.Dispose();
            }
            Save();
        }

        internal void Save()
        {
            Tasks.Save();
            TaskProgress.Save();
        }

        public void Dispose()
        {
            lock (_lock)
                _entropy.Dispose();
        }

        /// <summary>
        /// The decrypted contents of a cache file, or null when missing or not opened by the entropy.
        /// </summary>
        internal byte[] ReadProtected(string name)
        {
            string path = Path.Combine(Folder, name);
            if (!File.Exists(path))
                return null;
            byte[] key;
            lock (_lock)
                key = _entropy.DataToArray();
            var data = LocalCrypto.Unprotect(File.ReadAllBytes(path), key);
            if (data == null)
                Trace.WriteLine("[UsersCache] " + path + " does not open with the user's entropy; ignored");
            return data;
        }

        /// <summary>
        /// The list stored in a cache file; empty when missing or unreadable.
        /// </summary>
        internal List<T> ReadList<T>(string name)
        {
            var data = ReadProtected(name);
            if (data != null)
            {
                try
                {
                    using (var stream = new MemoryStream(data))
                        return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(stream);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[UsersCache] " + name + " not readable: " + ex.Message);
                }
            }
            return new List<T>();
        }

        /// <summary>
        /// Stores the list in a cache file; a failure is only traced.
        /// </summary>
        internal void WriteList<T>(string name, List<T> items)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    new XmlSerializer(typeof(List<T>)).Serialize(stream, items);
                    WriteProtected(name, stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[UsersCache] saving " + name + " failed: " + ex.Message);
            }
        }

        internal void WriteProtected(string name, byte[] data)
        {
            byte[] key;
            lock (_lock)
                key = _entropy.DataToArray();
            WriteFile(Path.Combine(Folder, name), LocalCrypto.Protect(data, key));
        }

        /// <summary>
        /// &lt;LocalStore.Folder&gt;/users/&lt;lower-cased user name&gt;.
        /// </summary>
        internal static string FolderFor(string username)
        {
            var name = username.ToLowerInvariant().ToCharArray();
            var invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < name.Length; i++)
            {
                if (Array.IndexOf(invalid, name[i]) >= 0 || name[i] == '\\' || name[i] == ':')
                    name[i] = '_';
            }
            return Path.Combine(LocalStore.Folder, "users", new string(name));
        }

        /// <summary>
        /// The cached session of the user (ConnectionType Offline, with the cached account, policies
        /// and entropy), or null when there is none or the password does not open it.
        /// </summary>
        public static UserSession LoadCachedSession(string username, Secret password)
        {
            if (string.IsNullOrEmpty(username) || password == null)
                return null;
            string path = Path.Combine(FolderFor(username), "session.dat");
            if (!File.Exists(path))
                return null;
            try
            {
                var data = LocalCrypto.Unprotect(File.ReadAllBytes(path), PasswordKey(username, password));
                if (data == null)
                {
                    Trace.WriteLine("[UsersCache::LoadCachedSession] the password does not open the cached session");
                    return null;
                }
                CachedSession cached;
                using (var stream = new MemoryStream(data))
                    cached = (CachedSession)new BinaryFormatter().Deserialize(stream);
                return new UserSession
                {
                    UserAccountInformation = cached.Account,
                    Policies = cached.Policies ?? new PolicySet(),
                    EncryptedEntropy = cached.EncryptedEntropy,
                    BillingInfo = cached.Billing,
                    PendingRequestCount = cached.PendingRequestCount,
                    ConnectionType = ConnectionType.Offline
                };
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[UsersCache::LoadCachedSession] " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Saves the session's account, policies, entropy, billing and pending count for offline sign-in.
        /// </summary>
        public static void SaveCachedSession(UserSession session, string username, Secret password)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(username) || password == null || session.UserAccountInformation == null)
                return;
            var cached = new CachedSession
            {
                Account = session.UserAccountInformation,
                Policies = session.Policies,
                EncryptedEntropy = session.EncryptedEntropy,
                Billing = session.BillingInfo,
                PendingRequestCount = session.PendingRequestCount,
                SavedUtc = DateTime.UtcNow
            };
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, cached);
                string folder = FolderFor(username);
                Directory.CreateDirectory(folder);
                WriteFile(Path.Combine(folder, "session.dat"), LocalCrypto.Protect(stream.ToArray(), PasswordKey(username, password)));
            }
        }

        static byte[] PasswordKey(string username, Secret password)
        {
            byte[] pw = password.DataToArray();
            try
            {
                return LocalCrypto.PasswordKey(username, pw);
            }
            finally
            {
                Array.Clear(pw, 0, pw.Length);
            }
        }

        internal static void WriteFile(string path, byte[] data)
        {
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }

        [Serializable]
        class CachedSession
        {
            public UserAccountInfo Account;
            public PolicySet Policies;
            public byte[] EncryptedEntropy;
            public BillingInfo Billing;
            public int PendingRequestCount;
            public DateTime SavedUtc;
        }
    }
}
