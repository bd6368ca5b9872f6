/*
 * Accepts DaVinci Resolve project uploads, turns them into queued render jobs, and lets the job
 * owner or an admin list, cancel and retry those jobs. UploadAsync streams the request body into a
 * temp folder under the storage root and checks its length and SHA-256 there. It leaves a .drp
 * file plus a JSON sidecar that expires after two hours. SubmitAsync needs a prior upload: it
 * reads that sidecar, checks ownership, checksum and every media reference, moves the project into
 * the permanent RenderProjects folder, and saves the job, its sources and an outbox record in one
 * SaveChangesAsync call. Cancel and retry change job state in place and add an outbox record, and
 * every public method answers through ToResponseAsync.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.DaVinci;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Features.Media;
using Nexus.Coordinator.Service.Options;

namespace Nexus.Coordinator.Service.Features.DaVinci;

public sealed class RenderSubmissionService(
    CoordinatorDbContext database,
    MediaAuthorizationService authorization,
    RenderCancellationRegistry cancellations,
    CoordinatorOptions options,
    TimeProvider clock)
{
    private readonly CoordinatorDbContext database = database;
    private readonly MediaAuthorizationService authorization = authorization;
    private readonly RenderCancellationRegistry cancellations = cancellations;
    private readonly CoordinatorOptions options = options;
    /// <summary>
    /// Upload expiry and every job timestamp read time from this provider, not from the system
    /// clock.
    /// </summary>
    private readonly TimeProvider clock = clock;
    /// <summary>
    /// 2 GiB, so an upload may hold at most 2,147,483,648 bytes; that exact length passes and one
    /// byte more is rejected.
    /// </summary>
    private const long MaximumProjectLength = 2L * 1024 * 1024 * 1024;
    private const int MaximumReferences = 10000;
    /// <summary>
    /// A project not submitted within this window is rejected by SubmitAsync and later deleted by
    /// CleanupExpired on a later upload.
    /// </summary>
    private static readonly TimeSpan UploadLifetime = TimeSpan.FromHours(2);

    /// <summary>
    /// Streams the body to disk while hashing it and returns the new upload id that SubmitAsync
    /// later needs. Any failure removes every file this call may have created and rethrows.
    /// </summary>
    public async Task<RenderProjectUploadResponse> UploadAsync(HttpRequest request, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        // ContentLength is used when the request declares it; otherwise the custom length header
        // must parse as a long, or ReadLength throws.
        var length = request.ContentLength ?? ReadLength(request.Headers["X-Nexus-Length"].FirstOrDefault());
        if (length is <= 0 || length > MaximumProjectLength)
        {
            throw new InvalidOperationException("Project length is outside the supported range.");
        }

        // The expected checksum is validated before any byte is read, so a malformed header fails
        // without touching the disk.
        var expectedChecksum = NormalizeChecksum(request.Headers["X-Nexus-Sha256"].FirstOrDefault());
        // The client file name is only recorded in the sidecar and the response; all names on disk
        // come from uploadId.
        var fileName = ProjectFileName(request.Headers["X-Nexus-File-Name"].FirstOrDefault());
        var uploadId = Guid.NewGuid();
        var uploadsDirectory = UploadRoot();
        Directory.CreateDirectory(uploadsDirectory);
        // This is the only place in the class that removes expired or orphaned uploads, so it runs
        // on each upload.
        CleanupExpired(uploadsDirectory);
        // Bytes land in a .part file while streaming, so unverified data never carries the .drp
        // name that SubmitAsync and CleanupExpired look for.
        var pendingPath = Path.Combine(uploadsDirectory, $"{uploadId:D}.part");
        var projectPath = Path.Combine(uploadsDirectory, $"{uploadId:D}.drp");
        var metadataPath = Path.Combine(uploadsDirectory, $"{uploadId:D}.json");
        long written = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            // CreateNew throws if the file already exists, and FileShare.None keeps other handles
            // off it while it is written.
            await using (var destination = new FileStream(pendingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[1024 * 1024];
                while (true)
                {
                    var bytesRead = await request.Body.ReadAsync(buffer, cancellationToken);
                    if (bytesRead == 0) break;
                    written += bytesRead;
                    // The overrun check runs per chunk, before hashing or writing. With a declared
                    // length of 100 and two 64-byte reads, written reaches 128 on the second read
                    // and it throws before that chunk is stored.
                    if (written > length) throw new InvalidOperationException("Project length did not match the request.");
                    hash.AppendData(buffer, 0, bytesRead);
                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                }
                await destination.FlushAsync(cancellationToken);
            }
            // Catches a body shorter than declared, which ends the loop with a zero-byte read.
            if (written != length) throw new InvalidOperationException("Project upload ended before all bytes arrived.");
            // Lowercase hex matches what NormalizeChecksum produces, so SubmitAsync can compare
            // the stored value ordinally.
            var checksum = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // Both strings are 64 hex characters, so each decodes to a 32-byte digest and
            // FixedTimeEquals compares the raw bytes.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(checksum), Convert.FromHexString(expectedChecksum)))
            {
                throw new InvalidOperationException("Project checksum verification failed.");
            }
            // The rename happens only after verification, and the sidecar is written after it, so
            // a .drp briefly exists without its .json.
            File.Move(pendingPath, projectPath);
            var expiresAt = clock.GetUtcNow().Add(UploadLifetime);
            var metadata = new ProjectUploadMetadata(uploadId, user.Id, fileName, written, checksum, expiresAt);
            await File.WriteAllTextAsync(metadataPath, System.Text.Json.JsonSerializer.Serialize(metadata), cancellationToken);
            return new RenderProjectUploadResponse(uploadId, fileName, written, checksum, expiresAt);
        }
        catch
        {
            // If the sidecar write fails, the project has already been renamed, which is why the
            // .drp is removed here as well as the .part.
            DeleteIfPresent(pendingPath);
            DeleteIfPresent(projectPath);
            DeleteIfPresent(metadataPath);
            throw;
        }
    }

    /// <summary>
    /// Creates a queued render job from a verified upload. It is idempotent on SubmissionId: a
    /// repeat with the same id returns the stored job instead of creating another.
    /// </summary>
    public async Task<RenderJobResponse> SubmitAsync(SubmitRenderRequest request, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        if (request.SubmissionId == Guid.Empty) throw new InvalidOperationException("Submission ID is required.");
        if (request.ProjectUploadId == Guid.Empty) throw new InvalidOperationException("Project upload ID is required.");
        // A repeated submission is answered from the stored job without validating the rest of the
        // new request.
        var existing = await database.RenderJobs.AsNoTracking().SingleOrDefaultAsync(item => item.SubmissionId == request.SubmissionId, cancellationToken);
        if (existing is not null)
        {
            // Reusing another account's submission id throws instead of returning that account's
            // job.
            if (existing.EditorIdSnapshot != user.Id) throw new UnauthorizedAccessException("That submission belongs to another account.");
            return await ToResponseAsync(existing, cancellationToken);
        }

        // Required fields are trimmed and must be 1 to the limit in length; optional ones become
        // null when blank.
        var timelineName = RequiredText(request.TimelineName, 180, "Timeline name");
        var timelineUniqueId = OptionalText(request.TimelineUniqueId, 180, "Timeline unique ID");
        var outputName = RequiredText(request.OutputName, 180, "Output name");
        var renderFormat = RenderFormat(request.RenderFormat);
        var renderCodec = RequiredText(request.RenderCodec, 128, "Render codec");
        var comment = OptionalText(request.Comment, 2000, "Comment");
        var projectChecksum = NormalizeChecksum(request.ProjectChecksum);
        // A missing list is treated as empty and so fails the count check on the next line.
        var references = request.MediaReferences ?? Array.Empty<RenderMediaReference>();
        if (references.Count is 0 or > MaximumReferences) throw new InvalidOperationException("At least one bounded media reference is required.");
        // ProcessingVersion must be at least 1, and each reference must name a media id and a
        // project reference.
        if (references.Any(item => item.MediaId == Guid.Empty || item.ProcessingVersion <= 0 || string.IsNullOrWhiteSpace(item.ProjectMediaReference))) throw new InvalidOperationException("Every media reference must be complete.");
        // Each MediaId may appear only once. The media count check below depends on this,
        // because it compares a list of distinct rows against mediaIds.
        if (references.Select(item => item.MediaId).Distinct().Count() != references.Count) throw new InvalidOperationException("Media references must be unique.");
        // The limit applies to the trimmed text, while the manifest later serializes the
        // references as received.
        if (references.Any(item => item.ProjectMediaReference.Trim().Length > 2048)) throw new InvalidOperationException("A project media reference is too long.");

        // Throws if the sidecar is gone, which includes after a successful submit deletes it, so
        // one upload backs at most one job.
        var upload = await ReadUploadAsync(request.ProjectUploadId, cancellationToken);
        if (upload.OwnerId != user.Id) throw new UnauthorizedAccessException("That upload belongs to another account.");
        // An upload whose expiry equals the current time already counts as expired.
        if (upload.ExpiresAt <= clock.GetUtcNow()) throw new InvalidOperationException("The project upload has expired.");
        // Ordinal comparison works here because both sides are lowercase hex: NormalizeChecksum
        // lowercases, and the stored value was lowercased in UploadAsync.
        if (!string.Equals(upload.Checksum, projectChecksum, StringComparison.Ordinal)) throw new InvalidOperationException("Project checksum does not match the verified upload.");

        var mediaIds = references.Select(item => item.MediaId).ToList();
        // Media that are missing or not readable by this user drop out of the query. With three
        // ids and two readable rows, 2 != 3 and the call throws.
        var media = await authorization.ReadableTo(user)
            .Where(item => mediaIds.Contains(item.Id))
            .Select(item => new { item.Id, item.CurrentVersion })
            .ToListAsync(cancellationToken);
        if (media.Count != mediaIds.Count) throw new UnauthorizedAccessException("One or more media references are not available to this account.");

        // All versions of the referenced media are loaded in one query and matched in memory
        // below.
        var versions = await database.MediaVersions.AsNoTracking()
            .Where(item => mediaIds.Contains(item.MediaId))
            .Select(item => new { item.MediaId, item.Version, item.SourceChecksum })
            .ToListAsync(cancellationToken);
        foreach (var reference in references)
        {
            // SingleOrDefault throws if two rows share the same MediaId and Version.
            var version = versions.SingleOrDefault(item => item.MediaId == reference.MediaId && item.Version == reference.ProcessingVersion);
            // The reference checksum is normalized first, so a malformed value throws; the match
            // against the stored checksum ignores case.
            if (version is null || !string.Equals(version.SourceChecksum, NormalizeChecksum(reference.SourceChecksum), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A media reference no longer matches its selected version.");
            }
        }

        // SingleOrDefault throws if the user owns more than one workspace as well as failing when
        // there is none.
        var workspace = await database.Workspaces.SingleOrDefaultAsync(item => item.OwnerIdSnapshot == user.Id, cancellationToken)
            ?? throw new InvalidOperationException("This account does not have a workspace.");
        // SingleAsync throws if the authenticated user has no row in Users.
        var account = await database.Users.AsNoTracking().SingleAsync(item => item.Id == user.Id, cancellationToken);
        var jobId = Guid.NewGuid();
        var storageRoot = Path.Combine(StorageRoot(), "RenderProjects");
        Directory.CreateDirectory(storageRoot);
        // A sidecar can outlive its project file, so the file itself is checked before anything
        // moves.
        var pendingProjectPath = UploadProjectPath(request.ProjectUploadId);
        if (!File.Exists(pendingProjectPath)) throw new InvalidOperationException("The verified project upload is missing.");
        var projectPath = Path.Combine(storageRoot, $"{jobId:D}.drp");
        var manifestPath = Path.Combine(storageRoot, $"{jobId:D}.manifest.json");
        var commentPath = Path.Combine(storageRoot, $"{jobId:D}.comment.txt");
        var now = clock.GetUtcNow();
        // Display name and email are copied at submission time; later account changes do not reach
        // the job.
        var job = new RenderJobRecord
        {
            Id = jobId,
            SubmissionId = request.SubmissionId,
            WorkspaceId = workspace.Id,
            EditorIdSnapshot = user.Id,
            EditorDisplayNameSnapshot = account.DisplayName,
            EditorEmailSnapshot = account.Email,
            OutputName = outputName,
            RenderFormat = renderFormat,
            RenderCodec = renderCodec,
            ProjectStoragePath = projectPath,
            TimelineName = timelineName,
            TimelineUniqueId = timelineUniqueId,
            State = RenderState.Queued,
            CreatedAt = now
        };
        // These adds only stage changes; nothing reaches the database until SaveChangesAsync below
        // succeeds.
        database.RenderJobs.Add(job);
        database.RenderSources.AddRange(references.Select(reference => new RenderSourceRecord
        {
            RenderJobId = jobId,
            MediaIdSnapshot = reference.MediaId,
            ProcessingVersion = reference.ProcessingVersion,
            SourceChecksum = NormalizeChecksum(reference.SourceChecksum)
        }));
        // Version uses the UTC tick count of the submit time, the same value used for CreatedAt.
        database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "RenderJobChanged",
            EntityId = job.Id,
            Version = now.UtcTicks,
            Payload = System.Text.Json.JsonSerializer.Serialize(new { job.Id, submittedByUserId = job.EditorIdSnapshot, State = job.State.ToString(), job.Progress }),
            CreatedAt = now
        });
        try
        {
            // The project leaves the temp area before the database save. If a write or the save
            // fails, the catch below moves it back, so the upload can be submitted again.
            File.Move(pendingProjectPath, projectPath);
            // The manifest is the serialized reference list; RetryAsync and ToResponseAsync treat
            // a missing manifest as a job that cannot be retried.
            await File.WriteAllTextAsync(manifestPath, System.Text.Json.JsonSerializer.Serialize(references), cancellationToken);
            // A blank comment was turned into null by OptionalText, so no comment file is written
            // and ReadSubmissionComment later returns null.
            if (comment is not null) await File.WriteAllTextAsync(commentPath, comment, cancellationToken);
            await database.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // A cancelled token reaches this path too; the project returns to the upload folder
            // next to its still-present sidecar.
            if (File.Exists(projectPath)) File.Move(projectPath, pendingProjectPath);
            DeleteIfPresent(manifestPath);
            DeleteIfPresent(commentPath);
            throw;
        }
        // Removing the sidecar only after the save is what makes this upload id unusable for
        // another job.
        DeleteIfPresent(UploadMetadataPath(request.ProjectUploadId));
        return await ToResponseAsync(job, cancellationToken);
    }

    /// <summary>
    /// Lists jobs newest first. Non-admins always see only their own jobs; admins see all jobs
    /// unless ownWorkspace is true.
    /// </summary>
    public async Task<IReadOnlyList<RenderJobResponse>> ReadAsync(AuthenticatedUser user, bool ownWorkspace, CancellationToken cancellationToken)
    {
        var query = database.RenderJobs.AsNoTracking();
        // The role is compared ordinally with the enum name, so any casing other than the enum's
        // own counts as a non-admin.
        if (ownWorkspace || !string.Equals(user.Role, AccountRole.Admin.ToString(), StringComparison.Ordinal))
        {
            query = query.Where(item => item.EditorIdSnapshot == user.Id);
        }
        var jobs = await query.ToListAsync(cancellationToken);
        var result = new List<RenderJobResponse>(jobs.Count);
        // Sorting happens in memory after loading, and ToResponseAsync runs several queries and a
        // file check for each job.
        foreach (var job in jobs.OrderByDescending(item => item.CreatedAt))
        {
            result.Add(await ToResponseAsync(job, cancellationToken));
        }
        return result;
    }

    /// <summary>
    /// Stops a job that has not finished. The owner or an admin may cancel; the job ends as Failed
    /// with a cancellation error.
    /// </summary>
    public async Task<RenderJobResponse> CancelAsync(Guid renderJobId, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        var job = await database.RenderJobs.SingleOrDefaultAsync(item => item.Id == renderJobId, cancellationToken)
            ?? throw new InvalidOperationException("The render job was not found.");
        if (!string.Equals(user.Role, AccountRole.Admin.ToString(), StringComparison.Ordinal) && job.EditorIdSnapshot != user.Id)
        {
            throw new UnauthorizedAccessException("That render job belongs to another account.");
        }
        // Finished jobs come back unchanged, so cancelling twice is harmless.
        if (job.State is RenderState.Completed or RenderState.Failed)
        {
            return await ToResponseAsync(job, cancellationToken);
        }
        // Only a job that is rendering is signalled through the registry; a queued job is simply
        // marked failed below.
        if (job.State == RenderState.Rendering) cancellations.Cancel(job.Id);
        var now = clock.GetUtcNow();
        // Cancelled jobs share the Failed state, so RetryAsync can queue them again.
        job.State = RenderState.Failed;
        job.Error = "Render cancelled.";
        job.CompletedAt = now;
        database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "RenderJobChanged",
            EntityId = job.Id,
            Version = now.UtcTicks,
            Payload = System.Text.Json.JsonSerializer.Serialize(new { job.Id, submittedByUserId = job.EditorIdSnapshot, State = job.State.ToString(), job.Progress }),
            CreatedAt = now
        });
        await database.SaveChangesAsync(cancellationToken);
        return await ToResponseAsync(job, cancellationToken);
    }

    /// <summary>
    /// Puts a failed job back in the queue when its stored project and manifest still exist and no
    /// output media has been linked to it.
    /// </summary>
    public async Task<RenderJobResponse> RetryAsync(Guid renderJobId, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        var job = await database.RenderJobs.SingleOrDefaultAsync(item => item.Id == renderJobId, cancellationToken)
            ?? throw new InvalidOperationException("The render job was not found.");
        if (!string.Equals(user.Role, AccountRole.Admin.ToString(), StringComparison.Ordinal) && job.EditorIdSnapshot != user.Id)
        {
            throw new UnauthorizedAccessException("That render job belongs to another account.");
        }
        // Jobs in any state other than Failed come back unchanged.
        if (job.State != RenderState.Failed)
        {
            return await ToResponseAsync(job, cancellationToken);
        }
        // ChangeExtension on "{id}.drp" gives "{id}.manifest.json", which is the manifest name
        // used by SubmitAsync.
        if (!File.Exists(job.ProjectStoragePath) || !File.Exists(Path.ChangeExtension(job.ProjectStoragePath, ".manifest.json")))
        {
            throw new InvalidOperationException("The stored render project is no longer available.");
        }
        // A job that already produced output media cannot run again.
        if (await database.Media.AsNoTracking().AnyAsync(item => item.RenderJobId == job.Id, cancellationToken))
        {
            throw new InvalidOperationException("This render job already has an output.");
        }
        var now = clock.GetUtcNow();
        // Every run field is cleared and AttemptCount resets to 0, so the retried job starts like
        // a fresh submission.
        job.State = RenderState.Queued;
        job.Progress = null;
        job.StartedAt = null;
        job.CompletedAt = null;
        job.NextAttemptAt = null;
        job.Error = null;
        job.AttemptCount = 0;
        database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "RenderJobChanged",
            EntityId = job.Id,
            Version = now.UtcTicks,
            Payload = System.Text.Json.JsonSerializer.Serialize(new { job.Id, submittedByUserId = job.EditorIdSnapshot, State = job.State.ToString(), job.Progress }),
            CreatedAt = now
        });
        await database.SaveChangesAsync(cancellationToken);
        return await ToResponseAsync(job, cancellationToken);
    }

    /// <summary>
    /// Loads the upload sidecar; a missing file or a JSON null both end in an exception.
    /// </summary>
    private async Task<ProjectUploadMetadata> ReadUploadAsync(Guid uploadId, CancellationToken cancellationToken)
    {
        var metadataPath = UploadMetadataPath(uploadId);
        if (!File.Exists(metadataPath)) throw new InvalidOperationException("Project upload was not found.");
        var json = await File.ReadAllTextAsync(metadataPath, cancellationToken);
        return System.Text.Json.JsonSerializer.Deserialize<ProjectUploadMetadata>(json)
               ?? throw new InvalidOperationException("Project upload metadata is invalid.");
    }

    /// <summary>
    /// Removes expired uploads and orphaned projects from the upload folder. The first loop handles
    /// sidecars and their projects; the second handles projects with no sidecar.
    /// </summary>
    private void CleanupExpired(string root)
    {
        foreach (var metadataPath in Directory.EnumerateFiles(root, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(metadataPath);
                var metadata = System.Text.Json.JsonSerializer.Deserialize<ProjectUploadMetadata>(json);
                // Unexpired or null sidecars are left alone.
                if (metadata is null || metadata.ExpiresAt > clock.GetUtcNow()) continue;
                DeleteIfPresent(UploadProjectPath(metadata.UploadId));
                DeleteIfPresent(metadataPath);
            }
            catch
            {
                // A sidecar that cannot be read or parsed is deleted only once its last write is
                // more than a day old; its project is then handled by the second loop.
                var modifiedAt = File.GetLastWriteTimeUtc(metadataPath);
                if (modifiedAt < clock.GetUtcNow().UtcDateTime.AddDays(-1)) DeleteIfPresent(metadataPath);
            }
        }

        foreach (var projectPath in Directory.EnumerateFiles(root, "*.drp"))
        {
            // ChangeExtension turns "{id}.drp" into "{id}.json", so any project that still has a
            // sidecar is skipped.
            if (File.Exists(Path.ChangeExtension(projectPath, ".json"))) continue;
            var modifiedAt = File.GetLastWriteTimeUtc(projectPath);
            // An orphaned project is kept for a day, which covers the short gap in UploadAsync
            // between the rename and the sidecar write.
            if (modifiedAt < clock.GetUtcNow().UtcDateTime.AddDays(-1)) DeleteIfPresent(projectPath);
        }
    }

    /// <summary>
    /// Builds the API view of a job by looking up the output media linked to it, that media's
    /// review, and whether its thumbnail and proxy exist for the current version.
    /// </summary>
    private async Task<RenderJobResponse> ToResponseAsync(RenderJobRecord job, CancellationToken cancellationToken)
    {
        var output = await database.Media.AsNoTracking().SingleOrDefaultAsync(item => item.RenderJobId == job.Id, cancellationToken);
        var review = output is null ? null : await database.Reviews.AsNoTracking().SingleOrDefaultAsync(item => item.EditedMediaId == output.Id, cancellationToken);
        // Thumbnail and proxy links appear only for the output's current version, and the proxy
        // must also be Ready.
        var thumbnailReady = output is not null && await database.Thumbnails.AsNoTracking().AnyAsync(item => item.MediaId == output.Id && item.ProcessingVersion == output.CurrentVersion, cancellationToken);
        var proxyReady = output is not null && await database.Proxies.AsNoTracking().AnyAsync(item => item.MediaId == output.Id && item.ProcessingVersion == output.CurrentVersion && item.State == MediaProcessState.Ready, cancellationToken);
        var outputResponse = output is null ? null : new WorkspaceOutputResponse(
            output.Id,
            output.FileName,
            output.Type.ToString(),
            output.State.ToString(),
            thumbnailReady ? $"/api/media/{output.Id:D}/thumbnail" : null,
            proxyReady ? $"/api/media/{output.Id:D}/proxy" : null);
        var reviewResponse = review is null ? null : new WorkspaceReviewResponse(review.Id, review.CurrentState.ToString(), review.Version);
        var status = DescribeStatus(job);
        // canRetry repeats the conditions RetryAsync checks, so the flag and the action agree.
        var canRetry = job.State == RenderState.Failed
                       && output is null
                       && File.Exists(job.ProjectStoragePath)
                       && File.Exists(Path.ChangeExtension(job.ProjectStoragePath, ".manifest.json"));
        return new RenderJobResponse(job.Id, job.SubmissionId, job.EditorIdSnapshot, job.EditorDisplayNameSnapshot, job.EditorEmailSnapshot, job.OutputName, job.TimelineName, job.State.ToString(), job.Progress, job.AttemptCount, job.CreatedAt, job.StartedAt, job.CompletedAt, job.Error, job.NextAttemptAt, status.Code, status.Title, status.Message, canRetry, ReadSubmissionComment(job.Id), outputResponse, reviewResponse);
    }


    /// <summary>
    /// Turns state and error text into a status code, title and message. Queued jobs may carry a
    /// reason in Error, matched by substring in order with the first match winning. "DaVinci
    /// desktop render agent is offline" hits the render agent case before the DaVinci case.
    /// </summary>
    private static RenderJobStatus DescribeStatus(RenderJobRecord job)
    {
        if (job.State == RenderState.Completed)
        {
            return new RenderJobStatus("Completed", "Render completed", "The rendered output is ready in the Editor workspace.");
        }
        if (job.State == RenderState.Rendering)
        {
            return new RenderJobStatus("Rendering", "Rendering in DaVinci Resolve Studio", "DaVinci Resolve Studio is rendering this timeline now.");
        }
        if (job.State == RenderState.Failed)
        {
            return new RenderJobStatus("Failed", "Render failed", string.IsNullOrWhiteSpace(job.Error) ? "The render stopped because of an unexpected error." : job.Error);
        }

        var message = job.Error?.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            return new RenderJobStatus("Queued", "Waiting in the render queue", "The submission is ready and will start when the render pipeline is available.");
        }

        if (message.Contains("source machine", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("offline", StringComparison.OrdinalIgnoreCase))
        {
            return new RenderJobStatus(
                "WaitingForSource",
                "Source media is offline",
                $"{message} Nexus will check again automatically and start rendering as soon as a matching source is online.");
        }

        if (message.Contains("transfer timed out", StringComparison.OrdinalIgnoreCase))
        {
            return new RenderJobStatus(
                "WaitingForSource",
                "Waiting for source media",
                "The last source transfer timed out. Nexus will retry automatically.");
        }

        if (message.Contains("desktop render agent is offline", StringComparison.OrdinalIgnoreCase))
        {
            return new RenderJobStatus(
                "WaitingForRenderEngine",
                "Coordinator render app is unavailable",
                "Open the Nexus Coordinator app on the render system. This job will resume automatically.");
        }

        if (message.Contains("DaVinci", StringComparison.OrdinalIgnoreCase))
        {
            return new RenderJobStatus(
                "WaitingForRenderEngine",
                "DaVinci Resolve Studio is unavailable",
                $"{message} Nexus will start the job automatically after the render engine becomes ready.");
        }

        // "Retrying after: disk full" gives the message "Last attempt failed: disk full Nexus will
        // retry automatically."
        if (message.StartsWith("Retrying after:", StringComparison.OrdinalIgnoreCase))
        {
            return new RenderJobStatus(
                "AutomaticRetry",
                "Automatic retry scheduled",
                $"Last attempt failed: {message["Retrying after:".Length..].Trim()} Nexus will retry automatically.");
        }

        if (message.Contains("Coordinator restarted", StringComparison.OrdinalIgnoreCase))
        {
            return new RenderJobStatus(
                "AutomaticRetry",
                "Render interrupted",
                "The Coordinator restarted during rendering. Nexus will restart this job automatically.");
        }

        // Any other queued reason is shown verbatim.
        return new RenderJobStatus("Queued", "Waiting to start", message);
    }

    private sealed record RenderJobStatus(string Code, string Title, string Message);

    private static string RequiredText(string? value, int maximum, string name)
    {
        var result = (value ?? string.Empty).Trim();
        if (result.Length == 0 || result.Length > maximum) throw new InvalidOperationException($"{name} is required and must be {maximum} characters or fewer.");
        return result;
    }

    private static string RenderFormat(string? value)
    {
        var result = RequiredText(value, 32, "Render format").ToLowerInvariant();
        // The value is lowercased first, so "MP4" is accepted and stored as "mp4".
        if (result is not "mp4" and not "mkv" and not "mov" and not "mxf" and not "mxf_op1a") throw new InvalidOperationException("The selected DaVinci video format is not supported by Nexus.");
        return result;
    }

    private static string? OptionalText(string? value, int maximum, string name)
    {
        var result = (value ?? string.Empty).Trim();
        if (result.Length == 0) return null;
        if (result.Length > maximum) throw new InvalidOperationException($"{name} must be {maximum} characters or fewer.");
        return result;
    }

    /// <summary>
    /// Read from disk on every response; jobs submitted without a comment have no file and get
    /// null.
    /// </summary>
    private string? ReadSubmissionComment(Guid jobId)
    {
        var path = Path.Combine(StorageRoot(), "RenderProjects", $"{jobId:D}.comment.txt");
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    private static string NormalizeChecksum(string? value)
    {
        var result = (value ?? string.Empty).Trim().ToLowerInvariant();
        // SHA-256 is 32 bytes, which is 64 hex characters; the result is always lowercase.
        if (result.Length != 64 || result.Any(character => !Uri.IsHexDigit(character))) throw new InvalidOperationException("A valid SHA-256 checksum is required.");
        return result;
    }

    /// <summary>
    /// Negative or zero values parse here and are rejected by the range check in UploadAsync.
    /// </summary>
    private static long ReadLength(string? value) => long.TryParse(value, out var length) ? length : throw new InvalidOperationException("Project length is required.");

    private static string ProjectFileName(string? value)
    {
        // GetFileName drops any directory part, so "projects/Edit.drp" becomes "Edit.drp" and then
        // must keep a .drp extension.
        var result = Path.GetFileName((value ?? string.Empty).Trim());
        if (result.Length is 0 or > 180 || !Path.GetExtension(result).Equals(".drp", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A DaVinci project file is required.");
        return result;
    }

    private string UploadRoot() => Path.Combine(StorageRoot(), "Temp", "RenderProjects");
    private string UploadProjectPath(Guid uploadId) => Path.Combine(UploadRoot(), $"{uploadId:D}.drp");
    private string UploadMetadataPath(Guid uploadId) => Path.Combine(UploadRoot(), $"{uploadId:D}.json");
    /// <summary>
    /// Environment variables in the configured root are expanded, and a relative result is resolved
    /// against the current directory.
    /// </summary>
    private string StorageRoot() => Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.StorageRoot));
    private static void DeleteIfPresent(string path) { if (File.Exists(path)) File.Delete(path); }
    /// <summary>
    /// The sidecar written by UploadAsync and read by SubmitAsync and CleanupExpired; Checksum
    /// holds lowercase hex.
    /// </summary>
    private sealed record ProjectUploadMetadata(Guid UploadId, Guid OwnerId, string FileName, long Length, string Checksum, DateTimeOffset ExpiresAt);
}
