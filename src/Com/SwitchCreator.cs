using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Controls;
using Obrabex.Sdx.ControlsLibrary;
using Obrabex.Sdx.DemLibrary;
using Obrabex.Sdx.Project;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;


namespace Obrabex.SystemTray.Com {
    /// <summary>
    /// COM entry point for the add-in. The policy and label members read SessionManager.Current
    /// without checking whether a user is signed in.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Obrabex.SwitchCreator")]
    [ComVisible(true)]
    [Guid(ComGuids.SdxCreatorClass)]
    public class SwitchCreator : MarshalByRefObject, ISwitchCreator, IDisposable {
        #region IDisposable Members

        ~SwitchCreator() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
        }

        #endregion


        /// <summary>
        /// Returns the fully qualified path to the SDXCreator executable
        /// </summary>
        /// <returns>fully qualified path to the SDXCreator executable</returns>
        public string GetApplicationPath() {
            // Resolved next to the tray executable. The process's main module is the runtime's own
            // program under Mono, so the application's base directory is used.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sdxcreator.exe");
        }

        /// <summary>
        /// Is the user signed in
        /// </summary>
        /// <returns>True is user siogned in, otherwise false</returns>
        public bool IsUserSignedIn() {
            return SessionManager.IsUserSignedIn;
        }


        /// <summary>
        /// Sign in to the service from com
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="hWnd"></param>
        /// <param name="anonymousSend"></param>
        /// <returns></returns>
        public bool SignInUser(string userId, IntPtr hWnd, bool anonymousSend) {
            return ComUiHelper.SignInUser(userId, new SdxWindowWrapper(hWnd), anonymousSend);
        }

        /// <summary>
        /// Get the String representation of the logged in user id, otherwise returns String.Empty
        /// </summary>
        public string GetSwitchUserId() {
            // Returns an empty string rather than null when nobody is signed in.
            return SessionManager.IsUserSignedIn ? SessionManager.Current.UserAccountInformation.UserPrincipalName : String.Empty;
        }

        /// <summary>
        /// Does client policy define an email DEM
        /// </summary>
        public bool HasEmailDem() {
            // Only the two e-mail DEM types count, and the first match ends the search.
            foreach (DataExchangeMechanism dem in DemPolicy.Mechanisms) {
                if (dem.Type == DEMType.ReceiveEmail || dem.Type == DEMType.SenderConfirmationEmail) {
                    return true;
                }
            }

            return false;
        }

        
        /// <summary>
        /// Is the signed in user the package owner
        /// </summary>
        public bool IsPackageOwner(string serverName, string mediaId, string organisationId) {
            if (SessionManager.IsUserSignedIn) {
                // The Guid constructor throws on a null or malformed id before the service is
                // asked.
                var id = new MediaId {
                    MediaGuid = new Guid(mediaId),
                    OrganizationId = new Guid(organisationId),
                    ServerName = serverName
                };

                // Ask the service if this is the case
                var media = SessionManager.Current.ServiceConnection.FindMedia(id, MediaInfoComponents.Header);
                // If service knows about this package then must be owner
                if (media != null) {
                    return true;
                }
            }

            // When no user is signed in the result is always false and the service is not
            // contacted.
            return false;
        }

        /// <summary>
        /// Is the signed in user the package owner
        /// </summary>
        public bool IsPackageOwner(string fileName) {
            // Reads the ids from the package file, then runs the overload above. The Guids
            // round-trip through ToString and the Guid constructor.
            MountRequest request = ProjectFactory.GetMountRequest(fileName);
            return IsPackageOwner(request.Id.ServerName, request.Id.MediaGuid.ToString(), request.Id.OrganizationId.ToString());
        }

        #region Options

        /// <summary>
        /// Get access period / dlp restrictions
        /// </summary>
        /// <returns>Restrictions in package restriction format -- SEE</returns>
        public string GetRestrictions(string previousRestrictions, IntPtr parentWnd) {
            // On cancel this returns the previous values, or "null&null&False" when the previous
            // string did not parse.
            PackageRestrictions r = ComUiHelper.GetRestrictions(previousRestrictions, new SdxWindowWrapper(parentWnd));
            return r.ToString();
        }

        /// <summary>
        /// Returns package restrictions formatted for x-restrictions email header
        ///  The result is a string with pairs separated by a semicolon e.g.
        /// notbefore="Sat, 07 Feb 2009 09:07:21 GMT";notafter="Sat, 07 Feb 2009 09:07:21 GMT"
        /// I If the value has no access restrictions then an empty string is returned
        /// 
        /// Note: this is in now way related to the .NET use of Trust and has nothing to do with 
        ///  .NET Code Access Security
        /// </summary>
        /// <returns>access restrictions in x-header format a String.Empty if the package is not restricted</returns>
        public string GetRestrictionHeader(string restrictions) {
            PackageRestrictions r;
            // Returns an empty string both for unparseable input and for parsed input that has no
            // dates.
            if (PackageRestrictions.TryParse(restrictions, out r)) {
                return r.ToXHeader();
            }

            return string.Empty;
        }

        #endregion

        #region Security Labels
        
        /// <summary>
        /// Get the number of visible security label (regional when in the client)
        /// </summary>
        /// <returns>The number of security labels in client policy or 0 if there are none</returns>
        public int GetSecurityLabelCount() {
            // Counts only labels with ShowInEmailClient. The index-based getters use the same
            // filtered order, so an index outside 0 to count minus 1 throws.
            return Labels.Length;
        }


        /// <summary>
        /// Get the client policy mandated default security label
        /// </summary>
        public string GetSecurityLabelDefaultLabelId() {
            return ClassificationPolicy.DefaultEmailLabelId;
        }
        
        public string GetSecurityLabelId(int index) {
            return Labels[index].Id;
        }


        public string GetSecurityLabelName(int index) {
            return Labels[index].Name;
        }


        public string GetSecurityLabelIcon(int index) {
            // A missing icon gives an empty string rather than null; otherwise the raw bytes are
            // returned as base64.
            if (Labels[index].Icon32 == null) {
                return string.Empty;
            }
            return Convert.ToBase64String(Labels[index].Icon32);
        }

        public string GetSecurityLabelIconSmall(int index) {
            if (Labels[index].Icon == null) {
                return string.Empty;
            }

            return Convert.ToBase64String(Labels[index].Icon);
        }


        public string GetSecurityLabelDescription(int index) {
            return Labels[index].Description;
        }

        private ClassificationPolicy ClassificationPolicy 
            => GetPolicy<ClassificationPolicy>();

        private DEMPolicy DemPolicy 
            => GetPolicy<DEMPolicy>();

        /// <summary>
        /// Rebuilt from the decoded policy on every access. A policy change between calls can shift
        /// the indices used by the getters.
        /// </summary>
        private SecurityLabel[] Labels {
            get {
                var list = new List<SecurityLabel>();
                foreach (SecurityLabel label in ClassificationPolicy.Labels) {
                    if (label.ShowInEmailClient) {
                        list.Add(label);
                    }
                }

                return list.ToArray();
            }
        }

        private T GetPolicy<T>() where T : Policy {
            PolicySet policies = SessionManager.Current.Policies;
            // Decoded from the current session's policy set on each call; nothing is cached.
            return policies.FindAndDecode<T>();
        }

        #endregion
    }
}
