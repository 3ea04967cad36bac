/*
 * Builds the list of local IPv4 addresses that a phone on the same network could use to reach the
 * scanner. Each address is paired with a display string made of the address and its interface
 * name. GetCandidates walks each interface that is up, skips loopback and tunnel interfaces, and
 * then keeps the IPv4, non-loopback unicast addresses.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PhoneScanner
{
    /// <summary>One local address a phone on the same network may use to reach the scanner.</summary>
    internal sealed record NetworkAddressChoice(string Display, IPAddress Address)
    {
        public override string ToString() => Display;
    }

    /// <summary>
    /// Lists the IPv4 addresses of the network interfaces that are up, leaving out loopback and
    /// tunnel interfaces.
    /// </summary>
    internal static class LanAddressLocator
    {
        public static IReadOnlyList<NetworkAddressChoice> GetCandidates()
        {
            List<NetworkAddressChoice> candidates = new();
            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException)
            {
                // If the interface list cannot be read, the caller gets an empty list instead of
                // an exception.
                return candidates;
            }

            foreach (NetworkInterface network in interfaces)
            {
                if (network.OperationalStatus != OperationalStatus.Up ||
                    network.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;

                foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses)
                {
                    IPAddress address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
                        continue;
                    // An address reported by two interfaces is listed only once, labelled with the
                    // first interface that reported it.
                    if (candidates.Any(c => c.Address.Equals(address)))
                        continue;
                    candidates.Add(new NetworkAddressChoice($"{address} ({network.Name})", address));
                }
            }

            return candidates;
        }
    }
}
