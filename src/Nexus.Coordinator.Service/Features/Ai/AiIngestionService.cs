/*
 * Stores AI analysis results for media in the coordinator database and keeps the matching AI
 * processing operation, shared folder state and frontend outbox in step. Results that come with an
 * upload request go through ApplyInitialAsync. Results from workers go through CommitAsync, which
 * checks the operation, media version, assigned worker, completion state and input checksum inside
 * one transaction before it writes anything. Both paths find or create the analysis row for a
 * media version, replace its tags, and mark the AI operation Completed or Failed. Outbox records
 * then announce the change, and the folder's AI state is folded again from every ready media item
 * in that folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.SharedFolders;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.MediaProcessing;
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nexus.Coordinator.Service.Features.Ai;

public sealed class AiIngestionService(CoordinatorDbContext database,
    ProcessingFailureJournal failures,
    TimeProvider clock)
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes; it is public so code outside this class can read the
    /// limit.
    /// </summary>
    public const long MaxResultBodyBytes = 8L * 1024 * 1024;
    private const int MaxTags = 200;
    private const int MaxTagValue = 200;
    private const int MaxCategory = 80;
    private const int MaxEmbeddingDimensions = 1024;
    /// <summary>
    /// Cap on embedding floats summed over all tags of one result: 200 × 1024 = 204,800, enforced
    /// as a running total in ValidTags.
    /// </summary>
    private const int MaxEmbeddingValues = MaxTags * MaxEmbeddingDimensions;
    private const int MaxTranscript = 200_000;
    private const int MaxSummary = 10_000;
    private const int MaxError = 1_000;
    /// <summary>
    /// Web defaults give camelCase names, and enums are written as strings; only the
    /// MediaProcessingUpdate payload uses these options, while the other outbox payloads use the
    /// default serializer.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Records an AI result carried by an upload request. The tag delete in ApplyAsync runs at
    /// once, but every other change here is only tracked, so the caller must call SaveChanges.
    /// </summary>
    public async Task ApplyInitialAsync(BeginMediaUploadRequest request, Guid? workerId,
        CancellationToken cancellationToken)
    {
        // Uploads without AI data leave the analysis and operation untouched.
        if (request.Ai is null) return;
        Validate(request.Ai);
        var analysis = await FindOrCreateAsync(request.MediaId, request.ProcessingVersion,
            request.Ai.InputChecksum, cancellationToken);
        analysis.ProcessingWorkerId = workerId;
        await ApplyAsync(analysis, request.Ai.State, request.Ai.Tags, request.Ai.Transcript,
            request.Ai.Summary, request.Ai.Error, cancellationToken);
        var operation = await FindOrCreateOperationAsync(request.MediaId,
            request.ProcessingVersion, cancellationToken);
        // The operation is finished straight away, so no worker is left holding it.
        operation.AssignedWorkerId = null;
        operation.InputChecksum = request.Ai.InputChecksum;
        Complete(operation, request.Ai.State, request.Ai.Error);
    }

    /// <summary>
    /// Returns Cancelled when the operation or media no longer matches, Stale when the media
    /// version or the assigned worker has moved on or the source checksum differs, AlreadyCommitted
    /// for a finished operation, and otherwise Committed.
    /// </summary>
    public async Task<MediaAiCommitConfirmation> CommitAsync(Guid? workerId, MediaAiResult result,
        CancellationToken cancellationToken)
    {
        Validate(result);
        // The transaction spans the immediate tag delete and both SaveChanges calls, so they land
        // together; the early returns write nothing before it is disposed.
        await using var transaction = await database.Database.BeginTransactionAsync(cancellationToken);
        var operation = await database.ProcessingOperations.SingleOrDefaultAsync(item =>
            item.Id == result.OperationId && item.Type == ProcessingOperationType.Ai, cancellationToken);
        if (operation is null || operation.MediaId != result.MediaId ||
            operation.ProcessingVersion != result.ProcessingVersion)
            return Confirmation(result, AiCommitDisposition.Cancelled);
        // Read without tracking because the media row is only read here and passed on to outbox
        // helpers.
        var media = await database.Media.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == result.MediaId, cancellationToken);
        if (media is null) return Confirmation(result, AiCommitDisposition.Cancelled);
        if (media.CurrentVersion != result.ProcessingVersion)
            return Confirmation(result, AiCommitDisposition.Stale);
        // The worker check comes before the duplicate check. A worker that no longer holds the
        // operation gets Stale even when the operation is already finished.
        if (operation.AssignedWorkerId != workerId)
            return Confirmation(result, AiCommitDisposition.Stale);
        if (operation.State is ProcessingOperationState.Completed or ProcessingOperationState.Failed)
            return Confirmation(result, AiCommitDisposition.AlreadyCommitted);
        // A null checksum means no current source could be found. It is treated as a mismatch: the
        // operation goes back to Queued with all progress fields cleared, and Stale is returned.
        var checksum = await InputChecksumAsync(media, cancellationToken);
        if (checksum is null || checksum != result.InputChecksum)
        {
            // A checksum mismatch puts the operation back in the queue rather than failing it, so
            // it can be picked up again against the current source.
            operation.State = ProcessingOperationState.Queued;
            operation.AssignedWorkerId = null;
            operation.StartedAt = null;
            operation.Progress = null;
            operation.Error = null;
            operation.CompletedAt = null;
            AddMediaChanged(media);
            // Saved before AddProcessingUpdateAsync and RefreshFolderAsync because both read
            // through untracked queries, which only see rows already written inside this
            // transaction.
            await database.SaveChangesAsync(cancellationToken);
            await AddProcessingUpdateAsync(media.Id, cancellationToken);
            if (media.SharedFolderId is { } staleFolderId)
                await RefreshFolderAsync(staleFolderId, cancellationToken, false);
            await database.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return Confirmation(result, AiCommitDisposition.Stale);
        }
        var analysis = await FindOrCreateAsync(result.MediaId, result.ProcessingVersion,
            result.InputChecksum, cancellationToken);
        analysis.ProcessingWorkerId = workerId;
        var artifactError = result.Error;
        // Non-audio media with no error and no tags counts as a failure; audio may succeed with
        // only a transcript or summary. Example: an image result with Error null and zero tags
        // becomes Failed with this message.
        if (artifactError is null && media.Type != MediaType.Audio && result.Tags.Count == 0)
            artifactError = "AI returned no visual tags.";
        var state = artifactError is null ? AiState.Ready : AiState.Failed;
        // Converts the worker's tag shape into the contract type that ApplyAsync takes.
        var tags = result.Tags.Select(tag => new AiTagContract(
            tag.Value, tag.Category, tag.Confidence, tag.Embedding)).ToList();
        await ApplyAsync(analysis, state, tags, result.Transcript, result.Summary,
            artifactError, cancellationToken);
        Complete(operation, state, artifactError);
        AddMediaChanged(media);
        await database.SaveChangesAsync(cancellationToken);
        await AddProcessingUpdateAsync(media.Id, cancellationToken);
        if (media.SharedFolderId is { } folderId)
            await RefreshFolderAsync(folderId, cancellationToken, false);
        await database.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The failure journal is written after the commit, so a committed failure still returns
        // Committed even if recording it later throws.
        if (artifactError is not null)
            await failures.RecordAsync("AI", media.Id, operation.Id, operation.AttemptCount,
                artifactError, null, workerId, cancellationToken);
        return Confirmation(result, AiCommitDisposition.Committed);
    }

    /// <summary>
    /// Recomputes a folder's AI state and overall state. The version is bumped and
    /// SharedFolderChanged is queued only when one of them changed. Passing save as false lets
    /// CommitAsync batch the changes into its own save and transaction.
    /// </summary>
    public async Task RefreshFolderAsync(Guid folderId, CancellationToken cancellationToken,
        bool save = true)
    {
        var folder = await database.SharedFolders.FindAsync([folderId], cancellationToken);
        // An unknown folder id is ignored.
        if (folder is null) return;
        var previousAiState = folder.AiState;
        var previousState = folder.State;
        await ApplyFolderStateAsync(folder, cancellationToken);
        // Runs after ApplyFolderStateAsync, so the calculation sees the folder's new AiState.
        folder.State = SharedFolderStateRules.Calculate(folder);
        if (previousAiState == folder.AiState && previousState == folder.State)
        {
            if (save) await database.SaveChangesAsync(cancellationToken);
            return;
        }
        folder.Version++;
        database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "SharedFolderChanged", EntityId = folder.Id, Version = folder.Version,
            Payload = JsonSerializer.Serialize(new { folder.Id }),
            CreatedAt = clock.GetUtcNow()
        });
        if (save) await database.SaveChangesAsync(cancellationToken);
    }
    public async Task ApplyFolderStateAsync(SharedFolderRecord folder,
        CancellationToken cancellationToken)
    {
        // Only media in the Ready catalog state count; a folder with none gets a null AI state
        // instead of a folded one.
        var readyMedia = await database.Media.AsNoTracking().Where(item => item.SharedFolderId == folder.Id &&
            item.State == MediaCatalogState.Ready).Select(item => new { item.Id, item.CurrentVersion })
            .ToListAsync(cancellationToken);
        if (readyMedia.Count == 0)
        {
            folder.AiState = null;
            return;
        }
        var mediaIds = readyMedia.Select(item => item.Id).ToList();
        var mediaAnalyses = await database.AiAnalyses.AsNoTracking()
            .Where(item => mediaIds.Contains(item.MediaId))
            .Select(item => new { item.MediaId, item.ProcessingVersion, item.State })
            .ToListAsync(cancellationToken);
        var operations = await database.ProcessingOperations.AsNoTracking()
            .Where(item => mediaIds.Contains(item.MediaId) && item.Type == ProcessingOperationType.Ai)
            .Select(item => new { item.MediaId, item.ProcessingVersion, item.State })
            .ToListAsync(cancellationToken);
        // Each ready item is paired with the analysis and operation at its current version; when
        // Resolve gives null for an item, that item is left out of the fold.
        var states = new List<AiState>(readyMedia.Count);
        foreach (var item in readyMedia)
        {
            var analysis = mediaAnalyses.FirstOrDefault(entry =>
                entry.MediaId == item.Id && entry.ProcessingVersion == item.CurrentVersion);
            var operation = operations.FirstOrDefault(entry =>
                entry.MediaId == item.Id && entry.ProcessingVersion == item.CurrentVersion);
            if (AiStateRules.Resolve(analysis?.State, operation?.State) is { } aiState)
                states.Add(aiState);
        }
        folder.AiState = AiStateRules.Fold(states);
    }
    public void AddMediaChanged(MediaRecord media) => database.FrontendOutbox.Add(new FrontendOutboxRecord
    {
        Type = "MediaChanged", EntityId = media.Id, Version = media.CurrentVersion,
        Payload = JsonSerializer.Serialize(new { media.Id }),
        CreatedAt = clock.GetUtcNow()
    });
    /// <summary>
    /// Builds a snapshot of thumbnail, proxy and AI progress for the media's current version. It
    /// reads only saved rows through untracked queries, so callers save first. An unknown media id
    /// adds nothing.
    /// </summary>
    public async Task AddProcessingUpdateAsync(Guid mediaId, CancellationToken cancellationToken)
    {
        var media = await database.Media.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == mediaId, cancellationToken);
        if (media is null) return;
        var version = media.CurrentVersion;
        var hasThumbnail = await database.Thumbnails.AsNoTracking().AnyAsync(item =>
            item.MediaId == mediaId && item.ProcessingVersion == version, cancellationToken);
        var proxyState = await database.Proxies.AsNoTracking().Where(item => item.MediaId == mediaId &&
            item.ProcessingVersion == version).Select(item => (MediaProcessState?)item.State)
            .FirstOrDefaultAsync(cancellationToken);
        var analysisState = await database.AiAnalyses.AsNoTracking().Where(item => item.MediaId == mediaId &&
            item.ProcessingVersion == version).Select(item => new { item.State, item.Error })
            .FirstOrDefaultAsync(cancellationToken);
        var operationState = await database.ProcessingOperations.AsNoTracking()
            .Where(item => item.MediaId == mediaId && item.ProcessingVersion == version &&
                item.Type == ProcessingOperationType.Ai)
            .Select(item => new { item.State, item.Progress, item.Error })
            .FirstOrDefaultAsync(cancellationToken);
        // An analysis error takes precedence over the operation error when both exist.
        var update = new MediaProcessingUpdate(mediaId, version,
            clock.GetUtcNow().ToUnixTimeMilliseconds(), AiStateRules.ToContract(media.State),
            hasThumbnail, AiStateRules.ToContract(proxyState),
            AiStateRules.Resolve(analysisState?.State, operationState?.State),
            operationState?.Progress, analysisState?.Error ?? operationState?.Error);
        database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "MediaProcessingUpdate", EntityId = mediaId, Version = update.Revision,
            Payload = JsonSerializer.Serialize(update, Json), CreatedAt = clock.GetUtcNow()
        });
    }
    /// <summary>
    /// Replaces an analysis's content. ExecuteDeleteAsync removes the old tags in the database at
    /// once, not at SaveChanges, so they are gone even if no save follows. A non-Ready state leaves
    /// the analysis with no tags.
    /// </summary>
    private async Task ApplyAsync(AiAnalysisRecord analysis, AiState state,
        IReadOnlyList<AiTagContract> tags, string? transcript, string? summary, string? error,
        CancellationToken cancellationToken)
    {
        await database.AiTags.Where(tag => tag.AnalysisId == analysis.Id)
            .ExecuteDeleteAsync(cancellationToken);
        analysis.State = state == AiState.Ready ? MediaProcessState.Ready : MediaProcessState.Failed;
        // Must stay equal to the value set for new rows in FindOrCreateAsync.
        analysis.PipelineVersion = 19;
        analysis.Transcript = Trim(transcript, MaxTranscript);
        analysis.Summary = Trim(summary, MaxSummary);
        analysis.Error = Trim(error, MaxError);
        analysis.CompletedAt = clock.GetUtcNow();
        if (state != AiState.Ready) return;
        // Blank values are dropped, and duplicates by normalized value keep only the first, capped
        // at 200. Example: "Cat" and " cat " both normalize to "cat", so only "Cat" is stored.
        // Confidence is clamped to the range 0 to 1.
        database.AiTags.AddRange(tags.Where(tag => !string.IsNullOrWhiteSpace(tag.Value))
            .GroupBy(tag => Normalize(tag.Value)).Select(group => group.First()).Take(MaxTags)
            .Select(tag => new AiTagRecord
            {
                Id = Guid.NewGuid(), AnalysisId = analysis.Id, Value = Trim(tag.Value, MaxTagValue)!,
                NormalizedValue = Normalize(tag.Value), Category = Trim(tag.Category, MaxCategory),
                Confidence = tag.Confidence is { } confidence ? Math.Clamp(confidence, 0, 1) : null,
                Embedding = ToBytes(tag.Embedding)
            }));
    }
    /// <summary>
    /// Finds the analysis for a media version and overwrites its checksum with the latest input.
    /// Otherwise it adds a Pending row that is tracked but not saved.
    /// </summary>
    private async Task<AiAnalysisRecord> FindOrCreateAsync(Guid mediaId, int version,
        string inputChecksum, CancellationToken cancellationToken)
    {
        var analysis = await database.AiAnalyses.SingleOrDefaultAsync(item =>
            item.MediaId == mediaId && item.ProcessingVersion == version, cancellationToken);
        if (analysis is not null)
        {
            analysis.InputChecksum = inputChecksum;
            return analysis;
        }
        analysis = new AiAnalysisRecord
        {
            Id = Guid.NewGuid(), MediaId = mediaId, ProcessingVersion = version,
            PipelineVersion = 19, InputChecksum = inputChecksum,
            State = MediaProcessState.Pending, CreatedAt = clock.GetUtcNow()
        };
        database.AiAnalyses.Add(analysis);
        return analysis;
    }

    /// <summary>
    /// Finds the single AI operation for a media version or adds a new tracked one, leaving its
    /// state at the type's default.
    /// </summary>
    private async Task<ProcessingOperationRecord> FindOrCreateOperationAsync(Guid mediaId,
        int version, CancellationToken cancellationToken)
    {
        var operation = await database.ProcessingOperations.SingleOrDefaultAsync(item =>
            item.MediaId == mediaId && item.ProcessingVersion == version &&
            item.Type == ProcessingOperationType.Ai, cancellationToken);
        if (operation is not null) return operation;
        operation = new ProcessingOperationRecord
        {
            Id = Guid.NewGuid(), MediaId = mediaId, ProcessingVersion = version,
            Type = ProcessingOperationType.Ai, CreatedAt = clock.GetUtcNow()
        };
        database.ProcessingOperations.Add(operation);
        return operation;
    }
    /// <summary>
    /// Ready maps to Completed; every other state maps to Failed. The error is trimmed, and blank
    /// errors are stored as null.
    /// </summary>
    private void Complete(ProcessingOperationRecord operation, AiState state, string? error)
    {
        operation.State = state == AiState.Ready ?
            ProcessingOperationState.Completed : ProcessingOperationState.Failed;
        operation.Error = Trim(error, MaxError);
        operation.CompletedAt = clock.GetUtcNow();
    }

    /// <summary>
    /// For images, the checksum comes from the current available source that has no worker, but
    /// only if its file exists under the folder's local path; failing that, it comes from the
    /// current version's thumbnail. Other media types use the checksum of a Ready proxy. Null means
    /// none was found.
    /// </summary>
    private async Task<string?> InputChecksumAsync(MediaRecord media, CancellationToken cancellationToken)
    {
        if (media.Type == MediaType.Image)
        {
            var snapshot = await database.MediaSourceLocations.AsNoTracking()
                .Where(source => source.MediaId == media.Id && source.IsCurrent &&
                    source.WorkerId == null && source.Availability == OriginalAvailability.Available)
                .Join(database.SharedFolders.AsNoTracking(), source => source.SharedFolderId,
                    folder => folder.Id, (source, folder) => new
                    {
                        source.SourceChecksum, source.RelativePath, folder.LocalPath
                    })
                .FirstOrDefaultAsync(cancellationToken);
            if (snapshot is not null &&
                SafeLocalPath(snapshot.LocalPath, snapshot.RelativePath) is { } sourcePath &&
                File.Exists(sourcePath)) return snapshot.SourceChecksum;
            return await database.Thumbnails.AsNoTracking().Where(item =>
                item.MediaId == media.Id && item.ProcessingVersion == media.CurrentVersion)
                .Select(item => item.Checksum).FirstOrDefaultAsync(cancellationToken);
        }
        return await database.Proxies.AsNoTracking().Where(item =>
            item.MediaId == media.Id && item.ProcessingVersion == media.CurrentVersion &&
            item.State == MediaProcessState.Ready).Select(item => item.Checksum)
            .FirstOrDefaultAsync(cancellationToken);
    }
    /// <summary>
    /// Resolves a relative path under a root and returns null if the result escapes the root. The
    /// trailing separator stops root "/data/a" from accepting "/data/ab/x". Example: root
    /// "/srv/media" with "../etc/x" resolves to "/srv/etc/x" and gives null. The comparison ignores
    /// case.
    /// </summary>
    private static string? SafeLocalPath(string? root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(root)) return null;
        var fullRoot = Path.GetFullPath(root);
        var path = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        var prefix = fullRoot.EndsWith(Path.DirectorySeparatorChar)
            ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path : null;
    }
    /// <summary>
    /// Rules for an initial result: the checksum must be exactly 64 characters, the state Ready or
    /// Failed, the tags present and valid, and the text within its caps. Any breach throws.
    /// </summary>
    private static void Validate(AiArtifactContract result)
    {
        if (result.InputChecksum?.Length != 64 ||
            result.State is not (AiState.Ready or AiState.Failed) || result.Tags is null ||
            !ValidTags(result.Tags) || result.Transcript?.Length > MaxTranscript ||
            result.Summary?.Length > MaxSummary || result.Error?.Length > MaxError)
            throw new InvalidOperationException("AI result is invalid.");
    }

    /// <summary>
    /// Worker results also need non-empty ids and a version of at least 1; there is no state check
    /// because CommitAsync derives the state itself.
    /// </summary>
    private static void Validate(MediaAiResult result)
    {
        if (result.OperationId == Guid.Empty || result.MediaId == Guid.Empty ||
            result.ProcessingVersion < 1 || result.InputChecksum?.Length != 64 ||
            result.Tags is null || result.Tags.Count > MaxTags ||
            !ValidTags(result.Tags.Select(tag =>
                new AiTagContract(tag.Value, tag.Category, tag.Confidence, tag.Embedding)).ToList()) ||
            result.Transcript?.Length > MaxTranscript || result.Summary?.Length > MaxSummary ||
            result.Error?.Length > MaxError)
            throw new InvalidOperationException("AI result is invalid.");
    }
    /// <summary>
    /// A tag needs a non-blank value of at most 200 characters and a non-null category of at most
    /// 80; a finite confidence if one is given; and, if present, a non-empty embedding of at most
    /// 1024 finite floats.
    /// </summary>
    private static bool ValidTags(IReadOnlyList<AiTagContract> tags)
    {
        if (tags.Count > MaxTags) return false;
        var total = 0;
        foreach (var tag in tags)
        {
            if (string.IsNullOrWhiteSpace(tag.Value) || tag.Value.Length > MaxTagValue ||
                tag.Category is null || tag.Category.Length > MaxCategory)
                return false;
            if (tag.Confidence is { } confidence &&
                (double.IsNaN(confidence) || double.IsInfinity(confidence))) return false;
            if (tag.Embedding is { } embedding)
            {
                // Short-circuiting means the running total grows only for embeddings that passed
                // the length and finiteness checks.
                if (embedding.Length is > MaxEmbeddingDimensions or 0 ||
                    embedding.Any(value => float.IsNaN(value) || float.IsInfinity(value)) ||
                    (total += embedding.Length) > MaxEmbeddingValues)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Echoes the result's identifiers back so the worker can match the reply to what it sent.
    /// </summary>
    private static MediaAiCommitConfirmation Confirmation(MediaAiResult result,
        AiCommitDisposition disposition) => new(result.OperationId, result.MediaId,
            result.ProcessingVersion, result.InputChecksum, disposition);

    /// <summary>
    /// The key used to drop duplicate tags: trimmed, cut to 200 characters, lower-cased
    /// invariantly; blank input gives an empty string.
    /// </summary>
    private static string Normalize(string value) => (Trim(value, MaxTagValue) ?? string.Empty)
        .ToLowerInvariant();
    /// <summary>
    /// Whitespace-only or null input gives null; otherwise the value is trimmed, then cut. Example:
    /// "  abcdef  " with maximum 3 gives "abc".
    /// </summary>
    private static string? Trim(string? value, int maximum) => string.IsNullOrWhiteSpace(value)
        ? null : value.Trim()[..Math.Min(value.Trim().Length, maximum)];
    /// <summary>
    /// Copies the floats' raw memory, four bytes each, in the machine's byte order; three floats
    /// become 12 bytes. Missing, empty or oversized embeddings are stored as null instead of
    /// throwing.
    /// </summary>
    private static byte[]? ToBytes(float[]? values)
    {
        if (values is null || values.Length == 0 || values.Length > MaxEmbeddingDimensions) return null;
        var buffer = new byte[values.Length * sizeof(float)];
        Buffer.BlockCopy(values, 0, buffer, 0, buffer.Length);
        return buffer;
    }
}
