// Stand-in for the maker's Obrabex.Sdx.Common.UserLoginToken: the last sign-in name and, for auto sign-in, the password protected for the current user, kept in the local store.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.Common
{
    public class UserLoginToken
    {
        private const string FileName = "logintoken.xml";
        private readonly byte[] _protectedPassword;

        /// <summary>
        /// The password is kept (protected for the current user) only when autoSignIn is set.
        /// </summary>
        public UserLoginToken(string username, Secret password, bool autoSignIn)
        {
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("Invalid username", "username");
            Username = username;
            AutoSignIn = autoSignIn && password != null;
            if (AutoSignIn)
            {
                using (Secret protectedPassword = password.Protect(SecretProtection.CurrentUser))
                    _protectedPassword = protectedPassword.DataToArray();
            }
        }

        private UserLoginToken(string username, bool autoSignIn, byte[] protectedPassword)
        {
            Username = username;
            AutoSignIn = autoSignIn;
            _protectedPassword = protectedPassword;
        }

        public string Username { get; private set; }

        public bool AutoSignIn { get; private set; }

        /// <summary>
        /// A new Secret the caller owns, or null when no password is kept.
        /// </summary>
        public Secret GetPassword()
        {
            return _protectedPassword == null ? null : Secret.FromByteArray(_protectedPassword, SecretProtection.CurrentUser);
        }

        private static string FilePath
        {
            get { return Path.Combine(LocalStore.Folder, FileName); }
        }

        /// <summary>
        /// Writes the token to the local store, replacing the previous one.
        /// </summary>
        public void Save()
        {
            XElement root = new XElement("UserLoginToken",
                new XElement("Username", Username),
                new XElement("AutoSignIn", AutoSignIn));
            if (_protectedPassword != null)
                root.Add(new XElement("Password", Convert.ToBase64String(_protectedPassword)));
            string path = FilePath;
            string temp = path + ".tmp";
            new XDocument(root).Save(temp);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }

        /// <summary>
        /// The saved token, or null when there is none or it cannot be read.
        /// </summary>
        public static UserLoginToken Load()
        {
            string path = FilePath;
            if (!File.Exists(path))
                return null;
            try
            {
                XElement root = XDocument.Load(path).Root;
                string username = (string)root.Element("Username");
                if (string.IsNullOrEmpty(username))
                    return null;
                string password = (string)root.Element("Password");
                byte[] protectedPassword = string.IsNullOrEmpty(password) ? null : Convert.FromBase64String(password);
                bool autoSignIn = ((bool?)root.Element("AutoSignIn") ?? false) && protectedPassword != null;
                return new UserLoginToken(username, autoSignIn, protectedPassword);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[UserLoginToken] cannot read " + path + ": " + ex.Message);
                return null;
            }
        }
    }
}
