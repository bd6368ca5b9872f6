using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Nexus.Contracts.Discovery;
using Nexus.Contracts.LocalControl;

namespace Nexus.Worker.Service.Features.Setup;

/// <summary>
/// Finds coordinators for the setup screen: the hinted address is asked for its /api/discovery
/// probe, and an mDNS query is answered by every coordinator's responder on the network. Both run
/// in one two-second window, inside the desktop client's three-second wait.
/// </summary>
public sealed class CoordinatorDiscovery
{
    private const int Port = 5353;
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(2);

    public async Task<IReadOnlyList<DiscoveredCoordinator>> BrowseAsync(string? hint, CancellationToken cancellationToken)
    {
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(Window);
        var hinted = string.IsNullOrWhiteSpace(hint) ? Task.FromResult<DiscoveredCoordinator?>(null) : ProbeAsync(hint, window.Token);
        var browsed = QueryAsync(window.Token);
        var found = new List<DiscoveredCoordinator>();
        if (await hinted is { } coordinator) found.Add(coordinator);
        // The hinted coordinator comes first; an mDNS answer for the same address is not repeated.
        foreach (var item in await browsed)
            if (!found.Any(existing => string.Equals(existing.Address, item.Address, StringComparison.OrdinalIgnoreCase)))
                found.Add(item);
        cancellationToken.ThrowIfCancellationRequested();
        return found;
    }

    /// <summary>
    /// The certificate is not pinned yet at this point, so any is accepted; pairing later proves
    /// the coordinator through the pairing code.
    /// </summary>
    private static async Task<DiscoveredCoordinator?> ProbeAsync(string hint, CancellationToken cancellationToken)
    {
        Uri address;
        try { address = CoordinatorWorkerAddress.Normalize(hint); }
        catch (InvalidOperationException) { return null; }
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        using var client = new HttpClient(handler) { BaseAddress = address };
        try
        {
            var probe = await client.GetFromJsonAsync<CoordinatorDiscoveryProbe>("/api/discovery", cancellationToken);
            return probe?.Product == "Nexus" && probe.WorkerPort is >= 1 and <= 65535
                ? new DiscoveredCoordinator(probe.Name, new UriBuilder(Uri.UriSchemeHttps, address.Host, probe.WorkerPort).Uri.ToString().TrimEnd('/'))
                : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The query leaves from an ephemeral port, so responders answer it by unicast to that port.
    /// It is sent once per IPv4 interface, as a multicast send leaves through a single interface.
    /// </summary>
    private static async Task<IReadOnlyList<DiscoveredCoordinator>> QueryAsync(CancellationToken cancellationToken)
    {
        var found = new List<DiscoveredCoordinator>();
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            var query = DnsServiceMessage.CreateQuery();
            var sent = false;
            foreach (var address in DiscoveryNetworkAddresses.ReadIpv4())
            {
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                    await socket.SendToAsync(query, SocketFlags.None, new IPEndPoint(Group, Port), cancellationToken);
                    sent = true;
                }
                catch (SocketException)
                {
                    // An interface that cannot send is skipped.
                }
            }
            if (!sent) await socket.SendToAsync(query, SocketFlags.None, new IPEndPoint(Group, Port), cancellationToken);
            var buffer = new byte[4096];
            while (true)
            {
                var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellationToken);
                if (DnsServiceMessage.TryReadResponse(buffer.AsSpan(0, result.ReceivedBytes), out var instanceName, out var address, out var workerPort))
                {
                    var item = new DiscoveredCoordinator(instanceName.Split('.')[0], new UriBuilder(Uri.UriSchemeHttps, address.ToString(), workerPort).Uri.ToString().TrimEnd('/'));
                    if (!found.Contains(item)) found.Add(item);
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException)
        {
            // The window closing ends the listening; a network without multicast finds nothing here.
        }
        return found;
    }
}
