// Stand-in for the Network List Manager COM interop (NETWORKLIST), which only Windows has.
// Connectivity is read from System.Net.NetworkInformation, and a change of network addresses is
// passed to every advised INetworkListManagerEvents sink.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NETWORKLIST
{
    [Flags]
    public enum NLM_CONNECTIVITY
    {
        NLM_CONNECTIVITY_DISCONNECTED = 0,
        NLM_CONNECTIVITY_IPV4_LOCALNETWORK = 0x20,
        NLM_CONNECTIVITY_IPV4_INTERNET = 0x40,
        NLM_CONNECTIVITY_IPV6_LOCALNETWORK = 0x200,
        NLM_CONNECTIVITY_IPV6_INTERNET = 0x400
    }

    public interface INetworkListManager
    {
        NLM_CONNECTIVITY GetConnectivity();
    }

    public interface INetworkListManagerEvents
    {
        void ConnectivityChanged(NLM_CONNECTIVITY newConnectivity);
    }

    public class NetworkListManager : INetworkListManager, IConnectionPointContainer
    {
        private readonly EventsConnectionPoint _connectionPoint;

        public NetworkListManager()
        {
            _connectionPoint = new EventsConnectionPoint(this);
        }

        /// <summary>
        /// Per address family, an interface that is up and not loopback gives internet when it
        /// has an address and a gateway of that family, and the local network with an address alone.
        /// </summary>
        public NLM_CONNECTIVITY GetConnectivity()
        {
            // Internet here means only that an interface has a gateway of the family, with no
            // probe of a remote host; the Windows Network List Manager sets its internet flags
            // from its own reachability checks, so the two can differ on a network whose gateway
            // leads nowhere.
            var connectivity = NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var properties = nic.GetIPProperties();
                foreach (var family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
                {
                    if (!properties.UnicastAddresses.Any(a => a.Address.AddressFamily == family))
                        continue;
                    var internet = properties.GatewayAddresses.Any(g => g.Address.AddressFamily == family);
                    if (family == AddressFamily.InterNetwork)
                        connectivity |= internet ? NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET : NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_LOCALNETWORK;
                    else
                        connectivity |= internet ? NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET : NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_LOCALNETWORK;
                }
            }
            return connectivity;
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            // An unknown interface gives a null connection point in this stub; the COM container
            // fails the call with CONNECT_E_NOCONNECTION, which reaches .NET as a COMException.
            ppCP = riid == typeof(INetworkListManagerEvents).GUID ? _connectionPoint : null;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            // Enumeration throws in this stub, unlike the COM object, which returns an enumerator.
            throw new NotSupportedException();
        }

        private sealed class EventsConnectionPoint : IConnectionPoint
        {
            private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);

            private readonly NetworkListManager _manager;
            private readonly Dictionary<int, INetworkListManagerEvents> _sinks = new Dictionary<int, INetworkListManagerEvents>();
            private int _lastCookie;

            internal EventsConnectionPoint(NetworkListManager manager)
            {
                _manager = manager;
            }

            public void Advise(object pUnkSink, out int pdwCookie)
            {
                lock (_sinks)
                {
                    if (_sinks.Count == 0)
                        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                    pdwCookie = ++_lastCookie;
                    _sinks[pdwCookie] = (INetworkListManagerEvents)pUnkSink;
                }
            }

            public void Unadvise(int dwCookie)
            {
                lock (_sinks)
                {
                    if (!_sinks.Remove(dwCookie))
                        throw new COMException("No connection for this cookie", CONNECT_E_NOCONNECTION);
                    if (_sinks.Count == 0)
                        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                }
            }

            public void GetConnectionInterface(out Guid pIID)
            {
                pIID = typeof(INetworkListManagerEvents).GUID;
            }

            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
            {
                ppCPC = _manager;
            }

            public void EnumConnections(out IEnumConnections ppEnum)
            {
                throw new NotSupportedException();
            }

            private void OnNetworkAddressChanged(object sender, EventArgs e)
            {
                var connectivity = _manager.GetConnectivity();
                INetworkListManagerEvents[] sinks;
                lock (_sinks)
                {
                    sinks = _sinks.Values.ToArray();
                }
                foreach (var sink in sinks)
                    sink.ConnectivityChanged(connectivity);
            }
        }
    }
}
