/*
 * Keeps one cancellation source per running render job so a job can be cancelled by id from
 * elsewhere. Begin creates a source linked to the stopping token and registers it. The returned
 * registration exposes the token, and disposing it removes and disposes the source. Cancel finds
 * the source and cancels it, returning false if the job is unknown or has already ended.
 */
using System.Collections.Concurrent;

namespace Nexus.Coordinator.Service.Features.DaVinci;

public sealed class RenderCancellationRegistry
{
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> active = new();

    public RenderCancellationRegistration Begin(Guid jobId, CancellationToken stoppingToken)
    {
        // Linking means the job's token is also cancelled when the stopping token fires.
        var source = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // A second Begin for an id that is still registered disposes its unused source and throws.
        if (!active.TryAdd(jobId, source))
        {
            source.Dispose();
            throw new InvalidOperationException("The render job is already active.");
        }

        return new RenderCancellationRegistration(jobId, source, this);
    }

    public bool Cancel(Guid jobId)
    {
        if (!active.TryGetValue(jobId, out var source)) return false;
        // A job that ends meanwhile disposes its source; it is then no longer active.
        try { source.Cancel(); }
        catch (ObjectDisposedException) { return false; }
        return true;
    }

    private void End(Guid jobId, CancellationTokenSource source)
    {
        // Because only the exact id-and-source pair is removed, disposing an older registration
        // again cannot evict a newer source registered under the same id.
        active.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(jobId, source));
        source.Dispose();
    }

    public sealed class RenderCancellationRegistration : IDisposable
    {
        private readonly Guid jobId;
        private readonly CancellationTokenSource source;
        private readonly RenderCancellationRegistry owner;

        public RenderCancellationRegistration(Guid jobId, CancellationTokenSource source, RenderCancellationRegistry owner)
        {
            this.jobId = jobId;
            this.source = source;
            this.owner = owner;
        }

        public CancellationToken Token => source.Token;

        public void Dispose() => owner.End(jobId, source);
    }
}
