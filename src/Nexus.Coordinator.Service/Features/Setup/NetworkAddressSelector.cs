/*
 * Finds the machine's usable IPv4 addresses for two uses during setup. GetAddresses returns a
 * ranked list of choices: it skips down, loopback and tunnel adapters, scores each address by
 * gateway, physical type and virtual-looking name, and keeps the best-scored entry per address.
 * GetCertificateAddresses returns a wider, alphabetically sorted set for a certificate that leaves
 * out only down and loopback adapters. Both always include the caller's current address and keep
 * whatever they gathered if interface enumeration throws NetworkInformationException.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Nexus.Coordinator.Service.Features.Setup;

internal static class NetworkAddressSelector
{
    /// <summary>
    /// These lowercase fragments are matched case-insensitively as substrings of the adapter's name
    /// and description joined together.
    /// </summary>
    private static readonly string[] VirtualAdapterNames =
    [
        "virtual",
        "hyper-v",
        "vethernet",
        "wsl",
        "docker",
        "vpn",
        "wireguard",
        "openvpn",
        "tap",
        "tunnel",
        "vmware",
        "virtualbox",
        "bluetooth"
    ];

    public static IReadOnlyList<string> GetAddresses(string currentAddress)
    {
        var candidates = new List<AddressCandidate>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Tunnel adapters are excluded from the ranked list, though
                // GetCertificateAddresses still accepts them.
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback
                        or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var properties = adapter.GetIPProperties();
                // A gateway only counts when it is a non-zero, non-loopback IPv4 address, matching
                // the family rules used for candidate addresses.
                var hasGateway = properties.GatewayAddresses.Any(item => IsUsableGateway(item.Address));
                var isPhysical = adapter.NetworkInterfaceType is
                    NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.Wireless80211
                    or NetworkInterfaceType.GigabitEthernet;
                var isVirtual = IsVirtual(adapter);
                foreach (var unicast in properties.UnicastAddresses)
                {
                    if (IsUsableAddress(unicast.Address))
                    {
                        candidates.Add(new AddressCandidate(
                            unicast.Address.ToString(),
                            hasGateway,
                            isPhysical,
                            isVirtual));
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
            // The bootstrap flow can still continue with the current host address.
        }

        // When one address appears on several adapters, the copy with the highest score is kept;
        // ties in score are then broken by ordinal address order.
        var addresses = candidates
            .GroupBy(item => item.Address, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(Score).First())
            .OrderByDescending(Score)
            .ThenBy(item => item.Address, StringComparer.Ordinal)
            .Select(item => item.Address)
            .ToList();
        // The current address is added at the end when no adapter reported it, so the list is
        // never empty and still contains what the host is using now.
        if (!addresses.Contains(currentAddress, StringComparer.Ordinal))
        {
            addresses.Add(currentAddress);
        }

        return addresses;
    }

    public static IReadOnlyList<string> GetCertificateAddresses(string currentAddress)
    {
        // Seeding the set with the current address guarantees it is in the result, and the set
        // removes duplicates reported by several adapters.
        var addresses = new HashSet<string>(StringComparer.Ordinal) { currentAddress };
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (IsUsableAddress(unicast.Address))
                    {
                        addresses.Add(unicast.Address.ToString());
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
        }

        return addresses.Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A wired adapter with a gateway scores 1100, the same adapter whose name looks virtual scores
    /// 600, a physical adapter without a gateway scores 100, and a virtual adapter without a
    /// gateway scores -500.
    /// </summary>
    private static int Score(AddressCandidate candidate)
        => (candidate.HasGateway ? 1000 : 0)
           + (candidate.IsPhysical ? 100 : 0)
           - (candidate.IsVirtual ? 500 : 0);

    private static bool IsVirtual(NetworkInterface network)
    {
        var identity = network.Name + " " + network.Description;
        return VirtualAdapterNames.Any(item => identity.Contains(
            item,
            StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsUsableGateway(IPAddress address)
        => address.AddressFamily == AddressFamily.InterNetwork
           && !address.Equals(IPAddress.Any)
           && !IPAddress.IsLoopback(address);

    private static bool IsUsableAddress(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork
            || address.Equals(IPAddress.Any)
            || IPAddress.IsLoopback(address))
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        // Rejects 169.254.x.x link-local addresses, which an adapter picks up when it gets no
        // configured address.
        return bytes[0] != 169 || bytes[1] != 254;
    }

    private sealed record AddressCandidate(
        string Address,
        bool HasGateway,
        bool IsPhysical,
        bool IsVirtual);
}
