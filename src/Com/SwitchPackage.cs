/*
 * Exposes a COM object that lets an external caller build, prepare, reopen and register a secure
 * package. Recipients, tags, description, restrictions and a security label are buffered in
 * fields. They are copied onto the shared SDXProject only by SetProjectProperties, called from
 * PreparePackage, or by Register, which omits the label. The project and the ActiveDemResolver are
 * each created on first use and kept for the life of the instance, so every call works on one
 * package. The header text getters throw until a create, prepare or open call has set _dem.
 * PreparePackage turns failures into a Failed result readable through GetLastError, while
 * SetSubject, CreatePackage and Register trace and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.ControlsLibrary.TaskDialog;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.DemLibrary;
using Obrabex.Sdx.Project;
using Obrabex.SystemTray.Ipc;
using Obrabex.SystemTray.PopupMenu;
using Obrabex.Sdx.Controls;

namespace Obrabex.SystemTray.Com
{
    [Guid("E2A2D6E8-4F42-4456-9200-61A41A42E017"), ProgId("Obrabex.SwitchPackage"), ComVisible(true),
     ClassInterface(ClassInterfaceType.None)]
    public class SwitchPackage : MarshalByRefObject,
                                 ISwitchPackage,
                                 IDisposable
    {
        /// <summary>
        /// Built on the first use of DemResolver from the current session's DEM and classification
        /// policies, then reused for the subject, the body and the mechanism choice.
        /// </summary>
        private ActiveDemResolver _demResolver;

        private String _description;

        /// <summary>
        /// Maps e-mail address to display name; each key later becomes a RecipientInfo Filter.
        /// </summary>
        readonly Dictionary<string, string> _recipients = new Dictionary<string, string>();

        /// <summary>
        /// Kept free of duplicates by AddTag and copied to Project.TagList as an array.
        /// </summary>
        readonly List<string> _tags = new List<string>();

        /// <summary>
        /// Filled from Project.ContainerSettings.FileName by the create path or OpenPackage;
        /// GetPackagePath and GetContainerPath both return it.
        /// </summary>
        private string _packagePath;

        /// <summary>
        /// Raw text that reaches the project only when PackageRestrictions.TryParse accepts it;
        /// otherwise the project's date limits are left untouched.
        /// </summary>
        private string _restrictions;

        /// <summary>
        /// Null until a create, prepare or open call assigns a mechanism.
        /// </summary>
        private DataExchangeMechanism _dem;

        /// <summary>
        /// Null means SetProjectProperties clears both label properties on the project.
        /// </summary>
        private SecurityLabel _securityLabel;

        /// <summary>
        /// Holds the message of the last exception caught by PreparePackage; a later successful
        /// call does not clear it.
        /// </summary>
        private string _error;

        /// <summary>
        /// Computed once by GetDemText and then returned as is, even if the project or mechanism
        /// changes afterwards.
        /// </summary>
        private DemTextParameters _demTextParameters;

        [ComVisible(false)] private SDXProject _project;

        /// <summary>
        /// Copied from Project.Id by ProcessEmailCreate or OpenPackage.
        /// </summary>
        private Guid _packageId;

        public SwitchPackage()
        {
            Trace.WriteLine("[Com::SwitchPackage] Create instance");
        }

        ~SwitchPackage()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // Runs the shared dispose path, then stops the finalizer from running it a second
            // time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds nothing to release; the finalizer and Dispose both end here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// A repeated address is ignored, so the first display name is kept; keys are compared with
        /// the dictionary's default case-sensitive comparer.
        /// </summary>
        public void AddRecipient(string emailAddress, string displayName)
        {
            if (!_recipients.ContainsKey(emailAddress))
            {
                _recipients.Add(emailAddress, displayName);
            }
        }

        /// <summary>
        /// Removing an address that is not present does nothing.
        /// </summary>
        public void RemoveRecipient(string emailAddress)
        {
            if (_recipients.ContainsKey(emailAddress))
            {
                _recipients.Remove(emailAddress);
            }
        }

        public void ClearRecipients()
        {
            _recipients.Clear();
        }

        /// <summary>
        /// Duplicate tags are ignored, matched case-sensitively.
        /// </summary>
        public void AddTag(string tag)
        {
            if (!_tags.Contains(tag))
            {
                _tags.Add(tag);
            }
        }

        public void RemoveTag(string tag)
        {
            if (_tags.Contains(tag))
            {
                _tags.Remove(tag);
            }
        }

        public void ClearTags()
        {
            _tags.Clear();
        }

        /// <summary>
        /// Goes straight to the project rather than into a buffer, so it needs a signed-in user
        /// because the project is created on first access.
        /// </summary>
        public void AddFile(string fileName)
        {
            Trace.WriteLine("[SwitchPackage::AddFile] Adding: " + fileName);
            Project.AddFile(null, fileName, null);
        }

        public void ClearFiles()
        {
            Project.Container.Clear();
        }

        /// <summary>
        /// If no node is found for fileName, nothing is removed.
        /// </summary>
        public void RemoveFile(string fileName)
        {
            INode node = Project.Files.RootNode.FindChild(fileName);
            if (node != null)
            {
                Project.Files.RootNode.DeleteChild(node.NodeId);
            }
        }

        public void SetDescription(string description)
        {
            _description = description;
        }

        /// <summary>
        /// The first call builds the resolver from session policies; any failure is traced and
        /// rethrown to the caller.
        /// </summary>
        public void SetSubject(string subject)
        {
            try
            {
                DemResolver.Subject = subject;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SetSubject failed");
                Trace.WriteLine(ex.ToString());
                throw;
            }
        }

        public void SetEmailBody(string body)
        {
            DemResolver.EmailBody = body;
        }

        /// <summary>
        /// Picks the first label in policy order whose Id ends with id, ignoring case: with labels
        /// "A-01" and "B-01", an id of "01" selects "A-01". If no label matches, the stored label
        /// becomes null.
        /// </summary>
        public void SetSecurityLabel(string id, string name)
        {
            var classificationPolicy =
                SessionManager.Current.Policies.FindAndDecode<ClassificationPolicy>();
            foreach (var label in classificationPolicy.Labels)
            {
                if (label.Id.EndsWith(id, StringComparison.OrdinalIgnoreCase))
                {
                    _securityLabel = label;
                    return;
                }
            }
            _securityLabel = null;
        }

        public string GetDescription()
        {
            return _description;
        }

        public void SetRestrictions(String restrictions)
        {
            _restrictions = restrictions;
        }

        public string GetRestrictions()
        {
            return _restrictions;
        }

        public string GetPackageId()
        {
            return _packageId.ToString();
        }

        public string GetPackagePath()
        {
            return _packagePath;
        }

        public string GetContainerPath()
        {
            return _packagePath;
        }

        /// <summary>
        /// Returns the name of DEMType.Undefined while no mechanism has been chosen.
        /// </summary>
        public string GetDemType()
        {
            if (_dem == null)
            {
                return DEMType.Undefined.ToString();
            }
            return _dem.Type.ToString();
        }

        /// <summary>
        /// Each of these getters needs _dem set and reads the cached result of GetDemText.
        /// </summary>
        public string GetPlainTextHeaderText()
        {
            if (_dem == null)
            {
                throw new InvalidOperationException("Package not created");
            }
            return GetDemText().PlainTextMessage;
        }

        public string GetHtmlHeaderText()
        {
            if (_dem == null)
            {
                throw new InvalidOperationException("Package not created");
            }
            return GetDemText().HtmlMessage;
        }

        public string GetBccRecipientList()
        {
            if (_dem == null)
            {
                throw new InvalidOperationException("Package not created");
            }
            return GetDemText().Bcc;
        }

        private ActiveDemResolver DemResolver
        {
            get
            {
                if (_demResolver == null)
                {
                    var demPolicy = SessionManager.Current.Policies.FindAndDecode<DEMPolicy>();
                    var classificationPolicy = SessionManager.Current.Policies.FindAndDecode<ClassificationPolicy>();
                    _demResolver = new ActiveDemResolver(demPolicy, classificationPolicy);
                }
                return _demResolver;
            }
        }

        /// <summary>
        /// A tray service is created on every call, but the text is computed from the project and
        /// the tray's DEM policy only on the first call.
        /// </summary>
        private DemTextParameters GetDemText()
        {
            var tray = TrayServiceFactory.CreateService();
            return _demTextParameters ?? (_demTextParameters = DemUtilities.GetDemText(Project, tray.DEMPolicy));
        }

        /// <summary>
        /// Creates one project for the signed-in user's account on first use. With nobody signed in
        /// it throws ApplicationException, so every member that touches Project fails before
        /// sign-in.
        /// </summary>
        private SDXProject Project
        {
            get
            {
                if (_project == null)
                {
                    if (!SessionManager.IsUserSignedIn)
                    {
                        throw new ApplicationException("User not signed in");
                    }
                    _project = ProjectFactory.GetNewProject(SessionManager.Current.UserAccountInformation);
                }
                return _project;
            }
        }

        /// <summary>
        /// Email and EmailForceEncryption go to ProcessEmailCreate with forceEncryption false or
        /// true. Unknown runs the tray's create-package command and returns None, as do any other
        /// values.
        /// </summary>
        public CreateResult CreatePackage(ApplicationType application, string packagePath, IntPtr parentHwnd)
        {
            try
            {
                switch (application)
                {
                    case ApplicationType.Email:
                        return ProcessEmailCreate(packagePath, false, parentHwnd);
                    case ApplicationType.EmailForceEncryption:
                        return ProcessEmailCreate(packagePath, true, parentHwnd);
                    case ApplicationType.Unknown:
                        {
                            StartPackageCreator();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("CreatePackage exception");
                Trace.WriteLine(ex.ToString());
                throw;
            }
            return CreateResult.None;
        }

        /// <summary>
        /// Passes showClassifications as false, so the resolver auto-selects the default label.
        /// </summary>
        public PrepareResult PreparePackage(ApplicationType applicationType, IntPtr parentHwnd)
        {
            return PreparePackage(applicationType, parentHwnd, false);
        }

        public PrepareResult PreparePackage(ApplicationType applicationType, IntPtr parentHwnd, bool showClassifications)
        {
            try
            {
                Trace.WriteLine("[SwitchPackage::PreparePackage] Setting project properties");
                // Buffered values are copied onto the project before the resolver is given it.
                SetProjectProperties();

                DemResolver.Project = Project;
                DemResolver.DemApplication = DEMApplication.Outlook;
                DemResolver.AutoSelectDefaultLabel = !showClassifications;

                DemResolver.Resolve();
                // The wizard is skipped when the list has exactly one entry and it is enabled, or
                // when the resolver asks to skip and has a selection.
                if ((DemResolver.ActiveDEMInfo.Count == 1 && DemResolver.ActiveDEMInfo[0].Enabled) || (DemResolver.ActiveDEMInfo.SkipWizard && DemResolver.ActiveDEMInfo.SelectedIndex >= 0))
                {
                    Trace.WriteLine("[SwitchPackage::PreparePackage] Skipping DEM wizard");
                    // With a single enabled entry SelectedIndex may be negative, so entry 0 is
                    // used then.
                    if (DemResolver.ActiveDEMInfo.SelectedIndex >= 0)
                    {
                        _dem = Project.DemMechanism = DemResolver.ActiveDEMInfo[DemResolver.ActiveDEMInfo.SelectedIndex].Mechanism;
                    }
                    else
                    {
                        _dem = Project.DemMechanism = DemResolver.ActiveDEMInfo[0].Mechanism;
                    }
                    // Even on the skip path, mechanisms other than these three types still open
                    // the wizard; cancelling there returns Cancelled, otherwise _dem is read back
                    // from the project.
                    if (_dem.Type != DEMType.Obrabex && _dem.Type != DEMType.Email && _dem.Type != DEMType.ExchangeRestrictedAccess)
                    {
                        var result = ComUiHelper.ShowDemWizard(Project, DEMApplication.Outlook, DemResolver, false, new SdxWindowWrapper(parentHwnd));
                        if (result == DialogResult.Cancel)
                        {
                            return PrepareResult.Cancelled;
                        }
                        _dem = Project.DemMechanism;
                    }
                }
                else
                {
                    Trace.WriteLine("[SwitchPackage::Prepare package] Show DEM wizard to user");
                    var result = ComUiHelper.ShowDemWizard(Project, DEMApplication.Outlook, DemResolver, false, new SdxWindowWrapper(parentHwnd));
                    // Cancel counts only if the project has no mechanism yet; otherwise the
                    // existing one is kept and Ok is returned.
                    if (result == DialogResult.Cancel && Project.DemMechanism == null)
                    {
                        return PrepareResult.Cancelled;
                    }
                    _dem = Project.DemMechanism;
                }
                Trace.WriteLine("[SwitchPackage::PreparePackage] Complete DEMType=" + _dem.Id);
                return PrepareResult.Ok;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[SwitchPackage::PreparePackaged failed");
                Trace.WriteLine(ex.ToString());
                // Failures are reported through the Failed result and GetLastError instead of
                // being thrown.
                _error = ex.Message;
                return PrepareResult.Failed;
            }
        }

        public String GetLastError()
        {
            return _error;
        }

        /// <summary>
        /// packageId must parse as a Guid; the media is looked up by that Guid, the user's
        /// organization and the current authentication server.
        /// </summary>
        public void OpenPackage(string packageId)
        {
            var mediaId = new MediaId
                              {
                                  MediaGuid = new Guid(packageId),
                                  OrganizationId = SessionManager.Current.UserAccountInformation.OrganizationId,
                                  ServerName = Sdx.ClientServer.CSLib.AuthServerProfile.Current.AuthenticationServer
                              };
            var mediaInfo = SessionManager.Current.FindMedia(mediaId, MediaInfoComponents.ProtectedMedia);
            Project.Load(mediaInfo);
            // Loaded values overwrite the fields, replacing any recipients and tags buffered
            // earlier; restrictions and security label are left as they were.
            _description = Project.Description;

            _packageId = Project.Id;
            _packagePath = Project.ContainerSettings.FileName;
            _dem = Project.DemMechanism;

            _recipients.Clear();
            foreach (RecipientInfo r in Project.Recipients)
            {
                // Dictionary.Add throws ArgumentException if two project recipients share a
                // Filter.
                _recipients.Add(r.Filter, r.DisplayName);
            }
            _tags.Clear();
            _tags.AddRange(Project.TagList);
        }

        /// <summary>
        /// Copies the buffered recipients, description, tags and parsed restrictions onto the
        /// project again, then hands the project's MediaInfo to the tray service connection as a
        /// PackageTask. It returns true once that call returns; any exception is traced and
        /// rethrown.
        /// </summary>
        public bool Register()
        {
            if (Project == null)
            {
                throw new NullReferenceException("Project not set");
            }

            try
            {
                Trace.WriteLine("[SwitchPackage::Register] Registering " + Project.Id);
                Project.Recipients = GetRecipients();
                Project.Description = _description;
                Project.TagList = _tags.ToArray();
                if (PackageRestrictions.TryParse(_restrictions, out PackageRestrictions restrictions))
                {
                    Project.NotAfterUtc = restrictions.NotAfter;
                    Project.NotBeforeUtc = restrictions.NotBefore;
                }
                var tray = TrayServiceFactory.CreateService();
                var task = new PackageTask() {MediaInfo = Project.MediaInfo};
                tray.ServiceConnection.ProcessPackage(task);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[SwitchPackage::Register] failed");
                Trace.WriteLine(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Wraps the parent handle in a NativeWindow so the sign-in prompt has an owner; the handle
        /// is released on both paths before anything else happens.
        /// </summary>
        private static bool CheckUserLoggedIn(IntPtr parent)
        {
            var owner = new NativeWindow();
            owner.AssignHandle(parent);
            if (SessionManager.IsUserSignedIn)
            {
                owner.ReleaseHandle();
                return true;
            }

            var result = ObrabexTasks.ShowTaskMessage(
                TaskDialogIcon.Information,
                "Login required",
                "Before sending a Switch secured package you need to sign in", "",
                TaskDialogCommonButtons.None,
                new[] {new TaskDialogButton(ComUiHelper.SignInNowButtonId, "Sign in now"), new TaskDialogButton(102, "Cancel")},
                null,
                true, true, owner);
            owner.ReleaseHandle();

            // Sign-in is checked again afterwards because the login can still be abandoned.
            if (result == ComUiHelper.SignInNowButtonId)
            {
                var ipcSession = new UserSessionIpc();
                // The login is forced through the user session IPC channel; the result is read
                // from SessionManager afterwards.
                ipcSession.ForceLogin(true, IntPtr.Zero);
                return SessionManager.IsUserSignedIn;
            }
            // The cancel button or closing the prompt returns false.
            return false;
        }

        /// <summary>
        /// Needs a signed-in user, otherwise it returns Cancelled. Returns NoOperation for the
        /// restricted-access mechanism, Created when the wizard returns OK and the container
        /// settings are complete, Cancelled for OK on an incomplete container or for Cancel, and
        /// None for any other dialog result.
        /// </summary>
        private CreateResult ProcessEmailCreate(string packagePath, bool forceEncryption, IntPtr hwnd)
        {
            Trace.WriteLine("[SwitchPackage::CreatePackage] progress creation from outlook plugin");

            if (!CheckUserLoggedIn(hwnd))
            {
                return CreateResult.Cancelled;
            }

            // A path ending in a backslash is treated as a folder and gets a generated name:
            // "C:\Out\" with media label "ABC" becomes "C:\Out\Secure-Package-ABC.switch". Null,
            // empty and other paths are used as given.
            if (!String.IsNullOrEmpty(packagePath) && packagePath.EndsWith("\\"))
            {
                var mediaLabel = Project.MediaLabel;
                var labelFormat = "Secure-Package-{0}.switch";
                // _dem is set here only if an earlier call chose a mechanism, so a fresh instance
                // always uses the Secure-Package name.
                if (_dem != null && _dem.Type == DEMType.Email)
                {
                    labelFormat = "Email-{0}.switch";
                }

                packagePath = Path.Combine(packagePath, String.Format(labelFormat, mediaLabel));
            }

            // This is set before the wizard so the resolver and wizard start from the Obrabex
            // mechanism.
            if (forceEncryption)
            {
                Project.DemMechanism = new DataExchangeMechanism() {Type = DEMType.Obrabex};
            }

            Project.ContainerSettings.FileName = packagePath;

            DemResolver.UpdateContainer();
            var result = ComUiHelper.ShowDemWizard(Project, DEMApplication.Outlook, DemResolver, false, new SdxWindowWrapper(hwnd));
            // Mechanism, path and id are copied back whatever the dialog result, so they describe
            // the project even after a cancel.
            _dem = Project.DemMechanism;
            _packagePath = Project.ContainerSettings.FileName;
            _packageId = Project.Id;

            if (Project.DemMechanism != null && Project.DemMechanism.Type == DEMType.ExchangeRestrictedAccess)
            {
                return CreateResult.NoOperation;
            }

            switch (result)
            {
                case DialogResult.OK:
                    {
                        if (Project.ContainerSettings.Complete)
                        {
                            // Fills the header text cache while the freshly created package is
                            // current.
                            GetDemText();
                            return CreateResult.Created;
                        }
                    }
                    return CreateResult.Cancelled;
                case DialogResult.Cancel:
                    return CreateResult.Cancelled;
                default:
                    return CreateResult.None;
            }
        }

        /// <summary>
        /// Builds a new MediaRecipients on each call, one entry per dictionary pair.
        /// </summary>
        private MediaRecipients GetRecipients()
        {
            var recipients = new MediaRecipients();
            foreach (var item in _recipients)
            {
                var r = new RecipientInfo {Filter = item.Key, DisplayName = item.Value};
                recipients.Add(r);
            }
            return recipients;
        }

        private void SetProjectProperties()
        {
            Project.Recipients = GetRecipients();
            Project.Description = _description;
            Project.TagList = _tags.ToArray();
            if (PackageRestrictions.TryParse(_restrictions, out PackageRestrictions restrictions))
            {
                Project.NotAfterUtc = restrictions.NotAfter;
                Project.NotBeforeUtc = restrictions.NotBefore;
            }

            // A null label clears both properties, so a label set by an earlier preparation does
            // not stay on the project.
            if (_securityLabel != null)
            {
                Project.Info.Properties.SecurityLabelId = _securityLabel.Id;
                Project.Info.Properties.SecurityLabelName = _securityLabel.Name;
            }
            else
            {
                Project.Info.Properties.SecurityLabelId = null;
                Project.Info.Properties.SecurityLabelName = null;
            }
        }

        /// <summary>
        /// Runs the tray popup menu's create-package command.
        /// </summary>
        private static void StartPackageCreator()
        {
            TrayMenuCommands.ProcessCommand(PopupCommandId.CreatePackage);
        }
    }
}
