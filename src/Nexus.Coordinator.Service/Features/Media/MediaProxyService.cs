/*
 * Manages proxy transcoding jobs for media items. Queueing checks the request, then creates or
 * resets the operation and proxy rows for the media's current version and saves them. It then
 * sends the request to the connected source worker, or to the local media service when the source
 * has no worker. Both rows move to Processing only after that send returns; otherwise they stay
 * Queued and Pending, and SendPendingAsync resends them when the worker reconnects. Automatic
 * retry reuses the same private queue path. Queueing and removal both invalidate AI input for the
 * current version first.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.Workers;

namespace Nexus.Coordinator.Service.Features.Media;

/// <summary>
/// Sends Proxy transcoding requests to the media source and tracks their processing state.
/// </summary>
public sealed class MediaProxyService(
    CoordinatorDbContext database,
    CoordinatorMediaService localMedia,
    WorkerConnectionRegistry connections,
    ProxyIngestionService ingestion,
    AiProcessingService ai,
    Microsoft.Extensions.Logging.ILogger<MediaProxyService> logger,
    TimeProvider clock)
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, and this one instance
    /// serializes every worker message sent here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Cooldown before a failed proxy can be retried automatically.
    /// </summary>
    private static readonly TimeSpan AutomaticRetryDelay = TimeSpan.FromSeconds(15);

    /// <summary>Queues one recoverable Proxy failure once its cooldown has elapsed.</summary>
    public async Task RetryFailedOnceAsync(CancellationToken cancellationToken)
    {
        // Example: at 12:00:30 the cutoff is 12:00:15, so a proxy that failed at 12:00:20 waits
        // for a later call.
        var retryBefore = clock.GetUtcNow() - AutomaticRetryDelay;
        // Matching on both MediaId and version keeps only failures for the current version of
        // Ready media. The second join drops media that have no current source location. FailedAt
        // falls back to CreatedAt when CompletedAt is null.
        var candidates = await database.Proxies.AsNoTracking()
            .Where(proxy => proxy.State == MediaProcessState.Failed)
            .Join(database.Media.AsNoTracking().Where(media => media.State == MediaCatalogState.Ready),
                proxy => new { proxy.MediaId, ProcessingVersion = proxy.ProcessingVersion },
                media => new { MediaId = media.Id, ProcessingVersion = media.CurrentVersion },
                (proxy, media) => new
                {
                    proxy.MediaId,
                    proxy.Resolution,
                    FailedAt = proxy.CompletedAt ?? proxy.CreatedAt
                })
            .Join(database.MediaSourceLocations.AsNoTracking().Where(source => source.IsCurrent),
                candidate => candidate.MediaId,
                source => source.MediaId,
                (candidate, source) => new
                {
                    candidate.MediaId,
                    candidate.Resolution,
                    candidate.FailedAt,
                    source.WorkerId
                })
            .ToListAsync(cancellationToken);

        // Filtering and ordering run in memory after the query. The oldest eligible failure wins,
        // and at most one is retried per call.
        var candidate = candidates
            .Where(item => item.FailedAt <= retryBefore)
            .OrderBy(item => item.FailedAt)
            .FirstOrDefault();

        // If QueueAsync throws, for example because the source location has gone, the exception
        // reaches the caller and nothing is logged.
        if (candidate is not null)
        {
            // Local retries must be accepted even if the same Coordinator process currently reports
            // the worker as offline; the normal guard remains for explicit requests from the UI.
            await QueueAsync(candidate.MediaId, candidate.Resolution, true, cancellationToken);
            logger.LogInformation("Failed Proxy for media {MediaId} was automatically restarted.", candidate.MediaId);
        }
    }

    /// <summary>Creates and sends a source conversion request from the Web browser.</summary>
    public async Task QueueAsync(Guid mediaId, string resolution, CancellationToken cancellationToken)
        => await QueueAsync(mediaId, resolution, false, cancellationToken);

    /// <summary>
    /// allowOfflineWorker only skips the offline exception. A request is still sent only when the
    /// worker is online.
    /// </summary>
    private async Task QueueAsync(
        Guid mediaId,
        string resolution,
        bool allowOfflineWorker,
        CancellationToken cancellationToken)
    {
        // Checked before any database access, so an invalid resolution changes nothing.
        if (!Nexus.Contracts.SharedFolders.ProxyResolutions.IsValid(resolution))
        {
            throw new InvalidOperationException("Proxy resolution is invalid.");
        }

        var media = await database.Media.SingleOrDefaultAsync(item => item.Id == mediaId, cancellationToken)
                    ?? throw new InvalidOperationException("Media was not found.");

        // Images are rejected before the source is looked up.
        if (media.Type == MediaType.Image)
        {
            throw new InvalidOperationException("Images do not use a Proxy.");
        }

        // SingleOrDefaultAsync throws if a media item has more than one current source location.
        var source = await database.MediaSourceLocations.AsNoTracking()
                         .SingleOrDefaultAsync(item => item.MediaId == mediaId && item.IsCurrent, cancellationToken)
                     ?? throw new InvalidOperationException("Media source was not found.");

        // The offline check applies only to worker-hosted sources. A null WorkerId takes the local
        // media path further down.
        if (source.WorkerId is { } offlineWorker && !connections.IsOnline(offlineWorker) && !allowOfflineWorker)
        {
            throw new InvalidOperationException("The source Worker is Offline.");
        }

        // Runs before any row is changed, so the invalidation stands even if a later step throws.
        await ai.InvalidateInputAsync(mediaId, media.CurrentVersion, cancellationToken);

        // There is one operation per media, version and Proxy type. It is reused on each attempt,
        // so AttemptCount grows by one per queue call.
        var operation = await database.ProcessingOperations.SingleOrDefaultAsync(item =>
                            item.MediaId == mediaId
                            && item.ProcessingVersion == media.CurrentVersion
                            && item.Type == ProcessingOperationType.Proxy, cancellationToken);
        if (operation is null)
        {
            operation = new ProcessingOperationRecord
            {
                Id = Guid.NewGuid(),
                MediaId = mediaId,
                ProcessingVersion = media.CurrentVersion,
                Type = ProcessingOperationType.Proxy,
                CreatedAt = clock.GetUtcNow()
            };
            database.ProcessingOperations.Add(operation);
        }

        // Clears progress, error and completion left by an earlier attempt. AssignedWorkerId
        // becomes null for local sources.
        operation.State = ProcessingOperationState.Queued;
        operation.AssignedWorkerId = source.WorkerId;
        operation.Progress = null;
        operation.AttemptCount++;
        operation.Error = null;
        operation.CompletedAt = null;

        // The proxy row is keyed by media and version. An existing row gets the newly requested
        // resolution.
        var proxy = await database.Proxies.SingleOrDefaultAsync(
                        item => item.MediaId == mediaId && item.ProcessingVersion == media.CurrentVersion,
                        cancellationToken);
        if (proxy is null)
        {
            proxy = new ProxyRecord
            {
                Id = Guid.NewGuid(),
                MediaId = mediaId,
                ProcessingVersion = media.CurrentVersion,
                CreatedAt = clock.GetUtcNow(),
                Resolution = resolution
            };
            database.Proxies.Add(proxy);
        }

        proxy.State = MediaProcessState.Pending;
        proxy.Resolution = resolution;
        proxy.Error = null;
        proxy.CompletedAt = null;

        // Saved before dispatch so the Queued and Pending state persists if the worker is offline
        // or sending throws. SendPendingAsync later finds these rows by AssignedWorkerId.
        await database.SaveChangesAsync(cancellationToken);

        var request = new MediaProxyRequest(
            operation.Id,
            mediaId,
            media.CurrentVersion,
            resolution);
        // If the worker is offline here, which is possible only through the automatic retry path,
        // nothing is sent and the rows stay Queued and Pending.
        if (source.WorkerId is { } workerId)
        {
            if (connections.IsOnline(workerId))
            {
                await connections.SendAsync(
                    workerId,
                    JsonSerializer.SerializeToUtf8Bytes(new WorkerConnectionMessage(
                        "MediaProxyRequest",
                        MediaProxyRequest: request), Json),
                    cancellationToken);
                // States advance only after SendAsync returns without an exception.
                operation.State = ProcessingOperationState.Processing;
                operation.StartedAt = clock.GetUtcNow();
                proxy.State = MediaProcessState.Processing;
            }
        }
        else
        {
            // The local path has no online check and always advances the states once
            // QueueProxyAsync returns.
            await localMedia.QueueProxyAsync(request, cancellationToken);
            operation.State = ProcessingOperationState.Processing;
            operation.StartedAt = clock.GetUtcNow();
            proxy.State = MediaProcessState.Processing;
        }
        // Persists the Processing state, or saves nothing new when no dispatch happened.
        await database.SaveChangesAsync(cancellationToken);

        // New playback data changes the Metadata Snapshot used by generated AI.
        await ingestion.PublishChangeAsync(mediaId, media.CurrentVersion, cancellationToken);
    }

    /// <summary>Sends all queued or processing Proxy jobs again after a Worker reconnects.</summary>
    public async Task SendPendingAsync(Guid workerId, CancellationToken cancellationToken)
    {
        // Processing operations are included as well as Queued ones. The resolution comes from the
        // matching proxy row for the same media and version.
        var pending = await database.ProcessingOperations.AsNoTracking()
            .Where(item =>
                item.AssignedWorkerId == workerId
                && item.Type == ProcessingOperationType.Proxy
                && (item.State == ProcessingOperationState.Queued || item.State == ProcessingOperationState.Processing))
            .Join(database.Proxies.AsNoTracking(),
                operation => new { operation.MediaId, ProcessingVersion = operation.ProcessingVersion },
                proxy => new { proxy.MediaId, proxy.ProcessingVersion },
                (operation, proxy) => new MediaProxyRequest(
                    operation.Id,
                    operation.MediaId,
                    operation.ProcessingVersion,
                    proxy.Resolution))
            .ToListAsync(cancellationToken);

        // Requests are sent one at a time, and their stored states are left unchanged.
        foreach (var request in pending)
        {
            await connections.SendAsync(
                workerId,
                JsonSerializer.SerializeToUtf8Bytes(new WorkerConnectionMessage(
                    "MediaProxyRequest",
                    MediaProxyRequest: request), Json),
                cancellationToken);
        }
    }

    /// <summary>Invalidates the AI input of a media item and removes its Proxy data.</summary>
    public async Task RemoveAsync(Guid mediaId, CancellationToken cancellationToken)
    {
        // Casting to int? makes a missing media item yield null rather than 0, so the exception
        // fires.
        var version = await database.Media.AsNoTracking()
                          .Where(item => item.Id == mediaId)
                          .Select(item => (int?)item.CurrentVersion)
                          .SingleOrDefaultAsync(cancellationToken)
                      ?? throw new InvalidOperationException("Media was not found.");
        // AI input is invalidated before the ingestion service removes the proxy data.
        await ai.InvalidateInputAsync(mediaId, version, cancellationToken);
        await ingestion.RemoveAsync(mediaId, cancellationToken);
    }
}
