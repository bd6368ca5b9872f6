/*
 * Keeps the coordinator's own media library in step with the files in its shared folders. Each
 * file has a LocalMediaPreparationRecord that acts as a job, and its State string moves from
 * Queued to Processing to Ready to Completed, or to Failed. RunMediaOnceAsync scans each usable
 * folder, prepares at most one queued file into a per-version temporary directory, and then
 * commits at most one Ready job of an approved folder. RunProxyOnceAsync drives each job's
 * ProxyState separately, both for the proxy made during preparation and for one requested later
 * through QueueProxyAsync. The media.json file in the temporary directory is the hand-off between
 * these steps, and the directory is deleted once its content is committed.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.SharedFolders;
using Nexus.Coordinator.Service.Options;
using Nexus.FileTransfer;
using Nexus.MediaProcessing;
using Nexus.SharedFolders;

namespace Nexus.Coordinator.Service.Features.Media;

/// <summary>
/// Coordinator side of media preparation: discovers files in its own shared folders, prepares each
/// one in a per-version temporary directory and commits it to the local library.
/// </summary>
public sealed class CoordinatorMediaService
{
    /// <summary>
    /// Web defaults give camelCase names, enums are written as names, and the output is indented.
    /// WriteRequestAsync, WriteProxyResultAsync and ReadRequestAsync all use these same options, so
    /// media.json round-trips.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(
        System.Text.Json.JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() }, WriteIndented = true };

    private readonly CoordinatorDbContext _database;
    private readonly SharedFolderScanner _scanner;
    private readonly MediaProcessor _mediaProcessor;
    private readonly IMetadataReader _metadataReader;
    private readonly IProxyGenerator _proxyGenerator;
    private readonly MediaIngestionService _ingestion;
    private readonly ProxyIngestionService _proxyIngestion;
    private readonly CoordinatorOptions _options;
    /// <summary>
    /// Only the outbox timestamp in UpdateLocalFolderProxyAsync comes from this clock; the
    /// UpdatedAt stamps use DateTimeOffset.UtcNow.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<CoordinatorMediaService> _logger;

    public CoordinatorMediaService(
        CoordinatorDbContext database,
        SharedFolderScanner scanner,
        MediaProcessor mediaProcessor,
        IMetadataReader metadataReader,
        IProxyGenerator proxyGenerator,
        MediaIngestionService ingestion,
        ProxyIngestionService proxyIngestion,
        CoordinatorOptions options,
        TimeProvider clock,
        ILogger<CoordinatorMediaService> logger)
    {
        _database = database;
        _scanner = scanner;
        _mediaProcessor = mediaProcessor;
        _metadataReader = metadataReader;
        _proxyGenerator = proxyGenerator;
        _ingestion = ingestion;
        _proxyIngestion = proxyIngestion;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    public async Task RunMediaOnceAsync(CancellationToken cancellationToken)
    {
        // Discovery runs for every listed folder, including ones still awaiting approval, so their
        // files are prepared ahead of time. Only the commit step below is limited to approved
        // folders.
        var folders = await ReadFoldersAsync(cancellationToken);
        foreach (var folder in folders)
        {
            await DiscoverAsync(folder, cancellationToken);
        }

        // Takes the ids of all scanned folders, so a prepared job in a folder that is not yet
        // approved still counts toward the one-at-a-time gate.
        await ProcessMediaNextAsync(folders.Select(folder => folder.Id).ToList(), cancellationToken);
        await CommitMediaNextAsync(folders.Where(folder =>
            folder.ApprovalState == SharedFolderApprovalState.Approved).Select(folder => folder.Id).ToList(), cancellationToken);
    }

    /// <summary>
    /// One pass commits at most one finished requested proxy, then makes at most one queued proxy:
    /// for a Ready job from the metadata in its media.json, which then records the proxy result,
    /// and for a completed job (a proxy requested later) from the source file itself.
    /// </summary>
    public async Task RunProxyOnceAsync(CancellationToken cancellationToken)
    {
        // Commits are done first, so a proxy finished on the previous pass is handed to the
        // library before another proxy starts.
        await CommitReadyProxyNextAsync(cancellationToken);
        // Either a job still in preparation (Ready) or a job already committed that has an open
        // proxy request. Ordering by path makes the choice repeatable between passes.
        var job = await _database.LocalMediaPreparations.Where(item => item.ProxyState == ProxyState.Pending &&
                (item.State == "Ready" || item.State == "Completed" && item.ProxyOperationId != null))
            .OrderBy(item => item.RelativePath).FirstOrDefaultAsync(cancellationToken);
        if (job == null) return;
        // Processing is saved before generation starts, so this job no longer matches the Pending
        // query while its proxy is being made.
        job.ProxyState = ProxyState.Processing;
        await _database.SaveChangesAsync(cancellationToken);
        var type = ToProcessingType(job.MediaType);
        BeginMediaUploadRequest? request = null;
        try
        {
            MediaMetadata metadata;
            if (job.State == "Ready")
            {
                // The Ready branch reads the metadata that preparation stored, rather than probing
                // the source file again. The request is kept so that the proxy outcome can be
                // written back into it.
                request = await ReadRequestAsync(job, cancellationToken);
                metadata = ToMetadata(request.Metadata);
            }
            else
            {
                // The commit deleted this version's directory, so a later request starts afresh.
                Directory.CreateDirectory(job.TemporaryDirectory!);
                metadata = await _metadataReader.ReadAsync(job.SourcePath!, type, cancellationToken);
            }

            // ProxyPath depends on the media type, so the file name carries the extension the
            // generator uses for that type.
            await _proxyGenerator.CreateAsync(job.SourcePath!, ProxyPath(job), type, metadata, job.ProxyResolution!,
                cancellationToken);
            job.ProxyState = ProxyState.Ready;
            job.ProxyError = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            job.ProxyState = ProxyState.Failed;
            job.ProxyError = Short(exception.Message);
            _logger.LogError(exception, "Coordinator proxy for Media {MediaId}, version {ProcessingVersion}, failed.",
                job.MediaId, job.ProcessingVersion);
        }

        // A non-null request means a Ready job. For that job the result, success or failure, goes
        // into media.json, and CommitMediaNextAsync then passes it on with the media. A Completed
        // job that succeeds keeps its ProxyOperationId, so CommitReadyProxyNextAsync picks it up
        // on the next pass.
        if (request != null)
        {
            await WriteProxyResultAsync(job, request, cancellationToken);
        }
        else if (job.ProxyState == ProxyState.Failed && job.ProxyOperationId is { } operationId)
        {
            // A requested proxy that failed is reported like a worker's failure, so its operation
            // does not stay Processing.
            await _proxyIngestion.FailAsync(null, new ProxyFailureRequest(operationId, job.MediaId,
                job.ProcessingVersion, job.ProxyResolution!, job.ProxyError!), cancellationToken);
            // Once the operation is reported failed, its directory and id are dropped, so the job
            // no longer matches either proxy query until a new request arrives.
            DeleteDirectory(job.TemporaryDirectory);
            job.ProxyOperationId = null;
        }

        job.UpdatedAt = DateTimeOffset.UtcNow;
        await _database.SaveChangesAsync(cancellationToken);
        // Refreshes the folder's combined proxy state after every pass that handled a job.
        await UpdateLocalFolderProxyAsync(job.SharedFolderId, cancellationToken);
    }

    private async Task CommitReadyProxyNextAsync(CancellationToken cancellationToken)
    {
        // No ordering is applied here, so any matching job may come first. Only one job is
        // committed per call.
        var job = await _database.LocalMediaPreparations.FirstOrDefaultAsync(
            item => item.State == "Completed" && item.ProxyState == ProxyState.Ready &&
                item.ProxyOperationId != null, cancellationToken);
        if (job == null) return;
        try
        {
            await CommitStandaloneProxyAsync(job, cancellationToken);
            job.ProxyError = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The job keeps its Ready state and operation id on failure, so the same commit is
            // tried again on the next pass.
            job.ProxyError = Short(exception.Message);
            _logger.LogError(exception, "Coordinator proxy {MediaId} could not be committed.", job.MediaId);
        }

        await _database.SaveChangesAsync(cancellationToken);
    }

    public async Task QueueProxyAsync(MediaProxyRequest request, CancellationToken cancellationToken)
    {
        // A job is identified by both media id and processing version. A request for an older
        // version finds nothing and is rejected.
        var job = await _database.LocalMediaPreparations.SingleOrDefaultAsync(item =>
            item.MediaId == request.MediaId && item.ProcessingVersion == request.ProcessingVersion,
            cancellationToken);
        // A null ProxyState marks a media type that never gets a proxy (see AppliesToProxy), so
        // that request is refused as well.
        if (job == null || job.ProxyState == null)
        {
            throw new InvalidOperationException("Coordinator source was not found.");
        }

        // RunProxyOnceAsync acts on this only while the job is Ready, or Completed with this
        // operation id set. In any other state the request waits as Pending.
        job.ProxyOperationId = request.OperationId;
        job.ProxyResolution = request.Resolution;
        job.ProxyState = ProxyState.Pending;
        job.ProxyError = null;
        job.UpdatedAt = DateTimeOffset.UtcNow;
        await _database.SaveChangesAsync(cancellationToken);
    }

    private async Task<List<Folder>> ReadFoldersAsync(CancellationToken cancellationToken)
    {
        // Only coordinator-owned folders with a local path, access Ok and not removed or rejected
        // are used. Folders still awaiting approval are included.
        return await _database.SharedFolders.AsNoTracking()
            .Where(folder => folder.Owner == SharedFolderOwner.Coordinator &&
                folder.ApprovalState != SharedFolderApprovalState.Removed &&
                folder.ApprovalState != SharedFolderApprovalState.Rejected &&
                folder.AccessState == SharedFolderAccessState.Ok && folder.LocalPath != null)
            .Select(folder => new Folder(folder.Id, folder.LocalPath!,
                folder.ApprovalState, folder.ProxyResolution))
            .ToListAsync(cancellationToken);
    }

    private async Task DiscoverAsync(Folder folder, CancellationToken cancellationToken)
    {
        IReadOnlyList<SharedMediaFile> files;
        try
        {
            // A scan error skips the whole folder before any jobs are loaded. An unreadable folder
            // therefore keeps its jobs and library entries instead of having them treated as
            // deleted.
            files = _scanner.Discover(folder.Path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Coordinator shared folder {SharedFolderId} could not be scanned.", folder.Id);
            return;
        }

        var jobs = await _database.LocalMediaPreparations.Where(item => item.SharedFolderId == folder.Id)
            .ToListAsync(cancellationToken);
        // Media ids already in the library for this folder. A Completed job whose id is missing
        // here is prepared again by ApplyFileAsync.
        var committedMedia = await _database.Media.AsNoTracking()
            .Where(item => item.SharedFolderId == folder.Id)
            .Select(item => item.Id)
            .ToHashSetAsync(cancellationToken);
        // The comparison ignores case, so a file whose name changed only in case still matches its
        // existing job.
        var paths = files.Select(file => MediaIdentity.Normalize(file.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            await ApplyFileAsync(jobs, paths, committedMedia, folder, file, cancellationToken);
        }

        // A job whose path no longer appears in the scan is dropped, and one whose media was
        // committed (even if a later change queued it again) is also removed from the library.
        // This runs after ApplyFileAsync, so a job that was reused for a moved file already has
        // its new path and survives.
        foreach (var missing in jobs.Where(item => !paths.Contains(MediaIdentity.Normalize(item.RelativePath!))))
        {
            // RemoveLocalAsync is called only when the media may be in the library. A job that
            // never completed and was never committed just loses its files and its record.
            if (missing.State == "Completed" || committedMedia.Contains(missing.MediaId))
            {
                await _ingestion.RemoveLocalAsync(missing.MediaId, missing.SharedFolderId, cancellationToken);
            }

            DeleteDirectory(missing.TemporaryDirectory);
            _database.LocalMediaPreparations.Remove(missing);
        }

        // All additions, updates and removals made during this scan are saved together here.
        await _database.SaveChangesAsync(cancellationToken);
    }

    private async Task ApplyFileAsync(
        List<LocalMediaPreparationRecord> jobs, HashSet<string> currentPaths, HashSet<Guid> committedMedia,
        Folder folder, SharedMediaFile file, CancellationToken cancellationToken)
    {
        var normalized = MediaIdentity.Normalize(file.RelativePath);
        var job = jobs.SingleOrDefault(item => MediaIdentity.Normalize(item.RelativePath!) == normalized);
        // A job is skipped when size and modification time are unchanged. A Completed job is
        // skipped only if its media is still in the library; otherwise it falls through and is
        // queued again.
        if (job != null && job.SourceFileSize == file.Length && job.SourceModifiedAt == file.ModifiedAt &&
            (job.State != "Completed" || committedMedia.Contains(job.MediaId)))
        {
            return;
        }

        // The SHA-256 is computed only for new or changed files, because the check above already
        // returned for unchanged ones.
        var checksum = await FileChecksum.ReadSha256Async(file.FullPath, cancellationToken);
        // With no job at this path, a job whose path vanished from the scan but has the same
        // checksum is treated as a moved file and reused with its MediaId. Once its RelativePath
        // is updated, it is in currentPaths and cannot be claimed by another file.
        job ??= jobs.FirstOrDefault(item => !currentPaths.Contains(MediaIdentity.Normalize(item.RelativePath!)) &&
            item.SourceChecksum == checksum);
        if (job == null)
        {
            // CreateJob starts the job Queued at version 1. The job is also added to the in-memory
            // list so later files in this scan see it.
            job = CreateJob(folder, file, checksum);
            jobs.Add(job);
            _database.LocalMediaPreparations.Add(job);
            return;
        }

        // Output made for the old content or path is discarded before the job is reset.
        DeleteDirectory(job.TemporaryDirectory);
        // The version goes up only when the content changed. For example, a Completed version 3
        // whose media was removed from the library is prepared again as version 3, while an edited
        // file becomes version 4.
        if (job.SourceChecksum != checksum)
        {
            job.ProcessingVersion++;
        }

        job.TemporaryDirectory = TemporaryDirectory(job.MediaId, job.ProcessingVersion);
        job.RelativePath = file.RelativePath;
        job.SourcePath = file.FullPath;
        job.SourceFileSize = file.Length;
        job.SourceModifiedAt = file.ModifiedAt;
        job.SourceChecksum = checksum;
        job.State = "Queued";
        // Any earlier proxy request is cleared. The proxy is made again only for video and audio,
        // at the folder's current resolution.
        job.ProxyState = AppliesToProxy(job.MediaType) ? ProxyState.Pending : null;
        job.ProxyResolution = folder.ProxyResolution;
        job.ProxyOperationId = null;
        job.ProxyError = null;
        job.UpdatedAt = DateTimeOffset.UtcNow;
    }

    private async Task ProcessMediaNextAsync(IReadOnlyList<Guid> folderIds, CancellationToken cancellationToken)
    {
        // Only one job may be Processing or Ready at a time. A Ready job waiting for approval or a
        // proxy blocks every other job from processing. Jobs of folders this pass skips (rejected
        // or unreadable) neither block nor run.
        if (await _database.LocalMediaPreparations.AnyAsync(item => folderIds.Contains(item.SharedFolderId) &&
            (item.State == "Processing" || item.State == "Ready"), cancellationToken)) return;

        // Of the queued jobs in the scanned folders, the one with the first relative path is
        // prepared.
        var job = await _database.LocalMediaPreparations.Where(item => folderIds.Contains(item.SharedFolderId) &&
                item.State == "Queued")
            .OrderBy(item => item.RelativePath).FirstOrDefaultAsync(cancellationToken);
        if (job == null) return;
        // Processing is persisted before the work starts, so the gate above sees this job for as
        // long as it runs.
        job.State = "Processing";
        await _database.SaveChangesAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(job.TemporaryDirectory!);
            // The known checksum is passed in, and the checksum the processor returns replaces it
            // for the job.
            var result = await _mediaProcessor.ProcessAsync(job.SourcePath!, job.TemporaryDirectory!, job.SourceChecksum, cancellationToken);
            job.SourceChecksum = result.SourceChecksum;
            await WriteRequestAsync(job, result, cancellationToken);
            job.State = "Ready";
            job.LastError = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A Failed job is not picked up again here. ApplyFileAsync requeues it only when the
            // file's size or modification time changes.
            job.State = "Failed";
            job.LastError = Short(exception.Message);
            _logger.LogError(exception, "Coordinator media preparation failed for Media {MediaId}, version {ProcessingVersion}.",
                job.MediaId, job.ProcessingVersion);
        }

        job.UpdatedAt = DateTimeOffset.UtcNow;
        await _database.SaveChangesAsync(cancellationToken);
    }

    private async Task CommitMediaNextAsync(IReadOnlyList<Guid> approvedFolderIds, CancellationToken cancellationToken)
    {
        if (approvedFolderIds.Count == 0) return;
        // A media job waits until its proxy is finished, whether Ready or Failed, unless its type
        // has no proxy. The job with the first path is chosen.
        var job = await _database.LocalMediaPreparations.Where(item => item.State == "Ready" &&
                approvedFolderIds.Contains(item.SharedFolderId) &&
                (item.ProxyState == null || item.ProxyState == ProxyState.Ready ||
                 item.ProxyState == ProxyState.Failed))
            .OrderBy(item => item.RelativePath).FirstOrDefaultAsync(cancellationToken);
        if (job == null) return;
        try
        {
            var request = await ReadRequestAsync(job, cancellationToken);
            var confirmation = await _ingestion.CommitLocalAsync(request, ThumbnailPath(job),
                job.ProxyState == ProxyState.Ready ? ProxyPath(job) : null, cancellationToken);
            // When there is no proxy, both checksums are null and compare equal. Any mismatch is
            // treated like a commit error.
            if (confirmation.MediaId != job.MediaId || confirmation.ProcessingVersion != job.ProcessingVersion ||
                confirmation.ProxyChecksum != request.Proxy?.Checksum)
            {
                throw new InvalidOperationException("Coordinator confirmation does not match this Media version.");
            }

            // The commit consumed the prepared files, so the directory is removed. A proxy
            // requested later recreates it.
            DeleteDirectory(job.TemporaryDirectory);
            job.State = "Completed";
            job.LastError = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The job stays Ready with the error recorded, so it is chosen again on the next pass.
            // While it waits, it also blocks ProcessMediaNextAsync.
            job.State = "Ready";
            job.LastError = Short(exception.Message);
            _logger.LogError(exception, "Coordinator media {MediaId}, version {ProcessingVersion}, could not be committed.",
                job.MediaId, job.ProcessingVersion);
        }

        job.UpdatedAt = DateTimeOffset.UtcNow;
        await _database.SaveChangesAsync(cancellationToken);
    }

    private async Task CommitStandaloneProxyAsync(LocalMediaPreparationRecord job, CancellationToken cancellationToken)
    {
        if (job.ProxyOperationId is not { } operationId) return;
        var path = ProxyPath(job);
        // The request describes the proxy file as it is on disk: its byte length and SHA-256.
        var request = new BeginProxyUploadRequest(
            operationId, job.MediaId, job.ProcessingVersion, job.ProxyResolution, new FileInfo(path).Length,
            await FileChecksum.ReadSha256Async(path, cancellationToken));
        var confirmation = await _proxyIngestion.CommitLocalAsync(request, path, cancellationToken);
        if (confirmation.OperationId != operationId || confirmation.Checksum != request.Checksum)
        {
            throw new InvalidOperationException("Coordinator Proxy confirmation does not match this operation.");
        }

        DeleteDirectory(job.TemporaryDirectory);
        // Clearing the id removes the job from the CommitReadyProxyNextAsync query, so it is
        // committed only once.
        job.ProxyOperationId = null;
    }

    private async Task UpdateLocalFolderProxyAsync(Guid folderId, CancellationToken cancellationToken)
    {
        var states = await _database.LocalMediaPreparations.AsNoTracking()
            .Where(item => item.SharedFolderId == folderId && item.ProxyState != null)
            .Select(item => item.ProxyState)
            .ToListAsync(cancellationToken);
        // If the folder row is gone, nothing is recorded.
        if (await _database.SharedFolders.FindAsync([folderId], cancellationToken) is not { } folder) return;
        // Failed outranks Pending or Processing, which outranks Ready. With no proxy states at all
        // the value is null. For example, {Ready, Failed} gives Failed.
        SharedFolderProcessState? state = states.Count == 0 ? null :
            states.Any(state => state == ProxyState.Failed) ? SharedFolderProcessState.Failed :
            states.Any(state => state is ProxyState.Pending or ProxyState.Processing)
                ? SharedFolderProcessState.Processing : SharedFolderProcessState.Completed;
        // An unchanged state writes nothing. A change recalculates the folder's overall State,
        // bumps its Version and queues a SharedFolderChanged outbox record carrying that version.
        if (folder.ProxyState == state) return;
        folder.ProxyState = state;
        folder.State = SharedFolderStateRules.Calculate(folder);
        folder.Version++;
        _database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "SharedFolderChanged", EntityId = folder.Id, Version = folder.Version,
            Payload = System.Text.Json.JsonSerializer.Serialize(new { folder.Id }),
            CreatedAt = _clock.GetUtcNow()
        });
        await _database.SaveChangesAsync(cancellationToken);
    }

    private async Task WriteRequestAsync(LocalMediaPreparationRecord job, ProcessedMedia result, CancellationToken cancellationToken)
    {
        var metadata = result.Metadata;
        // The Contracts media type is parsed from the same stored name, so that name must exist in
        // both enums. The request carries no proxy result yet.
        var request = new BeginMediaUploadRequest(
            job.MediaId, job.SharedFolderId, job.ProcessingVersion, job.RelativePath!, Path.GetFileName(job.SourcePath!),
            job.SourceFileSize!.Value, job.SourceModifiedAt!.Value, result.SourceChecksum,
            Enum.Parse<Nexus.Contracts.Media.MediaFileType>(job.MediaType!),
            new MediaMetadataContract(metadata.FileSizeBytes, metadata.Format, metadata.VideoCodec, metadata.AudioCodec,
                metadata.DurationSeconds, metadata.Width, metadata.Height, metadata.FrameRate),
            result.ThumbnailLength, result.ThumbnailChecksum, null, null);
        await File.WriteAllTextAsync(RequestPath(job), System.Text.Json.JsonSerializer.Serialize(request, Json),
            cancellationToken);
    }

    private async Task WriteProxyResultAsync(LocalMediaPreparationRecord job, BeginMediaUploadRequest request,
        CancellationToken cancellationToken)
    {
        // A Ready proxy is described by its length and SHA-256. A failed proxy carries only its
        // resolution and the truncated error.
        var proxy = job.ProxyState == ProxyState.Ready
            ? new ProxyArtifactContract(ProxyState.Ready, job.ProxyResolution!, new FileInfo(ProxyPath(job)).Length,
                await FileChecksum.ReadSha256Async(ProxyPath(job), cancellationToken), null)
            : new ProxyArtifactContract(ProxyState.Failed, job.ProxyResolution!, null, null, job.ProxyError);
        // The stored request is rewritten with only the Proxy value replaced. The other fields
        // stay as preparation wrote them.
        await File.WriteAllTextAsync(RequestPath(job),
            System.Text.Json.JsonSerializer.Serialize(request with { Proxy = proxy }, Json), cancellationToken);
    }

    private LocalMediaPreparationRecord CreateJob(Folder folder, SharedMediaFile file, string checksum)
    {
        // The media id is computed from the folder id and relative path. A moved file reused in
        // ApplyFileAsync keeps the id it was created with.
        var mediaId = MediaIdentity.Create(folder.Id, file.RelativePath);
        var mediaType = MediaTypeDetector.FromPath(file.FullPath).ToString();
        return new LocalMediaPreparationRecord
        {
            Id = Guid.NewGuid(), SharedFolderId = folder.Id, MediaId = mediaId, ProcessingVersion = 1,
            RelativePath = file.RelativePath, SourcePath = file.FullPath, SourceFileSize = file.Length,
            SourceModifiedAt = file.ModifiedAt, SourceChecksum = checksum, MediaType = mediaType,
            TemporaryDirectory = TemporaryDirectory(mediaId, 1), State = "Queued",
            ProxyState = AppliesToProxy(mediaType) ? ProxyState.Pending : null,
            ProxyResolution = folder.ProxyResolution, UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Throws if media.json is missing or unreadable. Each caller catches the error and records it
    /// on the job.
    /// </summary>
    private async Task<BeginMediaUploadRequest> ReadRequestAsync(LocalMediaPreparationRecord job, CancellationToken cancellationToken)
        => System.Text.Json.JsonSerializer.Deserialize<BeginMediaUploadRequest>(
            await File.ReadAllTextAsync(RequestPath(job), cancellationToken), Json)!;

    private string TemporaryDirectory(Guid mediaId, int version)
        => Path.Combine(StorageRoot(), "Temp", "Media", mediaId.ToString("D"), version.ToString());

    private static string RequestPath(LocalMediaPreparationRecord job) => Path.Combine(job.TemporaryDirectory!, "media.json");
    private static string ThumbnailPath(LocalMediaPreparationRecord job) => Path.Combine(job.TemporaryDirectory!, "thumbnail.jpg");
    private static string ProxyPath(LocalMediaPreparationRecord job)
        => Path.Combine(job.TemporaryDirectory!, "proxy" + FfmpegProxyGenerator.Extension(ToProcessingType(job.MediaType!)));
    /// <summary>
    /// Only these two type names get a ProxyState. Every other type has null, which commit treats
    /// as "no proxy to wait for".
    /// </summary>
    private static bool AppliesToProxy(string? type) => type is "Video" or "Audio";
    private static Nexus.MediaProcessing.MediaFileType ToProcessingType(string? type)
        => Enum.Parse<Nexus.MediaProcessing.MediaFileType>(type!);
    private static MediaMetadata ToMetadata(MediaMetadataContract value)
        => new(value.FileSizeBytes, value.Format, value.VideoCodec, value.AudioCodec, value.DurationSeconds, value.Width,
            value.Height, value.FrameRate);
    /// <summary>
    /// Environment variables in the configured root are expanded first. A relative result is then
    /// resolved against the current directory.
    /// </summary>
    private string StorageRoot() => Path.GetFullPath(Environment.ExpandEnvironmentVariables(_options.StorageRoot));

    /// <summary>
    /// Stored error text is capped at 1000 characters, so a 1500-character message keeps its first
    /// 1000.
    /// </summary>
    private static string Short(string value) => value.Length <= 1000 ? value : value[..1000];

    private static void DeleteDirectory(string? path)
    {
        // A null or nonexistent path does nothing. An existing directory is deleted with
        // everything in it.
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    /// <summary>
    /// A detached snapshot of the folder columns this pass needs, read without tracking.
    /// </summary>
    private sealed record Folder(
        Guid Id,
        string Path,
        SharedFolderApprovalState ApprovalState,
        string? ProxyResolution);
}
