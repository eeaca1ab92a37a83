// Stand-in for the maker's Transfers NetworkInterfaceMonitor, NetworkInterfaceEventArgs and NetworkChangeType: network change notices, from System.Net.NetworkInformation.NetworkChange.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Obrabex.Sdx.Transfers
{
    public enum NetworkChangeType
    {
        Connect,
        NetworkAddressChanged,
        AvailabilityChanged
    }

    public class NetworkInterfaceEventArgs : EventArgs
    {
        public NetworkInterfaceEventArgs(NetworkChangeType type, NetworkInterface networkInterface)
        {
            Type = type;
            Interface = networkInterface;
        }

        public NetworkChangeType Type { get; private set; }

        /// <summary>The interface concerned; may be null for availability changes.</summary>
        public NetworkInterface Interface { get; private set; }
    }

    /// <summary>
    /// On an address change raises Connect for each interface whose operational status changed, then
    /// NetworkAddressChanged; on an availability change raises AvailabilityChanged. It subscribes to
    /// NetworkChange on the first handler; where that fails (some Mono builds) no events come.
    /// </summary>
    public static class NetworkInterfaceMonitor
    {
        static readonly object Lock = new object();
        static readonly Dictionary<string, OperationalStatus> Statuses = new Dictionary<string, OperationalStatus>();
        static EventHandler<NetworkInterfaceEventArgs> _handlers;
        static bool _subscribed;

        public static event EventHandler<NetworkInterfaceEventArgs> InterfaceStatusChanged
        {
            add
            {
                lock (Lock)
                {
                    _handlers += value;
                    Subscribe();
                }
            }
            remove
            {
                lock (Lock)
                    _handlers -= value;
            }
        }

        static void Subscribe()
        {
            if (_subscribed)
                return;
            _subscribed = true;
            try
            {
                foreach (var ni in Interfaces())
                    Statuses[ni.Id] = ni.OperationalStatus;
                NetworkChange.NetworkAddressChanged += OnAddressChanged;
                NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[NetworkInterfaceMonitor] network notifications not available: " + ex.Message);
            }
        }

        static void OnAddressChanged(object sender, EventArgs e)
        {
            var changed = new List<NetworkInterface>();
            NetworkInterface first = null;
            try
            {
                lock (Lock)
                {
                    foreach (var ni in Interfaces())
                    {
                        OperationalStatus old;
                        if (!Statuses.TryGetValue(ni.Id, out old) || old != ni.OperationalStatus)
                            changed.Add(ni);
                        Statuses[ni.Id] = ni.OperationalStatus;
                        if (first == null && ni.OperationalStatus == OperationalStatus.Up)
                            first = ni;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[NetworkInterfaceMonitor] " + ex.Message);
            }
            foreach (var ni in changed)
                Raise(new NetworkInterfaceEventArgs(NetworkChangeType.Connect, ni));
            Raise(new NetworkInterfaceEventArgs(NetworkChangeType.NetworkAddressChanged, first));
        }

        static void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Raise(new NetworkInterfaceEventArgs(NetworkChangeType.AvailabilityChanged, null));
        }

        static IEnumerable<NetworkInterface> Interfaces()
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    yield return ni;
            }
        }

        static void Raise(NetworkInterfaceEventArgs args)
        {
            EventHandler<NetworkInterfaceEventArgs> handlers;
            lock (Lock)
                handlers = _handlers;
            try
            {
                handlers?.Invoke(null, args);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[NetworkInterfaceMonitor] handler failed: " + ex.Message);
            }
        }
    }
}
