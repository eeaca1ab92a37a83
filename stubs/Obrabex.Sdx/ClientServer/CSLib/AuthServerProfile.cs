// Stand-in for the maker's Obrabex.Sdx.ClientServer.CSLib.AuthServerProfile: the authentication server's name, display name and pages, read from the service folder's service.xml.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    public class AuthServerProfile
    {
        public string AuthenticationServer { get; private set; }
        public string AuthenticationServerDisplayName { get; private set; }
        public string CreateAccountUrl { get; private set; }
        public string HelpUrl { get; private set; }

        /// <summary>
        /// Read from &lt;service&gt;/service.xml on every call. When the service cannot be read the
        /// profile's server is "unreachable" (no exception).
        /// </summary>
        public static AuthServerProfile Current
        {
            get
            {
                string folder = ServiceStore.Folder;
                try
                {
                    var root = XDocument.Load(Path.Combine(folder, "service.xml")).Root;
                    return new AuthServerProfile
                    {
                        AuthenticationServer = (string)root.Element("AuthenticationServer"),
                        AuthenticationServerDisplayName = (string)root.Element("AuthenticationServerDisplayName"),
                        CreateAccountUrl = Resolve(folder, (string)root.Element("CreateAccountUrl")),
                        HelpUrl = Resolve(folder, (string)root.Element("HelpUrl"))
                    };
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[AuthServerProfile] service profile not readable: " + ex.Message);
                    return new AuthServerProfile
                    {
                        AuthenticationServer = "unreachable",
                        AuthenticationServerDisplayName = "Service unreachable (" + folder + ")"
                    };
                }
            }
        }

        public override string ToString()
        {
            return AuthenticationServerDisplayName + " (" + AuthenticationServer + ")";
        }

        static string Resolve(string folder, string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                return uri.AbsoluteUri;
            return new Uri(Path.GetFullPath(Path.Combine(folder, url))).AbsoluteUri;
        }
    }
}
