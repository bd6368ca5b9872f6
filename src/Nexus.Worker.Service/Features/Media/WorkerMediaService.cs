/*
 * Runs the worker's media pipeline. It turns files found in shared folders into ProcessingJob
 * rows, prepares each job's metadata, thumbnail and optional proxy in a per-version temporary
 * directory, uploads them to the coordinator, and serves later proxy, Original-file and removal
 * requests. RunMediaOnceAsync and RunProxyOnceAsync are separate passes over the same rows, and
 * the string State moves through Queued, Processing, Ready, Uploading and Completed, with Failed
 * returning to Queued. Most steps create their own DI scope and DbContext, and they save a state
 * change before long work begins. The media.json written into the job directory carries the upload
 * request between preparation, proxy generation and upload.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Worker.Service.Data;
using Nexus.Worker.Service.Features.Connection;
using Nexus.Worker.Service.Features.SharedFolders;
using Nexus.Worker.Service.Options;
using Nexus.FileTransfer;
using Nexus.MediaProcessing;
using Nexus.SharedFolders;

namespace Nexus.Worker.Service.Features.Media;

/// <summary>
/// Is created with its collaborators through a primary constructor. The only mutable instance state
/// is the reconciliation throttle below, so that throttle holds only when the same instance is
/// reused across passes.
/// </summary>
public sealed class WorkerMediaService(
    IServiceScopeFactory scopes,
    SharedFolderScanner scanner,
    MediaProcessor mediaProcessor,
    IMetadataReader metadataReader,
    IProxyGenerator proxyGenerator,
    WorkerMediaTransferClient transfer,
    WorkerSharedFolderService sharedFolders,
    WorkerRuntimeState runtime,
    ProcessingFailureJournal failures,
    ILogger<WorkerMediaService> logger,
    WorkerOptions options)
{
    /// <summary>
    /// Is the earliest time ReconcileCompletedMediaAsync may query again. It starts at MinValue, so
    /// the first online pass checks at once, and it lives only in memory, so a restart clears it.
    /// </summary>
    private DateTimeOffset nextAvailabilityCheck = DateTimeOffset.MinValue;

    /// <summary>
    /// Handles at most one queued job and one upload per folder per call. Folders that are not
    /// approved are still scanned and processed, but their uploads wait until approval while
    /// online.
    /// </summary>
    public async Task RunMediaOnceAsync(CancellationToken cancellationToken)
    {
        // Runs first, so a job it requeues can be processed later in this same pass when its
        // folder is read.
        await RetryFailedMediaOnceAsync(cancellationToken);
        foreach (var folder in await ReadFoldersAsync(cancellationToken))
        {
            await DiscoverAsync(folder, cancellationToken);
            await ProcessMediaNextAsync(folder.Id, cancellationToken);
            if (folder.ApprovalState == SharedFolderApprovalState.Approved && runtime.IsOnline)
                await UploadMediaNextAsync(folder.Id, cancellationToken);
            await UpdateFolderProxyStateAsync(folder.Id, cancellationToken);
        }

        if (runtime.IsOnline)
            await ReconcileCompletedMediaAsync(cancellationToken);
    }

    /// <summary>
    /// Asks the coordinator which completed media versions it lacks and requeues those jobs, so the
    /// normal pipeline prepares and uploads them again under the same ProcessingVersion.
    /// </summary>
    private async Task ReconcileCompletedMediaAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        if (now < nextAvailabilityCheck)
            return;

        // The next check time is advanced before any query or call. A pass that throws therefore
        // still waits 30 seconds before trying again.
        nextAvailabilityCheck = now.AddSeconds(30);
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        var completed = await database.ProcessingJobs
            .Where(job =>
                job.State == "Completed" &&
                !job.RemovalPending &&
                job.SourceChecksum != null)
            .ToListAsync(cancellationToken);

        // Sends the availability query in groups of 500. For example, 1,200 completed jobs make
        // three calls, with 500, 500 and 200 items.
        foreach (var batch in completed.Chunk(500))
        {
            var items = batch
                .Select(job => new MediaAvailabilityItem(
                    job.MediaId,
                    job.SharedFolderId,
                    job.ProcessingVersion,
                    job.SourceChecksum!))
                .ToList();
            // Missing items come back as media ids, and jobs are matched to them by MediaId alone.
            var missing = (await transfer.ReadMissingMediaAsync(items, cancellationToken)).ToHashSet();
            foreach (var job in batch.Where(job => missing.Contains(job.MediaId)))
            {
                // Clears any leftovers such as a later proxy, then rebuilds the path from the
                // current DataRoot before processing writes into it again.
                DeleteDirectory(job.TemporaryDirectory);
                job.TemporaryDirectory = TemporaryDirectory(job.MediaId, job.ProcessingVersion);
                job.State = "Queued";
                // Only Video and Audio jobs get a fresh Pending proxy. Any open proxy operation
                // and the AI fields are cleared, so the requeued version starts clean.
                job.ProxyState = AppliesToProxy(job.MediaType) ? ProxyState.Pending : null;
                job.ProxyOperationId = null;
                job.ProxyError = null;
                job.AiState = null;
                job.AiError = null;
                job.LastError = null;
                job.UpdatedAt = now;
            }
        }

        // Saves once after all batches. If any batch call throws, none of this pass's resets is
        // stored.
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// One pass reports at most one failed requested proxy, uploads at most one requested proxy
    /// made while offline, then makes at most one pending proxy: for a Ready job from the metadata
    /// in its media.json, which then records the proxy result, and for a completed job (a proxy
    /// requested later) from the source file itself, uploaded at once.
    /// </summary>
    public async Task RunProxyOnceAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // Closes at most one failed requested proxy with the coordinator before new work starts.
        await ReportProxyFailureNextAsync(database, cancellationToken);
        // Matches a requested proxy that finished while offline: it is still Ready and still holds
        // its operation id.
        var ready = runtime.IsOnline
            ? await database.ProcessingJobs.FirstOrDefaultAsync(item =>
                item.State == "Completed" && item.ProxyState == ProxyState.Ready && item.ProxyOperationId != null,
                cancellationToken)
            : null;
        if (ready != null)
            await UploadRequestedProxyAsync(ready, cancellationToken);
        // The && binds tighter than ||. A job qualifies either while it is still Ready before
        // upload, or when it is Completed with an open request. Ordering by RelativePath makes the
        // choice stable between passes.
        var job = await database.ProcessingJobs
            .Where(item => item.ProxyState == ProxyState.Pending && !item.RemovalPending &&
                (item.State == "Ready" || item.State == "Completed" && item.ProxyOperationId != null))
            .OrderBy(item => item.RelativePath)
            .FirstOrDefaultAsync(cancellationToken);
        if (job == null)
        {
            // Still saves here, because the failure report or upload above may have changed
            // tracked jobs.
            await database.SaveChangesAsync(cancellationToken);
            return;
        }
        // Is stored before generation, so UpdateFolderProxyStateAsync counts the job as Processing
        // while the proxy is made.
        job.ProxyState = ProxyState.Processing;
        await database.SaveChangesAsync(cancellationToken);
        var type = ToProcessingType(job.MediaType);
        BeginMediaUploadRequest? request = null;
        try
        {
            MediaMetadata metadata;
            if (job.State == "Ready")
            {
                // A Ready job's directory still holds media.json, so its metadata is reused
                // instead of reading the source again.
                request = await ReadRequestAsync(job, cancellationToken);
                metadata = ToMetadata(request.Metadata);
            }
            else
            {
                // The upload deleted this version's directory, so a later request starts afresh.
                Directory.CreateDirectory(job.TemporaryDirectory);
                metadata = await metadataReader.ReadAsync(job.SourcePath, type, cancellationToken);
            }

            // Uses the resolution copied from the folder at scan time or from the latest
            // QueueProxyAsync request.
            await proxyGenerator.CreateAsync(job.SourcePath, ProxyPath(job), type, metadata, job.ProxyResolution, cancellationToken);
            job.ProxyState = ProxyState.Ready;
            job.ProxyError = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            job.ProxyState = ProxyState.Failed;
            job.ProxyError = Short(error.Message);
            // Records with CancellationToken.None, so cancelling the pass cannot skip the journal
            // entry.
            await failures.RecordAsync("ProxyGeneration", job.MediaId, null, job.AttemptCount, job.ProxyError, error, null, CancellationToken.None);
            logger.LogError(error, "Worker proxy for media {MediaId}, version {ProcessingVersion}, failed.",
                job.MediaId, job.ProcessingVersion);
        }

        // For a Ready job, the outcome goes into media.json, and UploadMediaNextAsync sends it
        // with the media. A Completed job's proxy is uploaded now when online; otherwise it stays
        // Ready with its operation id for the query above.
        if (request != null)
            await WriteProxyResultAsync(job, request, cancellationToken);
        else if (job.ProxyState == ProxyState.Ready && runtime.IsOnline)
            await UploadRequestedProxyAsync(job, cancellationToken);
        job.UpdatedAt = DateTimeOffset.UtcNow;
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A requested proxy the coordinator does not take is marked Failed, so the next pass reports
    /// the failure and its operation does not stay open.
    /// </summary>
    private async Task UploadRequestedProxyAsync(ProcessingJob job, CancellationToken cancellationToken)
    {
        // Does not save. The caller's later SaveChangesAsync stores both the success and the
        // Failed state.
        try
        {
            await UploadCompletedProxyAsync(job, cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            job.ProxyState = ProxyState.Failed;
            job.ProxyError = Short(error.Message);
            logger.LogError(error, "Worker proxy for media {MediaId} could not be uploaded.", job.MediaId);
        }
        job.UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Runs only online and handles one job per pass. Clearing ProxyOperationId after a successful
    /// report stops the same failure being reported twice.
    /// </summary>
    private async Task ReportProxyFailureNextAsync(WorkerDbContext database, CancellationToken cancellationToken)
    {
        if (!runtime.IsOnline)
            return;

        var job = await database.ProcessingJobs.FirstOrDefaultAsync(item =>
            item.State == "Completed" &&
            item.ProxyState == ProxyState.Failed &&
            item.ProxyOperationId != null, cancellationToken);
        if (job?.ProxyOperationId is not { } operationId)
            return;
        // An HTTP failure leaves the operation id in place, so a later pass retries the report.
        // Other exceptions propagate to the caller.
        if (!await TryReportProxyFailureAsync(job, operationId, cancellationToken))
            return;

        job.ProxyOperationId = null;
        await database.SaveChangesAsync(cancellationToken);
    }

    private async Task<bool> TryReportProxyFailureAsync(
        ProcessingJob job,
        Guid operationId,
        CancellationToken cancellationToken)
    {
        try
        {
            await transfer.ReportProxyFailureAsync(
                new MediaProxyRequest(operationId, job.MediaId, job.ProcessingVersion, job.ProxyResolution),
                job.ProxyError ?? "Proxy generation failed.",
                cancellationToken);
            // Reports the stored proxy error, or a generic message when none was kept.
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Silently ignores an invalid resolution, an unknown version, and jobs with a null ProxyState,
    /// which are the non-Video/Audio types. A newer request for the same version replaces the older
    /// operation id.
    /// </summary>
    public async Task QueueProxyAsync(MediaProxyRequest request, CancellationToken cancellationToken)
    {
        if (!ProxyResolutions.IsValid(request.Resolution))
            return;
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        var job = await database.ProcessingJobs.SingleOrDefaultAsync(item =>
            item.MediaId == request.MediaId && item.ProcessingVersion == request.ProcessingVersion, cancellationToken);
        // RunProxyOnceAsync picks the Pending state up once the job is Ready or Completed.
        if (job is not { ProxyState: not null })
            return;
        job.ProxyOperationId = request.OperationId;
        job.ProxyResolution = request.Resolution;
        job.ProxyState = ProxyState.Pending;
        job.ProxyError = null;
        job.UpdatedAt = DateTimeOffset.UtcNow;
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Validates that the requested Original still matches the recorded version, then streams it.
    /// Any non-cancellation failure becomes a generic failure report to the coordinator.
    /// </summary>
    public async Task SendOriginalAsync(OriginalFileRequest request, CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
            var job = await database.ProcessingJobs.AsNoTracking().SingleOrDefaultAsync(item =>
                item.MediaId == request.MediaId &&
                item.ProcessingVersion == request.ProcessingVersion &&
                !item.RemovalPending,
                cancellationToken) ?? throw new InvalidOperationException("The requested Original version is unavailable.");
            var root = await database.SharedFolders.AsNoTracking()
                .Where(item => item.Id == job.SharedFolderId).Select(item => item.Path)
                .SingleOrDefaultAsync(cancellationToken);
            // Rebuilds the path from the folder root and RelativePath, rather than from
            // SourcePath. SafePath returns null for any result outside the root.
            var source = string.IsNullOrWhiteSpace(root) ? null : SafePath(root, job.RelativePath);
            if (source == null || !File.Exists(source))
                throw new InvalidOperationException("The requested Original file is unavailable.");
            // Cheap comparisons against the stored checksum, stored size and current file length
            // come before the full SHA-256 rehash below.
            if (!string.Equals(job.SourceChecksum, request.Checksum, StringComparison.OrdinalIgnoreCase) ||
                job.SourceFileSize != request.ExpectedLength ||
                new FileInfo(source).Length != request.ExpectedLength)
                throw new InvalidOperationException("The requested Original version is stale.");
            if (!(await FileChecksum.ReadSha256Async(source, cancellationToken))
                .Equals(request.Checksum, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The requested Original changed after submission.");
            var confirmation = await transfer.UploadOriginalAsync(request, source, cancellationToken);
            // The upload counts only if the coordinator echoes every field of this request.
            if (confirmation.TransferId != request.TransferId ||
                confirmation.MediaId != request.MediaId ||
                confirmation.ProcessingVersion != request.ProcessingVersion ||
                confirmation.Length != request.ExpectedLength ||
                !confirmation.Checksum.Equals(request.Checksum, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Coordinator Original confirmation does not match the request.");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            try
            {
                await transfer.ReportOriginalFailureAsync(new OriginalFileFailure(
                    request.TransferId, "Worker could not validate or transfer the requested Original."), cancellationToken);
            }
            catch (Exception reportError) when (
                reportError is HttpRequestException or WorkerTransferException or InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Builds one MediaRemoved message per job flagged for removal and changes nothing. The rows
    /// stay until ConfirmRemovalAsync, so the same messages are produced again until each is
    /// confirmed.
    /// </summary>
    public async Task<IReadOnlyList<Nexus.Contracts.Workers.WorkerConnectionMessage>> ReadRemovalMessagesAsync(
        CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var jobs = await scope.ServiceProvider.GetRequiredService<WorkerDbContext>()
            .ProcessingJobs.AsNoTracking().Where(job => job.RemovalPending).ToListAsync(cancellationToken);
        return jobs.Select(job => new Nexus.Contracts.Workers.WorkerConnectionMessage(
            "MediaRemoved", null, null, null, null, null, null, null, null, null, null,
            new MediaRemoved(job.MediaId, job.SharedFolderId, job.ProcessingVersion),
            null, null, null, null, null)).ToList();
    }

    public async Task ConfirmRemovalAsync(MediaRemovalConfirmation confirmation, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // Requires RemovalPending to still be set. If the file reappeared and the scan cleared the
        // flag, the confirmation is ignored and the job is kept.
        var job = await database.ProcessingJobs.SingleOrDefaultAsync(item =>
            item.MediaId == confirmation.MediaId &&
            item.ProcessingVersion == confirmation.ProcessingVersion &&
            item.RemovalPending, cancellationToken);
        if (job == null)
            return;
        DeleteDirectory(job.TemporaryDirectory);
        database.ProcessingJobs.Remove(job);
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Projects the rows into untracked Folder records, so later per-folder steps work from this
    /// snapshot.
    /// </summary>
    private async Task<IReadOnlyList<Folder>> ReadFoldersAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        // Removed or rejected folders, and folders not currently available, are skipped entirely: they
        // are not scanned, processed or uploaded.
        return await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().SharedFolders
            .AsNoTracking()
            .Where(folder =>
                folder.ApprovalState != SharedFolderApprovalState.Removed &&
                folder.ApprovalState != SharedFolderApprovalState.Rejected &&
                folder.AccessState == SharedFolderAccessState.Ok)
            .Select(folder => new Folder(
                folder.Id,
                folder.Path,
                folder.ApprovalState,
                folder.ProxyResolution))
            .ToListAsync(cancellationToken);
    }

    private async Task DiscoverAsync(Folder folder, CancellationToken cancellationToken)
    {
        IReadOnlyList<SharedMediaFile> files;
        try
        {
            // A scan that fails with an IO or access error skips the folder for this pass. The
            // jobs below are then not compared, so an unreadable folder does not mark its files as
            // removed.
            files = scanner.Discover(folder.Path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return;
        }
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        var jobs = await database.ProcessingJobs
            .Where(job => job.SharedFolderId == folder.Id).ToListAsync(cancellationToken);
        // Normalized paths compare case-insensitively, and the same set both finds vanished jobs
        // and restricts which jobs a moved file may reuse.
        var paths = files.Select(file => MediaIdentity.Normalize(file.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
            await ApplyFileAsync(database, jobs, paths, folder, file, cancellationToken);
        foreach (var job in jobs.Where(job => !paths.Contains(MediaIdentity.Normalize(job.RelativePath))))
        {
            // A Completed job is known to the coordinator, so it is only flagged and waits for
            // confirmation. An unfinished job is deleted at once together with its directory.
            if (job.State == "Completed")
                job.RemovalPending = true;
            else
            {
                DeleteDirectory(job.TemporaryDirectory);
                database.ProcessingJobs.Remove(job);
            }
        }
        await database.SaveChangesAsync(cancellationToken);
    }

    private async Task ApplyFileAsync(
        WorkerDbContext database,
        List<ProcessingJob> jobs,
        HashSet<string> currentPaths,
        Folder folder,
        SharedMediaFile file,
        CancellationToken cancellationToken)
    {
        var normalized = MediaIdentity.Normalize(file.RelativePath);
        // Matches by normalized path, and throws if two jobs normalize to the same path.
        var job = jobs.SingleOrDefault(item =>
            MediaIdentity.Normalize(item.RelativePath) == normalized);
        // Unchanged size and modification time are taken as an unchanged file, which avoids
        // rehashing it on every scan; one that reappeared unchanged still clears its removal flag.
        if (job != null && job.SourceFileSize == file.Length && job.SourceModifiedAt == file.ModifiedAt)
        {
            job.RemovalPending = false;
            return;
        }
        var checksum = await FileChecksum.ReadSha256Async(file.FullPath, cancellationToken);
        // With no path match, a job whose path has vanished and whose checksum equals this file's
        // is reused as a move. For example, renaming a.mp4 to b.mp4 keeps a's job and MediaId, and
        // updates RelativePath to b.mp4.
        job ??= jobs.FirstOrDefault(item =>
            !currentPaths.Contains(MediaIdentity.Normalize(item.RelativePath)) &&
            item.SourceChecksum == checksum);
        if (job == null)
        {
            job = CreateJob(folder, file, checksum);
            jobs.Add(job);
            database.ProcessingJobs.Add(job);
            return;
        }
        DeleteDirectory(job.TemporaryDirectory);
        // The version rises only when content changed. A moved or touched file with the same hash
        // keeps its version and directory path.
        if (job.SourceChecksum != checksum)
            job.ProcessingVersion++;
        job.TemporaryDirectory = TemporaryDirectory(job.MediaId, job.ProcessingVersion);
        // After this update the reused job's path is a current one, so the same vanished job
        // cannot be claimed by a second identical file in this scan.
        job.RelativePath = file.RelativePath;
        job.SourcePath = file.FullPath;
        job.SourceFileSize = file.Length;
        job.SourceModifiedAt = file.ModifiedAt;
        job.SourceChecksum = checksum;
        // Requeues even a Completed job, so the new or moved version is prepared and uploaded
        // again.
        job.State = "Queued";
        job.ProxyState = AppliesToProxy(job.MediaType) ? ProxyState.Pending : null;
        job.ProxyResolution = folder.ProxyResolution;
        job.ProxyOperationId = null;
        job.ProxyError = null;
        job.RemovalPending = false;
        job.UpdatedAt = DateTimeOffset.UtcNow;
    }

    private async Task ProcessMediaNextAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // Takes at most one queued job for this folder per pass.
        var job = await database.ProcessingJobs.FirstOrDefaultAsync(item =>
            item.SharedFolderId == folderId && item.State == "Queued",
            cancellationToken);
        if (job == null) return;
        // Processing and the incremented attempt are saved before the work, so the attempt counts
        // even if the work fails.
        job.State = "Processing";
        job.AttemptCount++;
        await database.SaveChangesAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(job.TemporaryDirectory);
            var result = await mediaProcessor.ProcessAsync(
                job.SourcePath, job.TemporaryDirectory, job.SourceChecksum, cancellationToken);
            job.SourceChecksum = result.SourceChecksum;
            await WriteRequestAsync(job, result, cancellationToken);
            // Ready with a Pending proxy waits for RunProxyOnceAsync before UploadMediaNextAsync
            // accepts it.
            job.State = "Ready";
            job.LastError = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Failed jobs return to Queued through RetryFailedMediaOnceAsync once their backoff
            // has elapsed.
            job.State = "Failed";
            job.LastError = Short(error.Message);
            await failures.RecordAsync(
                "MediaPreparation",
                job.MediaId,
                null,
                job.AttemptCount,
                job.LastError,
                error,
                null,
                CancellationToken.None);
            logger.LogError(
                error,
                "Worker media preparation attempt {Attempt} failed for media {MediaId}.",
                job.AttemptCount,
                job.MediaId);
        }
        job.UpdatedAt = DateTimeOffset.UtcNow;
        await database.SaveChangesAsync(cancellationToken);
    }

    private async Task RetryFailedMediaOnceAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // Loads every failed job and sorts it in memory, then picks the earliest-updated one whose
        // delay has passed. Because the delay depends on AttemptCount, that job need not be the
        // oldest failure.
        var failed = (await database.ProcessingJobs
            .Where(item => item.State == "Failed")
            .ToListAsync(cancellationToken))
            .OrderBy(item => item.UpdatedAt)
            .ToList();
        var now = DateTimeOffset.UtcNow;
        var job = failed.FirstOrDefault(item => item.UpdatedAt + RetryDelay(item.AttemptCount) <= now);
        if (job == null)
            return;

        // Leaves AttemptCount unchanged. ProcessMediaNextAsync increments it, which is why the log
        // reports AttemptCount + 1.
        job.State = "Queued";
        job.UpdatedAt = now;
        await database.SaveChangesAsync(cancellationToken);
        logger.LogInformation(
            "Worker media {MediaId} was automatically restarted for attempt {Attempt}.",
            job.MediaId,
            job.AttemptCount + 1);
    }

    /// <summary>
    /// Doubles from 15 seconds with a cap of 300. Attempts 0 and 1 give 15 s, 2 gives 30 s, 5 gives
    /// 240 s, and 6 gives 480 s, which is capped to 300 s. The clamp keeps the exponent between 0
    /// and 5.
    /// </summary>
    private static TimeSpan RetryDelay(int attemptCount) =>
        TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Clamp(attemptCount - 1, 0, 5))));

    private async Task UploadMediaNextAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // A job with a proxy waits until the proxy is Ready or Failed. A failed proxy does not
        // block the media upload; it is simply sent without one.
        var job = await database.ProcessingJobs.FirstOrDefaultAsync(item =>
            item.SharedFolderId == folderId && item.State == "Ready" &&
            (item.ProxyState == null ||
            item.ProxyState == ProxyState.Ready ||
            item.ProxyState == ProxyState.Failed),
            cancellationToken);
        if (job == null) return;
        // Uploading is saved before the transfer, so this job is not picked again while in flight.
        job.State = "Uploading";
        await database.SaveChangesAsync(cancellationToken);
        try
        {
            var request = await ReadRequestAsync(job, cancellationToken);
            var confirmation = await transfer.UploadMediaAsync(
                request,
                ThumbnailPath(job),
                job.ProxyState == ProxyState.Ready ? ProxyPath(job) : null,
                cancellationToken);
            // Compares the proxy checksum with the one in media.json, which is null when no proxy
            // result was written.
            if (confirmation.MediaId != job.MediaId ||
                confirmation.ProcessingVersion != job.ProcessingVersion ||
                confirmation.SourceChecksum != job.SourceChecksum ||
                confirmation.ProxyChecksum != request.Proxy?.Checksum)
                throw new InvalidOperationException("Coordinator confirmation does not match this Media version.");
            // Success deletes the whole version directory. A later proxy request for this version
            // therefore recreates it.
            DeleteDirectory(job.TemporaryDirectory);
            job.State = "Completed";
            job.LastError = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Returns to Ready with no backoff, so the next pass retries the upload.
            job.State = "Ready";
            job.LastError = Short(error.Message);
        }
        job.UpdatedAt = DateTimeOffset.UtcNow;
        await database.SaveChangesAsync(cancellationToken);
    }

    private async Task UploadCompletedProxyAsync(ProcessingJob job, CancellationToken cancellationToken)
    {
        // Does nothing without an open operation. Clearing the id at the end removes the job from
        // both the report query and the offline-upload query.
        if (job.ProxyOperationId is not { } operationId)
            return;
        var request = new BeginProxyUploadRequest(
            operationId,
            job.MediaId,
            job.ProcessingVersion,
            job.ProxyResolution!,
            new FileInfo(ProxyPath(job)).Length,
            await FileChecksum.ReadSha256Async(ProxyPath(job), cancellationToken));
        var confirmation = await transfer.UploadProxyAsync(request, ProxyPath(job), cancellationToken);
        if (confirmation.OperationId != operationId || confirmation.Checksum != request.Checksum)
            throw new InvalidOperationException("Coordinator Proxy confirmation does not match this operation.");
        DeleteDirectory(job.TemporaryDirectory);
        job.ProxyOperationId = null;
    }

    /// <summary>
    /// Recomputes from the stored proxy states on every pass and pushes the result through the
    /// shared-folder service, including null when no job carries a proxy.
    /// </summary>
    private async Task UpdateFolderProxyStateAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        var states = await database.ProcessingJobs
            .AsNoTracking()
            .Where(item => item.SharedFolderId == folderId && item.ProxyState != null)
            .Select(item => item.ProxyState)
            .ToListAsync(cancellationToken);
        // Folder proxy state takes precedence in this order: Failed over Processing over Completed. No
        // proxy-bearing jobs gives null.
        var state = states.Count == 0
            ? (SharedFolderProcessState?)null
            : states.Any(item => item == ProxyState.Failed)
                ? SharedFolderProcessState.Failed
                : states.Any(item =>
                    item is ProxyState.Pending or ProxyState.Processing)
                    ? SharedFolderProcessState.Processing
                    : SharedFolderProcessState.Completed;
        await sharedFolders.UpdateProxyStateAsync(folderId, state, cancellationToken);
    }
    private async Task WriteRequestAsync(ProcessingJob job, ProcessedMedia result, CancellationToken cancellationToken)
    {
        var metadata = result.Metadata;
        // Builds the upload request that UploadMediaNextAsync later reads back. The Proxy part is
        // filled in afterwards by WriteProxyResultAsync. Enum.Parse throws for a type name the
        // contract enum lacks, and ProcessMediaNextAsync turns that into a Failed job.
        var request = new BeginMediaUploadRequest(
            job.MediaId,
            job.SharedFolderId,
            job.ProcessingVersion,
            job.RelativePath,
            Path.GetFileName(job.SourcePath),
            job.SourceFileSize,
            job.SourceModifiedAt,
            result.SourceChecksum,
            Enum.Parse<Nexus.Contracts.Media.MediaFileType>(job.MediaType),
            new MediaMetadataContract(
                metadata.FileSizeBytes,
                metadata.Format,
                metadata.VideoCodec,
                metadata.AudioCodec,
                metadata.DurationSeconds,
                metadata.Width,
                metadata.Height,
                metadata.FrameRate),
            result.ThumbnailLength,
            result.ThumbnailChecksum,
            null,
            null);
        await File.WriteAllTextAsync(RequestPath(job), JsonSerializer.Serialize(request, Json), cancellationToken);
    }

    private async Task WriteProxyResultAsync(
        ProcessingJob job,
        BeginMediaUploadRequest request,
        CancellationToken cancellationToken)
    {
        // A Ready proxy is described by its length and SHA-256. A failed one carries only its
        // resolution and error.
        var proxy = job.ProxyState == ProxyState.Ready
            ? new ProxyArtifactContract(
                ProxyState.Ready,
                job.ProxyResolution!,
                new FileInfo(ProxyPath(job)).Length,
                await FileChecksum.ReadSha256Async(ProxyPath(job), cancellationToken),
                null)
            : new ProxyArtifactContract(ProxyState.Failed, job.ProxyResolution!, null, null, job.ProxyError);
        // Rewrites media.json in place, so the Proxy part replaces whatever the request held
        // before.
        await File.WriteAllTextAsync(
            RequestPath(job),
            JsonSerializer.Serialize(request with { Proxy = proxy }, Json),
            cancellationToken);
    }

    private ProcessingJob CreateJob(Folder folder, SharedMediaFile file, string checksum)
    {
        // Version 1 and a MediaId derived from the folder and relative path. The proxy starts
        // Pending only for Video and Audio.
        var id = MediaIdentity.Create(folder.Id, file.RelativePath);
        var type = MediaTypeDetector.FromPath(file.FullPath).ToString();
        return new ProcessingJob
        {
            Id = Guid.NewGuid(),
            SharedFolderId = folder.Id,
            MediaId = id,
            ProcessingVersion = 1,
            RelativePath = file.RelativePath,
            SourcePath = file.FullPath,
            SourceFileSize = file.Length,
            SourceModifiedAt = file.ModifiedAt,
            SourceChecksum = checksum,
            MediaType = type,
            TemporaryDirectory = TemporaryDirectory(id, 1),
            Stage = "MetadataAndThumbnail",
            State = "Queued",
            ProxyState = AppliesToProxy(type) ? ProxyState.Pending : null,
            ProxyResolution = folder.ProxyResolution,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    private async Task<BeginMediaUploadRequest> ReadRequestAsync(ProcessingJob job, CancellationToken cancellationToken)
    {
        // A missing or unreadable media.json throws. Callers catch that and treat it as a failed
        // step.
        return JsonSerializer.Deserialize<BeginMediaUploadRequest>(
            await File.ReadAllTextAsync(RequestPath(job), cancellationToken), Json)!;
    }

    private string TemporaryDirectory(Guid mediaId, int version)
    {
        // Uses the expanded DataRoot, then temp, media, the hyphenated GUID and the version
        // number. For example, version 2 lands in <root>/temp/media/<guid>/2.
        return Path.Combine(
            Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot)),
            "temp",
            "media",
            mediaId.ToString("D"),
            version.ToString());
    }

    private static string RequestPath(ProcessingJob job) =>
        Path.Combine(job.TemporaryDirectory, "media.json");

    private static string ThumbnailPath(ProcessingJob job) =>
        Path.Combine(job.TemporaryDirectory, "thumbnail.jpg");

    /// <summary>
    /// The extension comes from the proxy generator, so it matches the file that CreateAsync
    /// writes.
    /// </summary>
    private static string ProxyPath(ProcessingJob job) =>
        Path.Combine(
            job.TemporaryDirectory,
            "proxy" + FfmpegProxyGenerator.Extension(ToProcessingType(job.MediaType)));

    /// <summary>
    /// Decides which job types get a ProxyState at all. Null means the type is never given a proxy.
    /// </summary>
    private static bool AppliesToProxy(string type) => type is "Video" or "Audio";

    private static Nexus.MediaProcessing.MediaFileType ToProcessingType(string type) =>
        Enum.Parse<Nexus.MediaProcessing.MediaFileType>(type);

    private static MediaMetadata ToMetadata(MediaMetadataContract value) =>
        new(value.FileSizeBytes, value.Format, value.VideoCodec, value.AudioCodec,
            value.DurationSeconds, value.Width, value.Height, value.FrameRate);

    /// <summary>
    /// Keeps stored errors to at most 1,000 characters. A 1,500-character message keeps its first
    /// 1,000.
    /// </summary>
    private static string Short(string value) => value.Length <= 1000 ? value : value[..1000];

    /// <summary>
    /// Resolves both paths fully and requires the result under the root. For root C:\Media,
    /// ..\Other\x.mp4 resolves to C:\Other\x.mp4 and yields null. The added separator stops
    /// C:\MediaX\x.mp4 from passing as a prefix match.
    /// </summary>
    private static string? SafePath(string root, string relativePath)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        var prefix = fullRoot.EndsWith(Path.DirectorySeparatorChar)
            ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
    }

    private static void DeleteDirectory(string path)
    {
        // A missing directory is a no-op, and the whole tree is deleted otherwise.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// Web defaults plus string enums. The same options write and read media.json, so the file
    /// round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true
    };

    /// <summary>
    /// The untracked snapshot of a folder that one RunMediaOnceAsync pass works from.
    /// </summary>
    private sealed record Folder(
        Guid Id,
        string Path,
        SharedFolderApprovalState ApprovalState,
        string ProxyResolution);
}
