// Stand-in for the maker's Obrabex.Sdx.Project.ProjectFactory: reads package headers and makes new projects.
using System;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.Project
{
    public static class ProjectFactory
    {
        /// <summary>
        /// Reads the header of a package file. A file that is not a package gives a request with only
        /// its path: opening it then reports the ContainerCorruptedException.
        /// </summary>
        public static MountRequest GetMountRequest(string path)
        {
            try
            {
                return PackageHeader.Read(path).ToMountRequest(path);
            }
            catch (Obrabex.Sdx.Container.ContainerCorruptedException)
            {
                return new MountRequest { FilePath = path };
            }
        }

        /// <summary>A new, empty project owned by the account, with a fresh media id and label.</summary>
        public static SDXProject GetNewProject(UserAccountInfo account)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }
            var guid = Guid.NewGuid();
            var info = new MediaInfo();
            info.Id = new MediaId
            {
                MediaGuid = guid,
                OrganizationId = account.OrganizationId,
                ServerName = AuthServerProfile.Current?.AuthenticationServer
            };
            info.Contents.MediaLabel = "PKG-" + guid.ToString("N").Substring(0, 6).ToUpperInvariant();
            info.Properties.OwnerUserId = account.UserId;
            info.Properties.OwnerDisplayName = account.DisplayName;
            info.Properties.OwnerPrincipalName = account.UserPrincipalName;
            info.Properties.CreatedUtc = DateTime.UtcNow;
            return new SDXProject(info);
        }
    }
}
