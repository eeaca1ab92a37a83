// Stand-in for the maker's Obrabex.Sdx.Project.ProjectFactory: reads package headers and makes new projects.
using System;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.Project
{
    public static class ProjectFactory
    {
        /// <summary>Reads the header of a package file; ContainerCorruptedException when it is not a package.</summary>
        public static MountRequest GetMountRequest(string path)
        {
            return PackageHeader.Read(path).ToMountRequest(path);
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
