using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Gartabex
{
    public static class NetworkExtensions
    {
        /// <summary>
        /// This machine's first IPv4 interface that is up, other than loopback; null when none is.
        /// </summary>
        private static NetworkInterface firstUp()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .FirstOrDefault(x => ipv4(x) != null);
        }

        /// <summary>
        /// Returns the interface's first IPv4 unicast address, or null; IPv6 addresses are skipped.
        /// </summary>
        private static IPAddress ipv4(NetworkInterface nic)
        {
            return nic.GetIPProperties().UnicastAddresses
                .Select(x => x.Address)
                .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
        }

        public static IPAddress LocalIP
        {
            get
            {
                // Each read enumerates the interfaces again, so the answer follows changes in
                // network state.
                var nic = firstUp();
                return nic != null ? ipv4(nic) : IPAddress.Loopback;
            }
        }

        public static string MACAddress
        {
            get
            {
                var nic = firstUp() ?? NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback);
                return nic?.GetPhysicalAddress().ToString();
            }
        }
    }
}
