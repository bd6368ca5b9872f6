using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Nexus.Contracts.Discovery;

public static class DiscoveryNetworkAddresses
{
    /// <summary>
    /// The IPv4 addresses of every interface that is up, can multicast and is not loopback or
    /// link-local; empty when the interfaces cannot be read.
    /// </summary>
    public static IReadOnlyList<IPAddress> ReadIpv4()
    {
        var addresses = new List<IPAddress>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || !adapter.SupportsMulticast ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    var bytes = unicast.Address.GetAddressBytes();
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address) &&
                        !(bytes[0] == 169 && bytes[1] == 254) && !addresses.Contains(unicast.Address))
                        addresses.Add(unicast.Address);
                }
            }
        }
        catch (NetworkInformationException)
        {
        }
        return addresses;
    }
}
