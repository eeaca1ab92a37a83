// Stand-in for the maker's Obrabex.Sdx.Common.ClientServices: the client end of the tray's IPC services (session, application, package processing) over .NET Remoting IpcChannel.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Obrabex.Sdx.Client.Tray;

namespace Obrabex.Sdx.Common
{
    /// <summary>
    /// Proxies to the running tray's IPC objects. Creating one does not contact the tray; the first
    /// call does, and throws RemotingException when no tray runs.
    /// </summary>
    public class ClientServices
    {
        public const string SessionUri = "UserSession.rem";
        public const string ApplicationUri = "Application.rem";
        public const string ClientServicesUri = "ClientServices.rem";

        private static readonly object ChannelLock = new object();
        private static bool _channelReady;

        /// <summary>
        /// The tray's IPC port: one per user session.
        /// </summary>
        public static string PortName
        {
            get { return "ObrabexTray-" + Process.GetCurrentProcess().SessionId; }
        }

        public ClientServices()
        {
            EnsureChannel();
            string root = "ipc://" + PortName + "/";
            Session = (IUserSession)Activator.GetObject(typeof(IUserSession), root + SessionUri);
            Application = (IApplication)Activator.GetObject(typeof(IApplication), root + ApplicationUri);
            ServiceConnection = (IClientServices)Activator.GetObject(typeof(IClientServices), root + ClientServicesUri);
        }

        public IUserSession Session { get; private set; }

        public IApplication Application { get; private set; }

        public IClientServices ServiceConnection { get; private set; }

        /// <summary>
        /// Asks the running tray to exit and waits up to 10 s until it no longer answers. Does
        /// nothing when no tray runs.
        /// </summary>
        public static void ShutDown()
        {
            ClientServices client = new ClientServices();
            if (!client.IsTrayRunning())
            {
                Trace.WriteLine("[ClientServices] no tray running");
                return;
            }
            try
            {
                client.Application.Shutdown();
            }
            catch (Exception ex) when (IsNoServer(ex))
            {
                // The tray went away during the call.
            }
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (client.IsTrayRunning())
            {
                if (DateTime.UtcNow > until)
                {
                    Trace.WriteLine("[ClientServices] the tray still answers after shutdown");
                    return;
                }
                Thread.Sleep(200);
            }
        }

        public bool IsTrayRunning()
        {
            try
            {
                Session.IsUserSignedIn();
                return true;
            }
            catch (Exception ex) when (IsNoServer(ex))
            {
                return false;
            }
            catch (Exception)
            {
                // The tray answered with its own error.
                return true;
            }
        }

        private static bool IsNoServer(Exception ex)
        {
            return ex is RemotingException || ex is IOException || ex is SocketException;
        }

        /// <summary>
        /// Registers, once per process, an IpcChannel with a unique port and full type filtering, so
        /// that callbacks passed to the tray can be called back. An IpcChannel already registered in
        /// this process (such as the tray's own) is used instead.
        /// </summary>
        internal static void EnsureChannel()
        {
            lock (ChannelLock)
            {
                if (_channelReady)
                    return;
                foreach (IChannel channel in ChannelServices.RegisteredChannels)
                {
                    if (channel is IpcChannel)
                    {
                        _channelReady = true;
                        return;
                    }
                }
                string port = "ObrabexClient-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");
                Hashtable props = new Hashtable();
                props["portName"] = port;
                props["name"] = port;
                BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
                server.TypeFilterLevel = TypeFilterLevel.Full;
                ChannelServices.RegisterChannel(new IpcChannel(props, new BinaryClientFormatterSinkProvider(), server), false);
                _channelReady = true;
            }
        }
    }
}
