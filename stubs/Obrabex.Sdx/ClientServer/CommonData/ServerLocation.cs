// Stand-in for the maker's CommonData ServerLocation, SdxAuthenticationType and SdxNetworkCredential: an upload server (here a folder) and the credentials it asks for.
using System;
using System.IO;
using System.Xml.Serialization;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    [Flags]
    public enum SdxAuthenticationType
    {
        None = 0,
        Ntlm = 1,
        ButForceNew = 2,
        PromptForCredentials = 4
    }

    /// <summary>
    /// An upload server. UriString is an absolute URI, an absolute path, or a path relative to the
    /// service folder. RequiredUserName/RequiredPassword, when set, are the credentials it accepts.
    /// </summary>
    [Serializable]
    public class ServerLocation
    {
        public string UriString { get; set; }
        public SdxAuthenticationType AuthenticationType { get; set; }
        public SdxNetworkCredential Credentials { get; set; }
        public string RequiredUserName { get; set; }
        public string RequiredPassword { get; set; }

        /// <summary>
        /// UriString as an absolute URI; relative paths are resolved against the service folder.
        /// </summary>
        [XmlIgnore]
        public Uri Uri
        {
            get
            {
                if (string.IsNullOrEmpty(UriString))
                    return null;
                Uri uri;
                if (Uri.TryCreate(UriString, UriKind.Absolute, out uri))
                    return uri;
                return new Uri(Path.GetFullPath(Path.Combine(ServiceStore.Folder, UriString)));
            }
        }

        public override string ToString()
        {
            return UriString;
        }
    }

    /// <summary>
    /// Credentials for an upload server. The password is never serialized.
    /// </summary>
    [Serializable]
    public class SdxNetworkCredential
    {
        [NonSerialized]
        Secret _password;

        public string UserName { get; set; }
        public string Domain { get; set; }
        public SdxAuthenticationType AuthenticationType { get; set; }

        [XmlIgnore]
        public Secret Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// True when the credentials ask for a prompt and no password is known.
        /// </summary>
        public bool ShouldPromptForCredentials
        {
            get { return (AuthenticationType & SdxAuthenticationType.PromptForCredentials) != 0 && Password == null; }
        }
    }
}
