// Example: the part of the programs that call the running tray. The e-mail add-in creates the COM
// classes by ProgId (served by the DComServer stand-in); another client program uses the IPC services
// through ClientServices.
using System;
using System.IO;
using System.Xml.Serialization;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Client.Tray;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;
using Obrabex.SystemTray.Com;

namespace Obrabex.Example
{
    /// <summary>
    /// Passed to the tray as the Callback of a RegisteredApp. As a MarshalByRefObject it is handed
    /// over by reference, so the tray's calls run here in this process and print to this console.
    /// </summary>
    class LoginWatcher : MarshalByRefObject, ILoginCallback
    {
        /// <summary>
        /// On sign-out only the fixed text is printed and info is not read.
        /// </summary>
        public void FireLoginEvent(UserAccountInfo info, bool loggedIn)
        {
            Console.WriteLine(loggedIn ? "signed in: " + info.UserPrincipalName : "signed out");
        }
    }

    static class Program
    {
        /// <summary>
        /// Exit codes: 2 when there are no arguments (after the usage text), 1 when Run throws, 0
        /// otherwise. Missing command arguments surface as an index exception and so also give 1.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: ObrabexExample status | signin USER PASSWORD | signout | welcome | watch | forcelogin [USER]\n" +
                                  "       nosignout | tasks | upload FILE | stop|start|remove TASKID\n" +
                                  "       labels | restrictions | send RECIPIENT FOLDER FILE... | open PACKAGE FOLDER | view PACKAGE");
                return 2;
            }
            try
            {
                Run(args);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// A new ClientServices is made per run and the session is taken from it up front.
        /// Arguments after a[0] are read by index without a count check.
        /// </summary>
        static void Run(string[] a)
        {
            ClientServices tray = new ClientServices();
            IUserSession session = tray.Session;
            switch (a[0])
            {
                case "status":
                    // IsUserSignedIn is called again just below, so the state can change between
                    // the two calls.
                    Console.WriteLine("signed in: " + session.IsUserSignedIn());
                    if (session.IsUserSignedIn())
                    {
                        UserAccountInfo info = session.GetUserAccountInfo();
                        Console.WriteLine("{0} ({1}), {2}, billing {3}, administrator {4}, entropy {5} bytes", info.DisplayName,
                            info.UserPrincipalName, session.GetConnectionState(), session.GetBillingInfo(),
                            session.HasRole("Administrator"), session.GetUserEntropy().ToSecret().DataToArray().Length);
                        Console.WriteLine("DEM policy: {0} characters", session.GetPolicy("DEMPolicy").Data.Length);
                    }
                    break;
                case "signin":
                    // The password is wrapped in a Secret and protected with CurrentUser scope,
                    // and the protected bytes are what SignIn receives.
                    session.SignIn(a[1], Secret.FromString(a[2]).Protect(SecretProtection.CurrentUser).DataToArray());
                    Console.WriteLine("signed in as " + session.GetUserAccountInfo().UserPrincipalName);
                    break;
                case "signout":
                    session.LogoutCurrentUser();
                    break;
                case "welcome":
                    tray.Application.ShowWelcomeForm();
                    break;
                case "forcelogin":
                    // Without a second argument the user name passed is null.
                    session.ForceLogin(a.Length > 1 ? a[1] : null, true, IntPtr.Zero);
                    Console.WriteLine("signed in: " + session.IsUserSignedIn());
                    break;
                case "watch":
                    // A fresh Guid identifies this registration, so UnregisterApp removes exactly
                    // this one when Enter is pressed.
                    RegisteredApp app = new RegisteredApp { Id = Guid.NewGuid(), Callback = new LoginWatcher() };
                    tray.Application.RegisterApp(app);
                    Console.WriteLine("watching sign-in; press Enter to stop");
                    Console.ReadLine();
                    tray.Application.UnregisterApp(app.Id);
                    break;
                case "nosignout":
                    // The same process id is passed to DisableSignout and EnableSignout so the two
                    // calls pair up.
                    int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                    session.DisableSignout(pid);
                    Console.WriteLine("sign-out disabled while this runs; press Enter to enable it");
                    Console.ReadLine();
                    session.EnableSignout(pid);
                    break;
                case "tasks":
                    // When nobody is signed in the tray returns an empty array, so nothing is
                    // printed.
                    foreach (PackageTask task in tray.ServiceConnection.GetTasks())
                        Console.WriteLine("{0} {1} {2} attempts {3}", task.Id, task.MediaInfo.Contents.MediaLabel, task.Status, task.AttemptNo);
                    break;
                case "upload":
                    // The path is made absolute here because it is used by the tray, a separate
                    // process with its own working directory.
                    Upload(tray, session, Path.GetFullPath(a[1]));
                    break;
                case "stop":
                    // A malformed id throws FormatException before any call to the tray. With
                    // nobody signed in, the tray's StopTask, StartTask and RemoveTask throw "User
                    // not signed in".
                    tray.ServiceConnection.StopTask(new Guid(a[1]));
                    break;
                case "start":
                    tray.ServiceConnection.StartTask(new Guid(a[1]));
                    break;
                case "remove":
                    tray.ServiceConnection.RemoveTask(new Guid(a[1]));
                    break;
                case "labels":
                    ISwitchCreator creator = (ISwitchCreator)DComServer.CreateObject("Obrabex.SwitchCreator");
                    Console.WriteLine("user {0}, e-mail DEM {1}, creator {2}", creator.GetSwitchUserId(), creator.HasEmailDem(), creator.GetApplicationPath());
                    // The label count is read again on each pass of the loop. Only the icon's
                    // length is printed.
                    for (int i = 0; i < creator.GetSecurityLabelCount(); i++)
                        Console.WriteLine("label {0}: {1} ({2}), icon {3} chars", creator.GetSecurityLabelId(i), creator.GetSecurityLabelName(i),
                            creator.GetSecurityLabelDescription(i), creator.GetSecurityLabelIcon(i).Length);
                    Console.WriteLine("default label " + creator.GetSecurityLabelDefaultLabelId());
                    break;
                case "restrictions":
                    ISwitchCreator dates = (ISwitchCreator)DComServer.CreateObject("Obrabex.SwitchCreator");
                    // The optional second argument is passed as is, or null, and the returned
                    // string is handed back to GetRestrictionHeader.
                    string r = dates.GetRestrictions(a.Length > 1 ? a[1] : null, IntPtr.Zero);
                    Console.WriteLine("{0}\n{1}", r, dates.GetRestrictionHeader(r));
                    break;
                case "send":
                    Send(a);
                    break;
                case "open":
                    IPackageExtractor extractor = (IPackageExtractor)DComServer.CreateObject("Obrabex.PackageExtractor");
                    OpenPackageResult result = extractor.OpenPackage(Path.GetFullPath(a[1]));
                    Console.WriteLine("open: " + result);
                    // Details, extraction and Close happen only on Ok; any other result is just
                    // printed.
                    if (result == OpenPackageResult.Ok)
                    {
                        Console.WriteLine("{0} by {1}: {2}; {3} files, {4} folders, {5} bytes", extractor.GetPackageLabel(), extractor.GetCreatedBy(),
                            extractor.GetDescription(), extractor.GetFileCount(), extractor.GetFolderCount(), extractor.GetSizeBytes());
                        extractor.ExtractPackage(Path.GetFullPath(a[2]));
                        extractor.Close();
                        Console.WriteLine("extracted to " + a[2]);
                    }
                    break;
                case "view":
                    ((IPackageExtractor)DComServer.CreateObject("Obrabex.PackageExtractor")).ViewPackage(Path.GetFullPath(a[1]), false);
                    break;
                default:
                    throw new ArgumentException("unknown command " + a[0]);
            }
        }

        /// <summary>What the add-in does for an encrypted e-mail: collect, prepare, create, register.</summary>
        static void Send(string[] a)
        {
            // Arguments: a[1] recipient (also used as its display name), a[2] output folder, a[3]
            // onward the files. A failed SignInUser throws before any package object is made.
            ISwitchCreator creator = (ISwitchCreator)DComServer.CreateObject("Obrabex.SwitchCreator");
            if (!creator.SignInUser(null, IntPtr.Zero, false))
                throw new InvalidOperationException("not signed in");
            ISwitchPackage package = (ISwitchPackage)DComServer.CreateObject("Obrabex.SwitchPackage");
            package.AddRecipient(a[1], a[1]);
            // With no arguments past the folder, the package gets no files.
            for (int i = 3; i < a.Length; i++)
                package.AddFile(Path.GetFullPath(a[i]));
            package.SetSubject("Files for " + a[1]);
            package.SetDescription("Sent by the example");
            // The prepare result is only printed; CreatePackage runs whatever it returns.
            Console.WriteLine("prepare: " + package.PreparePackage(ApplicationType.Email, IntPtr.Zero) + " " + package.GetDemType() + " " + package.GetLastError());
            // A trailing backslash is appended so the folder path is passed as a directory.
            CreateResult created = package.CreatePackage(ApplicationType.Email, Path.GetFullPath(a[2]) + "\\", IntPtr.Zero);
            Console.WriteLine("create: {0} {1} {2}", created, package.GetContainerPath(), package.GetPackageId());
            // CreateResult is tested as flags. A result that combines Created with other bits
            // still registers, and one without it skips registration.
            if ((created & CreateResult.Created) != 0)
            {
                Console.WriteLine("register: " + package.Register());
                Console.WriteLine(package.GetPlainTextHeaderText());
                Console.WriteLine("bcc: " + package.GetBccRecipientList());
            }
        }

        /// <summary>What the creator hands over for an upload: the file, where to, and the media.</summary>
        static void Upload(ClientServices tray, IUserSession session, string file)
        {
            // The DEMPolicy XML is deserialized here. If it has no ServerUpload mechanism, Find
            // returns null and reading dem.Configuration below throws, which is reported as an
            // error.
            DEMPolicy policy = (DEMPolicy)new XmlSerializer(typeof(DEMPolicy)).Deserialize(new StringReader(session.GetPolicy("DEMPolicy").Data));
            DataExchangeMechanism dem = policy.Mechanisms.Find(m => m.Type == DEMType.ServerUpload);
            UserAccountInfo user = session.GetUserAccountInfo();
            PackageTask task = new PackageTask();
            task.MediaInfo = new MediaInfo();
            task.MediaInfo.Id = new MediaId { MediaGuid = Guid.NewGuid(), OrganizationId = user.OrganizationId };
            // The label is the file name without extension; for example "C:\docs\report.pdf"
            // becomes "report".
            task.MediaInfo.Contents.MediaLabel = Path.GetFileNameWithoutExtension(file);
            task.MediaInfo.Properties.Description = "Uploaded by the example";
            // The tray deletes the uploaded source when the task completes, so it gets a copy.
            string copy = Path.Combine(Path.GetTempPath(), task.MediaInfo.Id.MediaGuid + Path.GetExtension(file));
            // The copy goes to the temp folder under the new media Guid plus the original
            // extension, for example "<guid>.pdf". File.Copy throws if that file already exists.
            File.Copy(file, copy);
            task.UploadInfo = new UploadInfo
            {
                SourceFile = copy,
                Location = ((ServerUpload_DEMConfiguration)dem.Configuration).Location,
                DataExchangeMechanism = dem
            };
            // The tray adds the task to the signed-in user's scheduler and throws "User not signed
            // in" when there is none.
            tray.ServiceConnection.ProcessPackage(task);
            Console.WriteLine("queued task " + task.Id);
        }
    }
}
