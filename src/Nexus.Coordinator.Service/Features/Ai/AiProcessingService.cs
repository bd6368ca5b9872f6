/*
 * Schedules AI analysis of media and keeps the operation records consistent with media, analyses
 * and workers. RunOnceAsync creates queued operations for ready media, takes the oldest queued
 * operation whose input resolves, and gives it to the best machine with spare capacity, either a
 * connected worker or the coordinator itself. The other public methods repair state: they retry
 * failed operations after a backoff, reconcile records against current versions and analyses, and
 * resend or cancel a worker's assignments. They also reset work on a manual retry or when an input
 * is invalidated. All of them share one database context, so Start and Requeue only edit tracked
 * records and nothing is persisted until a later SaveChangesAsync, including the one inside
 * PublishAsync.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Workers;
using Nexus.MediaProcessing;
using Nexus.SystemInformation;
using Nexus.Contracts.Workers;

namespace Nexus.Coordinator.Service.Features.Ai;

/// <summary>
/// The database context is shared by every method, so a SaveChangesAsync in one step also persists
/// whatever earlier steps left pending on tracked entities.
/// </summary>
public sealed class AiProcessingService(
    CoordinatorDbContext database,
    CoordinatorAiService localAi,
    IMediaAnalyzer analyzer,
    AiIngestionService ingestion,
    AiAssignmentNotifier notifier,
    WorkerConnectionRegistry connections,
    MachineInformationReader machineInformation,
    ProcessingFailureJournal failures,
    ILogger<AiProcessingService> logger,
    TimeProvider clock)
{
    /// <summary>
    /// Slots per remote worker; SelectMachineAsync compares it with the larger of the tracked
    /// Processing count and the count the worker reports. The coordinator itself always gets a
    /// capacity of 1.
    /// </summary>
    private const int WorkerConcurrency = 2;
    private const int CreateLimit = 25;

    /// <summary>
    /// Starts at most one operation per call. Missing operations are created first so media that
    /// became eligible can be picked in the same pass.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        await CreateMissingAsync(cancellationToken);

        var next = await NextRunnableAsync(cancellationToken);
        var operation = next.Operation;
        var input = next.Input;
        // Both are null when no queued operation has a Ready input; obsolete and unavailable ones
        // may already have been removed or failed and saved by NextRunnableAsync.
        if (operation is null || input is null)
        {
            return;
        }

        var machine = await SelectMachineAsync(cancellationToken);
        // With no free machine the chosen operation stays Queued and unchanged, so the next call
        // considers it again.
        if (machine is null)
        {
            return;
        }

        // A null WorkerId means the coordinator runs it; the assignment is set before Start so
        // both are saved together.
        operation.AssignedWorkerId = machine.WorkerId;
        Start(operation, input);
        // The Processing state is saved before the worker is notified, so if the send is lost the
        // record still names the worker; SendPendingAsync resends it on reconnect and
        // ReconcileAsync requeues it once the worker is offline.
        await database.SaveChangesAsync(cancellationToken);
        await PublishAsync(operation.MediaId, cancellationToken);
        logger.LogInformation("AI operation {OperationId} attempt {Attempt} selected {Machine} ({Gpu}, {Vram} bytes VRAM).", operation.Id, operation.AttemptCount, machine.Name, machine.GpuModel, machine.VramBytes);
        if (machine.WorkerId is null)
        {
            // Local analysis is awaited inline, so this call returns only after the result has
            // been committed.
            await AnalyzeLocalAsync(operation, input, cancellationToken);
        }
        else
        {
            await notifier.SendAsync(machine.WorkerId.Value, Request(operation, input), cancellationToken);
        }
    }

    /// <summary>
    /// Restarts at most one failed operation per call and returns true when it did, so a caller can
    /// repeat until it gets false.
    /// </summary>
    public async Task<bool> RetryFailedOnceAsync(CancellationToken cancellationToken)
    {
        var now = clock.GetUtcNow();
        // The delay filter runs in memory after ToListAsync because it calls RetryDelay. For
        // example, a failure with AttemptCount 3 becomes eligible 60 seconds after CompletedAt (15
        // × 2²). The oldest failure is tried first.
        var operations = (await database.ProcessingOperations
            .Where(item => item.Type == ProcessingOperationType.Ai && item.State == ProcessingOperationState.Failed)
            .ToListAsync(cancellationToken))
            .Where(item => (item.CompletedAt ?? item.CreatedAt) + RetryDelay(item.AttemptCount) <= now)
            .OrderBy(item => item.CompletedAt ?? item.CreatedAt);
        foreach (var operation in operations)
        {
            var media = await database.Media.AsNoTracking().SingleOrDefaultAsync(item =>
                item.Id == operation.MediaId &&
                item.CurrentVersion == operation.ProcessingVersion &&
                item.State == MediaCatalogState.Ready, cancellationToken);
            // Failed operations for removed, superseded or not-Ready media are left as they are
            // here; ReconcileAsync removes the superseded and removed ones.
            if (media is null)
            {
                continue;
            }

            var analysis = await database.AiAnalyses.SingleOrDefaultAsync(item =>
                item.MediaId == operation.MediaId &&
                item.ProcessingVersion == operation.ProcessingVersion, cancellationToken);
            if (analysis is not null)
            {
                // ExecuteDeleteAsync deletes the tags in the database at once, apart from the
                // later SaveChangesAsync, so the tags are gone even if that save fails.
                await database.AiTags.Where(tag => tag.AnalysisId == analysis.Id)
                    .ExecuteDeleteAsync(cancellationToken);
                analysis.State = MediaProcessState.Pending;
                analysis.Summary = null;
                analysis.Transcript = null;
                analysis.Error = null;
                analysis.CompletedAt = null;
                analysis.ProcessingWorkerId = null;
            }
            // Requeue keeps AttemptCount, so the next Start makes it one higher; the log line
            // below reports that coming attempt.
            Requeue(operation);
            await database.SaveChangesAsync(cancellationToken);
            await PublishAsync(operation.MediaId, cancellationToken);
            if (media.SharedFolderId is { } folderId)
            {
                await ingestion.RefreshFolderAsync(folderId, cancellationToken, true);
            }
            logger.LogInformation("AI operation {OperationId} was automatically restarted for attempt {Attempt}.", operation.Id, operation.AttemptCount + 1);
            // Returning after the first restart limits each call to one operation.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Walks every AI operation and applies the first matching rule: cancel if the media is gone or
    /// its version moved on, reset analyses with a pipeline version below 19, rerun tagless Ready
    /// analyses, copy a finished analysis state onto the operation, or requeue Processing work
    /// whose worker is not online. All record changes are saved once at the end, before the folders
    /// are refreshed.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        // The anonymous projection only carries the tracked record next to its keys; Operation is
        // the same instance that gets modified.
        var operations = (await database.ProcessingOperations
            .Where(item => item.Type == ProcessingOperationType.Ai)
            .ToListAsync(cancellationToken))
            .Select(item => new
            {
                item.Id,
                item.MediaId,
                item.ProcessingVersion,
                Operation = item
            })
            .ToList();
        // The set starts with every shared folder id, so every existing folder is refreshed at the
        // end of each call whether or not anything changed.
        var folderIds = (await database.SharedFolders.AsNoTracking().Select(item => item.Id)
            .ToListAsync(cancellationToken))
            .ToHashSet();
        var changed = false;
        foreach (var item in operations)
        {
            var media = await database.Media.AsNoTracking().SingleOrDefaultAsync(entry => entry.Id == item.MediaId, cancellationToken);
            if (media is null || media.CurrentVersion != item.ProcessingVersion)
            {
                // CancelAsync only marks the record for removal; the deletion is committed by the
                // save after the loop.
                await CancelAsync(item.Operation, media is null ? AiCancellationReason.Removed : AiCancellationReason.Superseded, cancellationToken);
                if (media?.SharedFolderId is { } removedFolderId)
                {
                    folderIds.Add(removedFolderId);
                }
                changed = true;
                continue;
            }

            var analysis = await database.AiAnalyses.AsNoTracking().Where(entry =>
                entry.MediaId == item.MediaId && entry.ProcessingVersion == item.ProcessingVersion)
                .Select(entry => new
                {
                    entry.Id,
                    entry.State,
                    entry.Error,
                    entry.PipelineVersion
                }).FirstOrDefaultAsync(cancellationToken);
            // An analysis below pipeline version 19 is reset and stamped 19, so this branch
            // matches it only once.
            if (analysis is not null && analysis.PipelineVersion < 19)
            {
                // The analysis above was read without tracking, so the entity is loaded again as
                // tracked before it is changed.
                var outdated = await database.AiAnalyses.SingleAsync(entry => entry.Id == analysis.Id, cancellationToken);
                await database.AiTags.Where(tag => tag.AnalysisId == analysis.Id).ExecuteDeleteAsync(cancellationToken);
                outdated.State = MediaProcessState.Pending;
                outdated.PipelineVersion = 19;
                outdated.Summary = null;
                outdated.Transcript = null;
                outdated.Error = null;
                outdated.CompletedAt = null;
                Requeue(item.Operation);
                if (media.SharedFolderId is { } refreshFolderId)
                {
                    folderIds.Add(refreshFolderId);
                }
                changed = true;
            }
            else if (analysis?.State == MediaProcessState.Ready && media.Type != MediaType.Audio && item.Operation.AttemptCount < 2 &&
                !await database.AiTags.AsNoTracking().AnyAsync(tag => tag.AnalysisId == analysis.Id, cancellationToken))
            {
                var stored = await database.AiAnalyses.SingleAsync(entry => entry.Id == analysis.Id, cancellationToken);
                stored.State = MediaProcessState.Pending;
                stored.Summary = null;
                stored.Transcript = null;
                stored.Error = null;
                stored.CompletedAt = null;
                Requeue(item.Operation);
                if (media.SharedFolderId is { } folderId)
                {
                    folderIds.Add(folderId);
                }
                changed = true;
            }
            else if (analysis?.State is MediaProcessState.Ready or MediaProcessState.Failed)
            {
                // Completed or Failed follows the analysis; an existing CompletedAt is kept
                // because of ??=.
                var state = analysis.State == MediaProcessState.Ready ? ProcessingOperationState.Completed : ProcessingOperationState.Failed;
                if (item.Operation.State != state)
                {
                    item.Operation.State = state;
                    item.Operation.Error = analysis.Error;
                    item.Operation.CompletedAt ??= clock.GetUtcNow();
                    changed = true;
                }
            }
            else if (item.Operation.State == ProcessingOperationState.Processing &&
                (item.Operation.AssignedWorkerId is not { } workerId || !connections.IsOnline(workerId)))
            {
                Requeue(item.Operation);
                if (media.SharedFolderId is { } folderId)
                {
                    folderIds.Add(folderId);
                }
                changed = true;
            }
        }
        if (changed)
        {
            await database.SaveChangesAsync(cancellationToken);
        }

        foreach (var folderId in folderIds)
        {
            await ingestion.RefreshFolderAsync(folderId, cancellationToken, true);
        }
    }

    /// <summary>
    /// Resends every Processing assignment of this worker, rebuilt from a fresh input resolution.
    /// When the input no longer resolves to Ready, the worker is told to cancel with reason
    /// Superseded and the operation is requeued. Only the requeued operations need saving and
    /// publishing.
    /// </summary>
    public async Task SendPendingAsync(Guid workerId, CancellationToken cancellationToken)
    {
        var operations = await database.ProcessingOperations.Where(item =>
            item.Type == ProcessingOperationType.Ai &&
            item.State == ProcessingOperationState.Processing &&
            item.AssignedWorkerId == workerId)
            .ToListAsync(cancellationToken);
        var changed = new List<Guid>();
        foreach (var operation in operations)
        {
            // Input is non-null only for a Ready disposition, so Waiting, Unavailable and Obsolete
            // all take the cancel branch.
            var input = (await ResolveInputAsync(operation, cancellationToken)).Input;
            if (input is not null)
            {
                await notifier.SendAsync(workerId, Request(operation, input), cancellationToken);
            }
            else
            {
                await notifier.CancelAsync(workerId, new CancelMediaAiRequest(
                    operation.Id,
                    operation.MediaId,
                    operation.ProcessingVersion,
                    AiCancellationReason.Superseded), cancellationToken);
                Requeue(operation);
                changed.Add(operation.MediaId);
            }
        }
        // Sending changes no records, so without a requeue there is nothing to save.
        if (changed.Count == 0)
        {
            return;
        }
        await database.SaveChangesAsync(cancellationToken);
        // Distinct publishes each media once even when several of its operations were requeued.
        foreach (var mediaId in changed.Distinct())
        {
            await PublishAsync(mediaId, cancellationToken);
        }
    }

    /// <summary>
    /// Compares what the worker says it holds with what the database assigns to it. Every reported
    /// operation id that is not a Processing assignment for this worker gets one Reassigned cancel;
    /// duplicate ids in the report are sent only once. Then all real assignments are resent.
    /// </summary>
    public async Task ReconcileWorkerInventoryAsync(
        Guid workerId,
        IReadOnlyList<AiOperationInventoryItem> inventory,
        CancellationToken cancellationToken)
    {
        var assignedIds = (await database.ProcessingOperations.AsNoTracking()
            .Where(item => item.Type == ProcessingOperationType.Ai && item.State == ProcessingOperationState.Processing && item.AssignedWorkerId == workerId)
            .Select(item => item.Id)
            .ToListAsync(cancellationToken)).ToHashSet();
        foreach (var item in inventory
            .DistinctBy(item => item.OperationId)
            .Where(item => !assignedIds.Contains(item.OperationId)))
        {
            await notifier.CancelAsync(workerId, new CancelMediaAiRequest(item.OperationId, item.MediaId, item.ProcessingVersion, AiCancellationReason.Reassigned), cancellationToken);
        }
        await SendPendingAsync(workerId, cancellationToken);
    }

    /// <summary>
    /// Takes all Processing assignments back from a worker: each one gets a Reassigned cancel and
    /// is requeued, then one save commits them, and an update is published for each operation's
    /// media.
    /// </summary>
    public async Task ReturnWorkerAsync(Guid workerId, CancellationToken cancellationToken)
    {
        var operations = await database.ProcessingOperations.Where(item =>
            item.Type == ProcessingOperationType.Ai &&
            item.State == ProcessingOperationState.Processing &&
            item.AssignedWorkerId == workerId)
            .ToListAsync(cancellationToken);
        if (operations.Count == 0)
        {
            return;
        }
        foreach (var operation in operations)
        {
            await notifier.CancelAsync(workerId, new CancelMediaAiRequest(operation.Id, operation.MediaId, operation.ProcessingVersion, AiCancellationReason.Reassigned), cancellationToken);
            Requeue(operation);
        }
        await database.SaveChangesAsync(cancellationToken);
        foreach (var operation in operations)
        {
            await PublishAsync(operation.MediaId, cancellationToken);
        }
    }

    /// <summary>
    /// Manual retry for the current version of a Ready media. It throws if the media is missing or
    /// not Ready, and does nothing if no operation exists for that version.
    /// </summary>
    public async Task RetryAsync(Guid mediaId, CancellationToken cancellationToken)
    {
        var media = await database.Media.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == mediaId && item.State == MediaCatalogState.Ready, cancellationToken)
            ?? throw new InvalidOperationException("Media was not found.");
        var operation = await database.ProcessingOperations.SingleOrDefaultAsync(item =>
            item.MediaId == mediaId &&
            item.ProcessingVersion == media.CurrentVersion &&
            item.Type == ProcessingOperationType.Ai, cancellationToken);
        if (operation is null)
        {
            return;
        }
        // Requeue is the only step that clears AssignedWorkerId, so any worker still recorded on
        // the operation is sent a cancel, whatever the state.
        if (operation.AssignedWorkerId is { } workerId)
        {
            await notifier.CancelAsync(workerId, new CancelMediaAiRequest(operation.Id, operation.MediaId, operation.ProcessingVersion, AiCancellationReason.Reassigned), cancellationToken);
        }
        Requeue(operation);
        // Resetting AttemptCount restarts the retry backoff at 15 seconds and re-enables
        // ReconcileAsync's tagless rerun, which needs fewer than 2 attempts.
        operation.AttemptCount = 0;
        var analysis = await database.AiAnalyses.SingleOrDefaultAsync(item =>
            item.MediaId == mediaId && item.ProcessingVersion == media.CurrentVersion, cancellationToken);
        if (analysis is not null)
        {
            await database.AiTags.Where(tag => tag.AnalysisId == analysis.Id).ExecuteDeleteAsync(cancellationToken);
            analysis.State = MediaProcessState.Pending;
            analysis.Summary = null;
            analysis.Transcript = null;
            analysis.Error = null;
            analysis.CompletedAt = null;
        }
        await database.SaveChangesAsync(cancellationToken);
        await PublishAsync(mediaId, cancellationToken);
        if (media.SharedFolderId is { } folderId)
        {
            await ingestion.RefreshFolderAsync(folderId, cancellationToken, true);
        }
    }

    /// <summary>
    /// Called when the input for a given media version is no longer valid. Nothing happens if
    /// neither an operation nor an analysis exists. An analysis without an operation gets a fresh
    /// queued operation with no input fields; Start fills them in later.
    /// </summary>
    public async Task InvalidateInputAsync(Guid mediaId, int processingVersion, CancellationToken cancellationToken)
    {
        var operation = await database.ProcessingOperations.SingleOrDefaultAsync(item =>
            item.MediaId == mediaId && item.ProcessingVersion == processingVersion && item.Type == ProcessingOperationType.Ai, cancellationToken);
        var analysis = await database.AiAnalyses.SingleOrDefaultAsync(item =>
            item.MediaId == mediaId && item.ProcessingVersion == processingVersion, cancellationToken);
        if (operation is null && analysis is null)
        {
            return;
        }
        if (operation is null)
        {
            operation = new ProcessingOperationRecord
            {
                Id = Guid.NewGuid(),
                MediaId = mediaId,
                ProcessingVersion = processingVersion,
                Type = ProcessingOperationType.Ai,
                State = ProcessingOperationState.Queued,
                CreatedAt = clock.GetUtcNow()
            };
            database.ProcessingOperations.Add(operation);
        }
        else
        {
            // A cancel is sent to any worker still recorded before its assignment is dropped.
            if (operation.AssignedWorkerId is { } workerId)
            {
                await notifier.CancelAsync(workerId, new CancelMediaAiRequest(operation.Id, operation.MediaId, operation.ProcessingVersion, AiCancellationReason.Reassigned), cancellationToken);
            }
            Requeue(operation);
            // Clearing the stored input means InputPathAsync can no longer match the old artifact
            // id or checksum for this operation.
            operation.InputArtifactId = null;
            operation.InputArtifactType = null;
            operation.InputLength = null;
            operation.InputChecksum = null;
            operation.Progress = null;
            operation.Error = null;
            operation.CompletedAt = null;
        }
        if (analysis is not null)
        {
            await database.AiTags.Where(tag => tag.AnalysisId == analysis.Id).ExecuteDeleteAsync(cancellationToken);
            analysis.State = MediaProcessState.Pending;
            analysis.Summary = null;
            analysis.Transcript = null;
            analysis.Error = null;
            analysis.CompletedAt = null;
            analysis.ProcessingWorkerId = null;
        }
        await database.SaveChangesAsync(cancellationToken);
        await PublishAsync(mediaId, cancellationToken);
        // The media was not loaded here, so its folder id is read separately; the result is null
        // when the media is missing or has no folder.
        if (await database.Media.AsNoTracking()
            .Where(item => item.Id == mediaId)
            .Select(item => item.SharedFolderId)
            .SingleOrDefaultAsync(cancellationToken) is { } folderId)
        {
            await ingestion.RefreshFolderAsync(folderId, cancellationToken, true);
        }
    }

    /// <summary>
    /// Cancels AI operations for every version of the media. CancelAsync only removes the records
    /// from the context, so the caller must call SaveChangesAsync.
    /// </summary>
    public async Task CancelForMediaAsync(Guid mediaId, AiCancellationReason reason, CancellationToken cancellationToken)
    {
        var operations = await database.ProcessingOperations.Where(item =>
            item.MediaId == mediaId && item.Type == ProcessingOperationType.Ai)
            .ToListAsync(cancellationToken);
        foreach (var operation in operations)
        {
            await CancelAsync(operation, reason, cancellationToken);
        }
    }

    /// <summary>
    /// Like CancelForMediaAsync, but only for versions below currentVersion and always with reason
    /// Superseded; it does not save either.
    /// </summary>
    public async Task SupersedeAsync(Guid mediaId, int currentVersion, CancellationToken cancellationToken)
    {
        var operations = await database.ProcessingOperations.Where(item =>
            item.MediaId == mediaId && item.Type == ProcessingOperationType.Ai &&
            item.ProcessingVersion < currentVersion)
            .ToListAsync(cancellationToken);
        foreach (var operation in operations)
        {
            await CancelAsync(operation, AiCancellationReason.Superseded, cancellationToken);
        }
    }

    /// <summary>
    /// Lets a worker read its input by artifact id only while that operation is Processing and
    /// assigned to it. The input is resolved again and must still have the artifact id and checksum
    /// recorded at Start, otherwise the call throws instead of returning a path to a replaced file.
    /// </summary>
    public async Task<string> InputPathAsync(Guid workerId, Guid artifactId, CancellationToken cancellationToken)
    {
        var operation = await database.ProcessingOperations.AsNoTracking().SingleOrDefaultAsync(item =>
            item.InputArtifactId == artifactId && item.Type == ProcessingOperationType.Ai &&
            item.State == ProcessingOperationState.Processing && item.AssignedWorkerId == workerId, cancellationToken)
            ?? throw new InvalidOperationException("AI operation was not found.");
        var input = (await ResolveInputAsync(operation, cancellationToken)).Input
            ?? throw new InvalidOperationException("AI input is not ready.");
        if (input.ArtifactId != operation.InputArtifactId || input.Checksum != operation.InputChecksum)
        {
            throw new InvalidOperationException("AI input no longer matches this assignment.");
        }
        return input.Path;
    }

    /// <summary>
    /// Creates queued operations for ready media whose current version has none, at most 25 per
    /// pass and oldest published first; media whose input is not ready yet take none of the 25.
    /// It does nothing while no machine anywhere can run AI, so creation waits until capacity
    /// exists.
    /// </summary>
    private async Task CreateMissingAsync(CancellationToken cancellationToken)
    {
        if (!await AnyReadyAiMachineAsync(cancellationToken))
        {
            return;
        }

        // Filtering runs in the database; ordering by PublishedAt and then Id runs in memory on
        // the loaded list.
        var outdated = (await database.Media.AsNoTracking().Where(item =>
            item.State == MediaCatalogState.Ready &&
            !database.ProcessingOperations.Any(operation =>
                operation.MediaId == item.Id &&
                operation.ProcessingVersion == item.CurrentVersion &&
                operation.Type == ProcessingOperationType.Ai))
            .ToListAsync(cancellationToken))
            .OrderBy(item => item.PublishedAt).ThenBy(item => item.Id)
            .ToList();
        var folderIds = new HashSet<Guid>();
        var created = 0;
        foreach (var media in outdated.TakeWhile(_ => created < CreateLimit))
        {
            // The media overload never returns Obsolete. Media with a Waiting or Unavailable input
            // get no operation and are checked again on the next pass.
            var input = (await ResolveInputAsync(media, cancellationToken)).Input;
            if (input is not null)
            {
                database.ProcessingOperations.Add(new ProcessingOperationRecord
                {
                    Id = Guid.NewGuid(),
                    MediaId = media.Id,
                    ProcessingVersion = media.CurrentVersion,
                    Type = ProcessingOperationType.Ai,
                    State = ProcessingOperationState.Queued,
                    InputArtifactId = input.ArtifactId,
                    InputArtifactType = input.Type,
                    InputLength = input.Length,
                    InputChecksum = input.Checksum,
                    CreatedAt = clock.GetUtcNow()
                });
                created++;
                if (media.SharedFolderId is { } folderId)
                {
                    folderIds.Add(folderId);
                }
            }
        }
        // Folders are refreshed only after the save, once the new operations are stored.
        if (folderIds.Count > 0 || outdated.Count > 0)
        {
            await database.SaveChangesAsync(cancellationToken);
            foreach (var folderId in folderIds)
            {
                await ingestion.RefreshFolderAsync(folderId, cancellationToken, true);
            }
        }
    }

    /// <summary>
    /// Scans queued operations oldest first. An operation whose input is still Waiting matches no
    /// case and stays queued. Obsolete ones are removed and saved immediately. Unavailable ones are
    /// marked Failed, which makes them eligible for RetryFailedOnceAsync after the backoff. The
    /// first Ready one is returned; default gives both values as null.
    /// </summary>
    private async Task<(ProcessingOperationRecord? Operation, AiInput? Input)> NextRunnableAsync(CancellationToken cancellationToken)
    {
        var operations = (await database.ProcessingOperations
            .Where(item => item.Type == ProcessingOperationType.Ai && item.State == ProcessingOperationState.Queued)
            .ToListAsync(cancellationToken))
            .OrderBy(item => item.CreatedAt).ThenBy(item => item.Id);
        foreach (var operation in operations)
        {
            var resolution = await ResolveInputAsync(operation, cancellationToken);
            switch (resolution.Disposition)
            {
                case AiInputDisposition.Ready:
                    return (operation, resolution.Input);
                case AiInputDisposition.Obsolete:
                    await CancelAsync(operation, AiCancellationReason.Superseded, cancellationToken);
                    await database.SaveChangesAsync(cancellationToken);
                    break;
                case AiInputDisposition.Unavailable:
                    operation.State = ProcessingOperationState.Failed;
                    operation.Error = resolution.Error;
                    operation.CompletedAt = clock.GetUtcNow();
                    await database.SaveChangesAsync(cancellationToken);
                    await PublishAsync(operation.MediaId, cancellationToken);
                    break;
            }
        }
        return default;
    }

    /// <summary>
    /// Runs the analyzer in-process and turns any failure other than cancellation into an error
    /// result, with the message cut to 1000 characters. Success and failure both go to
    /// ingestion.CommitAsync; only a Stale disposition is handled here, by requeueing the
    /// operation.
    /// </summary>
    private async Task AnalyzeLocalAsync(ProcessingOperationRecord operation, AiInput input, CancellationToken cancellationToken)
    {
        MediaAiResult result;
        try
        {
            var analysis = await analyzer.AnalyzeAsync(input.Path, input.ProcessingType, cancellationToken);
            result = new MediaAiResult(
                operation.Id,
                operation.MediaId,
                operation.ProcessingVersion,
                input.Checksum,
                analysis.Tags.Select(tag => new MediaAiTag(tag.Value, tag.Category, tag.Confidence, tag.Embedding)).ToList(),
                analysis.Transcript,
                analysis.Summary,
                null);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // CancellationToken.None lets the failure be recorded without depending on the
            // caller's token.
            await failures.RecordAsync(
                "AI",
                operation.MediaId,
                operation.Id,
                operation.AttemptCount,
                error.Message,
                error,
                null,
                CancellationToken.None);
            logger.LogError(error, "Local AI operation {OperationId} attempt {Attempt} failed.", operation.Id, operation.AttemptCount);
            result = new MediaAiResult(operation.Id, operation.MediaId, operation.ProcessingVersion, input.Checksum, [], null, null, Short(error.Message));
        }
        var commit = await ingestion.CommitAsync(null, result, cancellationToken);
        if (commit.Disposition != AiCommitDisposition.Stale)
        {
            return;
        }
        Requeue(operation);
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// True if the coordinator is ready, or if any approved worker reports AI enabled with
    /// readiness "Ready". Unlike SelectMachineAsync it ignores connection and load, so operations
    /// can be created while no machine can take them yet.
    /// </summary>
    private async Task<bool> AnyReadyAiMachineAsync(CancellationToken cancellationToken)
    {
        if (await localAi.IsReadyAsync(cancellationToken))
        {
            return true;
        }

        return (await database.Workers.AsNoTracking()
            .Where(worker => worker.RegistrationState == WorkerRegistrationState.Approved)
            .Join(
                database.WorkerSystemInformation.AsNoTracking(),
                worker => worker.Id,
                facts => facts.WorkerId,
                (worker, facts) => facts)
            .Where(facts => facts.AiEnabled == true && facts.AiReadiness == "Ready")
            .AnyAsync(cancellationToken));
    }

    /// <summary>
    /// Builds the list of machines that can take one more operation and picks one. A worker's load
    /// is the larger of its tracked Processing count and its reported AiCount. The coordinator
    /// joins the list only when it is ready and runs nothing. Machines are ordered by most video
    /// memory, then lowest load ratio, then name. For example, with workers A at 8 GiB and 1/2 and
    /// B at 8 GiB and 0/2, B wins; a local machine at 24 GiB and 0/1 would beat both.
    /// </summary>
    private async Task<AiMachine?> SelectMachineAsync(CancellationToken cancellationToken)
    {
        var candidates = (await database.Workers.AsNoTracking()
            .Where(worker => worker.RegistrationState == WorkerRegistrationState.Approved)
            .Join(
                database.WorkerSystemInformation.AsNoTracking(),
                worker => worker.Id,
                facts => facts.WorkerId,
                (worker, facts) => new { worker.Id, facts.AiEnabled, facts.AiReadiness, Reported = facts.AiCount, worker.Name })
            .Where(item => item.AiEnabled == true && item.AiReadiness == "Ready")
            .ToListAsync(cancellationToken));
        var assigned = await database.ProcessingOperations.AsNoTracking()
            .Where(item => item.Type == ProcessingOperationType.Ai && item.State == ProcessingOperationState.Processing && item.AssignedWorkerId != null)
            .GroupBy(item => item.AssignedWorkerId!.Value)
            .Select(group => new { WorkerId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(item => item.WorkerId, item => item.Count, cancellationToken);
        // The candidate id list becomes a Contains filter, so only GPU rows of eligible workers
        // are loaded.
        var gpuRows = await database.WorkerGpus.AsNoTracking()
            .Where(item => candidates.Select(candidate => candidate.Id).Contains(item.WorkerId))
            .ToListAsync(cancellationToken);
        var machines = candidates
            .Select(item =>
            {
                // The GPU with the most video memory represents the worker; a missing memory value
                // counts as 0.
                var gpu = gpuRows
                    .Where(row => row.WorkerId == item.Id)
                    .OrderByDescending(row => row.VideoMemoryBytes ?? 0)
                    .FirstOrDefault();
                return new AiMachine(
                    item.Id,
                    item.Name,
                    gpu?.Model,
                    gpu?.VideoMemoryBytes ?? 0,
                    Math.Max(assigned.GetValueOrDefault(item.Id), item.Reported ?? 0),
                    WorkerConcurrency);
            })
            .Where(item => item.Load < item.Capacity && connections.IsOnline(item.WorkerId!.Value))
            .ToList();
        if (await localAi.IsReadyAsync(cancellationToken))
        {
            var gpu = machineInformation.Read(null).Gpus?.OrderByDescending(item => item.VideoMemoryBytes ?? 0).FirstOrDefault();
            var localLoad = await database.ProcessingOperations.AsNoTracking().CountAsync(item => item.Type == ProcessingOperationType.Ai && item.State == ProcessingOperationState.Processing && item.AssignedWorkerId == null, cancellationToken);
            // Local work is identified by a null AssignedWorkerId, and local capacity is 1.
            if (localLoad < 1)
            {
                machines.Add(new AiMachine(null, Environment.MachineName, gpu?.Model, gpu?.VideoMemoryBytes ?? 0, localLoad, 1));
            }
        }
        return machines.OrderByDescending(item => item.VramBytes)
            .ThenBy(item => (double)item.Load / item.Capacity)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// A null WorkerId stands for the coordinator itself.
    /// </summary>
    private sealed record AiMachine(Guid? WorkerId, string Name, string? GpuModel, long VramBytes, int Load, int Capacity);

    /// <summary>
    /// The delay is 15 s × 2^(attempt−1), with the exponent clamped to 0–5 and the result capped at
    /// 300 s. Attempts 0 and 1 give 15 s, 2 gives 30 s, 3 gives 60 s, 4 gives 120 s and 5 gives 240
    /// s; 6 or more would give 480 s, which is capped to 300 s.
    /// </summary>
    private static TimeSpan RetryDelay(int attemptCount) =>
        TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Clamp(attemptCount - 1, 0, 5))));

    /// <summary>
    /// Notifies the assigned worker, if any, then marks the record deleted; the deletion happens at
    /// the caller's next SaveChangesAsync.
    /// </summary>
    private async Task CancelAsync(ProcessingOperationRecord operation, AiCancellationReason reason, CancellationToken cancellationToken)
    {
        if (operation.AssignedWorkerId is { } workerId)
        {
            await notifier.CancelAsync(workerId, new CancelMediaAiRequest(operation.Id, operation.MediaId, operation.ProcessingVersion, reason), cancellationToken);
        }
        database.ProcessingOperations.Remove(operation);
    }

    /// <summary>
    /// Moves an operation to Processing without saving. An existing StartedAt is kept; the input
    /// fields are overwritten so InputPathAsync checks against the input chosen for this attempt.
    /// </summary>
    private void Start(ProcessingOperationRecord operation, AiInput input)
    {
        operation.State = ProcessingOperationState.Processing;
        operation.StartedAt ??= clock.GetUtcNow();
        operation.AttemptCount++;
        operation.InputArtifactId = input.ArtifactId;
        operation.InputArtifactType = input.Type;
        operation.InputLength = input.Length;
        operation.InputChecksum = input.Checksum;
        operation.Error = null;
    }

    /// <summary>
    /// Returns an operation to Queued without saving. AttemptCount and the input fields are kept,
    /// which the backoff and the tagless-rerun limit both depend on.
    /// </summary>
    private static void Requeue(ProcessingOperationRecord operation)
    {
        operation.State = ProcessingOperationState.Queued;
        operation.AssignedWorkerId = null;
        operation.StartedAt = null;
        operation.CompletedAt = null;
        operation.Progress = null;
        operation.Error = null;
    }

    /// <summary>
    /// Because this also saves, any changes still pending in the shared context are persisted here
    /// as well.
    /// </summary>
    private async Task PublishAsync(Guid mediaId, CancellationToken cancellationToken)
    {
        await ingestion.AddProcessingUpdateAsync(mediaId, cancellationToken);
        await database.SaveChangesAsync(cancellationToken);
    }

    private async Task<AiInputResolution> ResolveInputAsync(ProcessingOperationRecord operation, CancellationToken cancellationToken)
    {
        var media = await database.Media.AsNoTracking().SingleOrDefaultAsync(item => item.Id == operation.MediaId, cancellationToken);
        // A missing media gives a null CurrentVersion, which never equals the int version, so
        // removed media count as Obsolete just like superseded ones.
        return media?.CurrentVersion != operation.ProcessingVersion
            ? new AiInputResolution(AiInputDisposition.Obsolete, null, null)
            : await ResolveInputAsync(media, cancellationToken);
    }

    private async Task<AiInputResolution> ResolveInputAsync(MediaRecord media, CancellationToken cancellationToken)
    {
        // Images prefer the original file when it sits in a coordinator-local folder (no
        // WorkerId), is Available, is non-empty and has a 64-character checksum. Otherwise the
        // current-version thumbnail is used: Waiting if no thumbnail exists yet, Unavailable if
        // its file is missing.
        if (media.Type == MediaType.Image)
        {
            var source = await database.MediaSourceLocations.AsNoTracking().Where(source =>
                source.MediaId == media.Id &&
                source.IsCurrent &&
                source.WorkerId == null &&
                source.Availability == OriginalAvailability.Available)
                .Join(database.SharedFolders.AsNoTracking(), source => source.SharedFolderId,
                    folder => folder.Id, (source, folder) => new
                    {
                        source.Id,
                        source.RelativePath,
                        source.SourceChecksum,
                        folder.LocalPath
                    }).FirstOrDefaultAsync(cancellationToken);
            // SafeLocalPath returns null for a missing root or a path outside it, which falls
            // through to the thumbnail.
            var path = source is null ? null : SafeLocalPath(source.LocalPath, source.RelativePath);
            if (path is not null && File.Exists(path))
            {
                var length = new FileInfo(path).Length;
                if (length > 0 && source!.SourceChecksum.Length == 64)
                {
                    return new AiInputResolution(
                        AiInputDisposition.Ready,
                        new AiInput(source.Id, path, length, source.SourceChecksum, AiInputType.Original, MediaFileType.Image, Nexus.Contracts.Media.MediaFileType.Image),
                        null);
                }
            }

            var thumbnail = await database.Thumbnails.AsNoTracking().SingleOrDefaultAsync(item =>
                item.MediaId == media.Id && item.ProcessingVersion == media.CurrentVersion, cancellationToken);
            if (thumbnail is null)
            {
                return new AiInputResolution(AiInputDisposition.Waiting, null, null);
            }
            return !File.Exists(thumbnail.StoragePath)
                ? new AiInputResolution(AiInputDisposition.Unavailable, null, "The Coordinator Thumbnail is missing.")
                : new AiInputResolution(
                    AiInputDisposition.Ready,
                    new AiInput(thumbnail.Id, thumbnail.StoragePath, thumbnail.Length, thumbnail.Checksum,
                        AiInputType.Thumbnail, MediaFileType.Image, Nexus.Contracts.Media.MediaFileType.Image),
                    null);
        }

        // Audio and video use the current-version proxy: Waiting while it is absent, Pending or
        // Processing; Unavailable if it failed or lacks a path, checksum, length or file on disk.
        var proxy = await database.Proxies.AsNoTracking().SingleOrDefaultAsync(item =>
            item.MediaId == media.Id && item.ProcessingVersion == media.CurrentVersion, cancellationToken);
        if (proxy is null || proxy.State is MediaProcessState.Pending or MediaProcessState.Processing)
        {
            return new AiInputResolution(AiInputDisposition.Waiting, null, null);
        }
        if (proxy.State == MediaProcessState.Failed)
        {
            return new AiInputResolution(AiInputDisposition.Unavailable, null, "The Coordinator Proxy this analysis needs failed.");
        }
        if (proxy.StoragePath is null || proxy.Checksum is null || proxy.Length is null || !File.Exists(proxy.StoragePath))
        {
            return new AiInputResolution(AiInputDisposition.Unavailable, null, "The Coordinator Proxy is missing.");
        }

        var type = media.Type == MediaType.Audio ? MediaFileType.Audio : MediaFileType.Video;
        var contractType = media.Type == MediaType.Audio ? Nexus.Contracts.Media.MediaFileType.Audio : Nexus.Contracts.Media.MediaFileType.Video;
        return new AiInputResolution(
            AiInputDisposition.Ready,
            new AiInput(proxy.Id, proxy.StoragePath, proxy.Length.Value, proxy.Checksum,
                AiInputType.Proxy, type, contractType),
            null);
    }

    /// <summary>
    /// Resolves relativePath under root and returns null if the result leaves it. For example, root
    /// "/shares/a" with "../b/x.jpg" resolves to "/shares/b/x.jpg", which lacks the prefix
    /// "/shares/a/" and gives null. The trailing separator keeps "/shares/ab" from matching
    /// "/shares/a". The comparison ignores case.
    /// </summary>
    private static string? SafeLocalPath(string? root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }
        var rootPath = Path.GetFullPath(root);
        var path = Path.GetFullPath(Path.Combine(rootPath, relativePath));
        var prefix = rootPath.EndsWith(Path.DirectorySeparatorChar) ? rootPath : rootPath + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>
    /// The wire request takes the type, length and checksum from the input resolved now, not from
    /// the fields stored on the operation.
    /// </summary>
    private static AnalyzeMediaRequest Request(ProcessingOperationRecord operation, AiInput input) => new(
        operation.Id, operation.MediaId, operation.ProcessingVersion, input.ContractType, input.ArtifactId,
        input.Type,
        input.Length, input.Checksum);
    /// <summary>
    /// Keeps at most the first 1000 characters; shorter strings are returned whole.
    /// </summary>
    private static string Short(string value) => value[..Math.Min(value.Length, 1000)];

    /// <summary>
    /// Waiting means the input may still appear, so the operation stays queued. Unavailable fails
    /// the operation with an error. Obsolete removes it.
    /// </summary>
    private enum AiInputDisposition
    {
        Ready,
        Waiting,
        Unavailable,
        Obsolete,
    }

    private sealed record AiInputResolution(
        AiInputDisposition Disposition,
        AiInput? Input,
        string? Error);

    /// <summary>
    /// ProcessingType is passed to the local analyzer, while ContractType goes into the request
    /// sent to workers.
    /// </summary>
    private sealed record AiInput(
        Guid ArtifactId,
        string Path,
        long Length,
        string Checksum,
        AiInputType Type,
        MediaFileType ProcessingType,
        Nexus.Contracts.Media.MediaFileType ContractType);
}
