// Stand-in for the maker's Obrabex.Sdx.Common.TrayServiceFactory, CreateTrayServiceEventArgs and ITrayServices: in-process access to the tray's services, supplied by the tray through the Create event.
using System;
using Obrabex.Sdx.Client.Tray;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.Common
{
    /// <summary>
    /// The tray's services, as used by code running inside the tray process.
    /// </summary>
    public interface ITrayServices
    {
        ClassificationPolicy ClassificationPolicy { get; }
        DEMPolicy DEMPolicy { get; }
        UserAccountInfo UserAccountInfo { get; }
        IUserSession Session { get; }
        IClientServices ServiceConnection { get; }
        IApplication Application { get; }
    }

    public class CreateTrayServiceEventArgs : EventArgs
    {
        public ITrayServices Service { get; set; }
    }

    public static class TrayServiceFactory
    {
        /// <summary>
        /// Raised by CreateService; a handler sets Service.
        /// </summary>
        public static event EventHandler<CreateTrayServiceEventArgs> Create;

        /// <summary>
        /// Throws InvalidOperationException when no handler supplies a service.
        /// </summary>
        public static ITrayServices CreateService()
        {
            EventHandler<CreateTrayServiceEventArgs> handler = Create;
            CreateTrayServiceEventArgs args = new CreateTrayServiceEventArgs();
            if (handler != null)
                handler(null, args);
            if (args.Service == null)
                throw new InvalidOperationException("No tray service is available in this process");
            return args.Service;
        }
    }
}
