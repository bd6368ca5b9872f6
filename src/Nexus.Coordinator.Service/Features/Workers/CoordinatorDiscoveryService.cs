/*
 * Advertises the coordinator on the local network over UDP multicast and answers discovery
 * queries. ExecuteAsync picks the address to advertise and has CreateSocket bind the shared port
 * and join the group. It builds one response message holding the instance name, a random host
 * name, both ports and that address. AnnounceAsync sends that message on each interface, and a
 * loop then replies with the same bytes to every packet DnsServiceMessage accepts as a coordinator
 * query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nexus.Contracts.Discovery;
using Nexus.Coordinator.Service.Options;

namespace Nexus.Coordinator.Service.Features.Workers;

public sealed class CoordinatorDiscoveryService : BackgroundService
{
    private const int Port = 5353;
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");
    private readonly CoordinatorOptions _options;
    private readonly ILogger<CoordinatorDiscoveryService> _logger;

    public CoordinatorDiscoveryService(
        CoordinatorOptions options,
        ILogger<CoordinatorDiscoveryService> logger)
    {
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        IReadOnlyList<IPAddress> addresses = DiscoveryNetworkAddresses.ReadIpv4();
        IPAddress address = IPAddress.TryParse(_options.WorkerAddress, out IPAddress? configured)
                            && configured.AddressFamily == AddressFamily.InterNetwork
                            && !configured.Equals(IPAddress.Any)
            ? configured
            : addresses.FirstOrDefault() ?? IPAddress.Loopback;

        try
        {
            using Socket socket = CreateSocket(addresses);
            string instanceName = SafeLabel(Environment.MachineName) + "._nexus-coordinator._tcp.local";
            // The host name changes on each start; the "N" format gives the GUID as 32 hex digits
            // without dashes.
            string hostName = $"nexus-{Guid.NewGuid():N}.local";
            // A port above 65535 or below zero throws OverflowException, which the catch filter
            // does not cover, so it leaves ExecuteAsync.
            byte[] response = DnsServiceMessage.CreateResponse(
                instanceName,
                hostName,
                checked((ushort)_options.WorkerPort),
                checked((ushort)_options.AdminWebPort),
                address);
            await AnnounceAsync(socket, response, addresses, stoppingToken);

            byte[] buffer = new byte[4096];
            while (!stoppingToken.IsCancellationRequested)
            {
                SocketReceiveFromResult result = await socket.ReceiveFromAsync(
                    buffer,
                    SocketFlags.None,
                    new IPEndPoint(IPAddress.Any, 0),
                    stoppingToken);

                // Only the bytes actually received are checked, and the reply goes to the sender's
                // endpoint, not to the group.
                if (DnsServiceMessage.IsCoordinatorQuery(buffer.AsSpan(0, result.ReceivedBytes)))
                    await socket.SendToAsync(response, SocketFlags.None, result.RemoteEndPoint, stoppingToken);
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            // Cancellation during shutdown ends quietly; any other socket failure is logged once
            // and the service stops without retrying.
            if (!stoppingToken.IsCancellationRequested)
                _logger.LogWarning("Coordinator discovery is unavailable: {Reason}", ex.Message);
        }
    }

    private static Socket CreateSocket(IReadOnlyList<IPAddress> addresses)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Address reuse has to be set before Bind so that other listeners on this host can share
        // the port.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Any, Port));

        int joined = 0;
        foreach (IPAddress address in addresses)
        {
            try
            {
                socket.SetSocketOption(
                    SocketOptionLevel.IP,
                    SocketOptionName.AddMembership,
                    new MulticastOption(Group, address));
                joined++;
            }
            catch (SocketException)
            {
                // An interface that cannot join the group is skipped.
            }
        }

        // If no interface could join, membership is requested once on the default interface.
        if (joined == 0)
        {
            socket.SetSocketOption(
                SocketOptionLevel.IP,
                SocketOptionName.AddMembership,
                new MulticastOption(Group));
        }

        // Loopback lets processes on this host receive the announcements.
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 32);
        return socket;
    }

    private static async Task AnnounceAsync(
        Socket socket,
        byte[] response,
        IReadOnlyList<IPAddress> addresses,
        CancellationToken cancellationToken)
    {
        // Without known addresses the announcement goes out once on the default interface.
        if (addresses.Count == 0)
        {
            await socket.SendToAsync(response, SocketFlags.None, new IPEndPoint(Group, Port), cancellationToken);
            return;
        }

        foreach (IPAddress address in addresses)
        {
            try
            {
                // The outgoing interface is chosen before each send, so every interface gets its
                // own copy.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                await socket.SendToAsync(response, SocketFlags.None, new IPEndPoint(Group, Port), cancellationToken);
            }
            catch (SocketException)
            {
                // Announce on every remaining interface.
            }
        }
    }

    /// <summary>
    /// Dots would split the label, so they and control characters become '-', and the result is cut
    /// to 50 characters: "build.pc" gives "build-pc".
    /// </summary>
    private static string SafeLabel(string value)
        => new(value.Select(character => character == '.' || char.IsControl(character) ? '-' : character)
            .Take(50)
            .ToArray());
}
