using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using Obrabex.Sdx.Common;

namespace Obrabex.SystemTray.Ipc
{
    /// <summary>
    /// Opens the tray's IPC channel and publishes the session, application and client services
    /// objects on it for other processes.
    /// </summary>
    internal static class TrayIpcModules
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Does nothing when this process already has a channel on the tray's port.
        /// </summary>
        public static void Init()
        {
            lock (_lock)
            {
                string portName = ClientServices.PortName;
                if (IsRegistered(portName))
                {
                    return;
                }

                // Published objects must live as long as the tray. .NET reads a zero lease time as
                // infinite; Mono expires such leases at its first poll, so it gets a century instead.
                LifetimeServices.LeaseTime = Type.GetType("Mono.Runtime") == null ? TimeSpan.Zero : TimeSpan.FromDays(36500);

                IDictionary props = new Hashtable();
                props["portName"] = portName;
                props["name"] = "ObrabexTray-" + Guid.NewGuid().ToString("N");
                // Callers hand in callbacks (MarshalByRefObject), which need the full filter level.
                BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
                IpcChannel channel = new IpcChannel(props, new BinaryClientFormatterSinkProvider(), server);
                ChannelServices.RegisterChannel(channel, false);

                RemotingServices.Marshal(new UserSessionIpc(), ClientServices.SessionUri);
                RemotingServices.Marshal(new ApplicationIpc(), ClientServices.ApplicationUri);
                RemotingServices.Marshal(new ClientServiceConnection(), ClientServices.ClientServicesUri);
            }
        }

        private static bool IsRegistered(string portName)
        {
            foreach (IChannel c in ChannelServices.RegisteredChannels)
            {
                IChannelReceiver receiver = c as IChannelReceiver;
                if (receiver == null || !(c is IpcChannel || c is IpcServerChannel))
                {
                    continue;
                }
                foreach (string url in receiver.GetUrlsForUri("x"))
                {
                    if (url.StartsWith("ipc://" + portName + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
