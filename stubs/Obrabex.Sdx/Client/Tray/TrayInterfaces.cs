// Stand-in for the maker's Obrabex.Sdx.Client.Tray interfaces (IApplication, IClientServices, ILoginCallback, IAddressBook, IUploadServerManager, ISdxNetworkCredentialCache, IKeyManager): the tray's services as seen by other programs and the tray itself.
using System;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;

namespace Obrabex.Sdx.Client.Tray
{
    /// <summary>
    /// The tray application, served over IPC.
    /// </summary>
    public interface IApplication
    {
        void ShowWelcomeForm();
        void Shutdown();
        void RegisterApp(RegisteredApp app);
        void UnregisterApp(Guid id);
    }

    /// <summary>
    /// Package processing in the tray, served over IPC.
    /// </summary>
    public interface IClientServices
    {
        void ProcessPackage(PackageTask task);
        PackageTask[] GetTasks();
        void StopTask(Guid id);
        void StartTask(Guid id);
        void RemoveTask(Guid id);
    }

    /// <summary>
    /// Implemented by a registered program (a MarshalByRefObject) to hear of sign-in and sign-out.
    /// </summary>
    public interface ILoginCallback
    {
        void FireLoginEvent(UserAccountInfo info, bool loggedIn);
    }

    public interface IAddressBook
    {
    }

    public interface IUploadServerManager
    {
    }

    public interface ISdxNetworkCredentialCache
    {
    }

    public interface IKeyManager
    {
        /// <summary>Forgets every cached key.</summary>
        void Purge();
    }
}
