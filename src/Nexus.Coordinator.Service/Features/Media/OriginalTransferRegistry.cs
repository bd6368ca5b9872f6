/*
 * Tracks in-flight Original transfers by id. Register returns a task for the waiting side, and
 * Complete, Fail or Cancel removes the entry and settles that task with a path, an
 * OriginalTransferException or a cancellation.
 */
using System.Collections.Concurrent;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class OriginalTransferRegistry
{
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> transfers = new();

    public Task<string> Register(Guid transferId)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that calls Complete, Fail or Cancel.
        var source = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second Register for an id that is still active throws instead of replacing the first
        // waiter.
        if (!transfers.TryAdd(transferId, source))
        {
            throw new InvalidOperationException("The Original transfer is already active.");
        }

        return source.Task;
    }

    public bool IsActive(Guid transferId) => transfers.ContainsKey(transferId);

    public void Complete(Guid transferId, string path)
    {
        // Because of TryRemove, each registration is settled at most once. Calls for an unknown or
        // already settled id are ignored.
        if (transfers.TryRemove(transferId, out var source))
        {
            source.TrySetResult(path);
        }
    }

    public void Fail(Guid transferId, string error)
    {
        if (transfers.TryRemove(transferId, out var source))
        {
            source.TrySetException(new OriginalTransferException(error));
        }
    }

    public void Cancel(Guid transferId, CancellationToken cancellationToken)
    {
        if (transfers.TryRemove(transferId, out var source))
        {
            source.TrySetCanceled(cancellationToken);
        }
    }
}

public sealed class OriginalTransferException(string message) : Exception(message);
