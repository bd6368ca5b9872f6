/*
 * Polls a local service's status and tracks whether the service that answers has the expected
 * role, keeping the last status that matched.
 */
using Nexus.Contracts.LocalControl;

namespace Nexus.Clients.LocalControl;

public sealed class LocalServiceMonitor(LocalServiceClient client, LocalServiceRole expectedRole)
{
    public LocalServiceStatus? LastConfirmed { get; private set; }
    public bool IsReachable { get; private set; }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        try
        {
            var status = await client.GetStatusAsync(cancellationToken);
            // A service that answers with another role counts as unreachable, and LastConfirmed
            // keeps its earlier value.
            IsReachable = status.Role == expectedRole;
            if (IsReachable)
            {
                LastConfirmed = status;
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            IsReachable = false;
        }
    }
}
