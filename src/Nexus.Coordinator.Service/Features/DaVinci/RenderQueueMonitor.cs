/*
 * Runs queued DaVinci render jobs one at a time as a hosted background loop, and turns each
 * finished render into a catalogued edited video. On start it clears the render temp folder and
 * puts jobs left in Rendering back in the queue. Each poll picks the oldest due Queued job and
 * checks that the engine is available. It marks the job Rendering and registers it for
 * cancellation, then reads the source manifest and leases the originals into a per-job work
 * folder. It runs the renderer while forwarding progress, then moves the output, thumbnail and
 * proxy into storage and adds the media, review and outbox rows. Failures either requeue the job
 * with a delay or mark it Failed, and every job state change written here also adds a
 * RenderJobChanged outbox row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Media;
using Nexus.Coordinator.Service.Options;
using Nexus.Contracts.DaVinci;
using System.Text.Json;
using Nexus.FileTransfer;
using Nexus.MediaProcessing;
using Nexus.Render;
using Microsoft.Extensions.Logging;

namespace Nexus.Coordinator.Service.Features.DaVinci
{
    public sealed partial class RenderQueueMonitor : BackgroundService
    {
        /// <summary>
        /// Web defaults read the manifest with camelCase names and case-insensitive property
        /// matching.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly IServiceScopeFactory _scopes;
        private readonly IRenderService _renderer;
        private readonly RenderCancellationRegistry _cancellations;
        private readonly CoordinatorOptions _options;
        private readonly ProcessingFailureJournal _failures;
        private readonly TimeProvider _clock;
        private readonly ILogger<RenderQueueMonitor> _logger;
        /// <summary>
        /// AttemptCount is raised on every start, including starts that end in a waiting requeue or
        /// a cancellation, so those runs also count toward this limit.
        /// </summary>
        private const int MaximumAutomaticRenderAttempts = 3;

        public RenderQueueMonitor(
            IServiceScopeFactory scopes,
            IRenderService renderer,
            RenderCancellationRegistry cancellations,
            CoordinatorOptions options,
            ProcessingFailureJournal failures,
            TimeProvider clock,
            ILogger<RenderQueueMonitor> logger)
        {
            _scopes = scopes;
            _renderer = renderer;
            _cancellations = cancellations;
            _options = options;
            _failures = failures;
            _clock = clock;
            _logger = logger;
        }

        /// <summary>
        /// Lets only one job run at a time, because each iteration awaits the whole render before
        /// polling again.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Runs before the first poll, so jobs left Rendering by a previous process are queued
            // again and their stale work folders are gone before any new work folder is made.
            await RecoverAsync(stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // True means a job was handled, so the loop polls again at once; otherwise it
                    // waits a second.
                    if (!await ProcessNextAsync(stoppingToken))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception error)
                {
                    // The failure is not tied to a job, so the journal gets an empty id and zero
                    // in place of job details.
                    await _failures.RecordAsync("RenderScheduler", Guid.Empty, null, 0, error.Message, error);
                    _logger.LogError(error, "The render queue iteration failed.");
                    await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
                }
            }
        }

        /// <summary>
        /// Takes the oldest queued job whose retry time has come, fetches its originals, hands it
        /// to the renderer and stores the output. Returns false when no job was started.
        /// </summary>
        private async Task<bool> ProcessNextAsync(CancellationToken stoppingToken)
        {
            // Declared outside the first scope so the chosen job and its cancellation registration
            // outlive that DbContext.
            RenderJobRecord job;
            RenderCancellationRegistry.RenderCancellationRegistration registration;
            await using (var scope = _scopes.CreateAsyncScope())
            {
                var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
                var now = _clock.GetUtcNow();
                // SQLite cannot order or compare DateTimeOffset columns, so the queued jobs are
                // filtered and ordered in memory.
                var queued = await database.RenderJobs.Where(item => item.State == RenderState.Queued)
                    .ToListAsync(stoppingToken);
                // A null NextAttemptAt means the job is due now; among due jobs the one with the
                // earliest CreatedAt wins.
                var next = queued.Where(item => item.NextAttemptAt is null || item.NextAttemptAt <= now)
                    .OrderBy(item => item.CreatedAt).FirstOrDefault();
                if (next is null)
                {
                    return false;
                }
                // The engine is checked before any original is fetched. While it is unavailable the
                // job stays queued with the reason, written once rather than on every poll.
                var availability = await _renderer.GetAvailabilityAsync(stoppingToken);
                if (!availability.IsAvailable)
                {
                    var reason = availability.Reason ?? "DaVinci Resolve is unavailable.";
                    if (next.Error != reason)
                    {
                        // A null delay keeps the job due, so the engine is checked again on the
                        // next poll after the one-second sleep.
                        await RequeueAsync(next.Id, reason, null, stoppingToken);
                    }
                    return false;
                }
                job = next;
                // The run's fields are reset here, and the outbox payload built on the next line
                // is serialized now with State Rendering and Progress null.
                job.State = RenderState.Rendering;
                job.AttemptCount++;
                job.Progress = null;
                job.StartedAt = now;
                job.CompletedAt = null;
                job.NextAttemptAt = null;
                job.Error = null;
                AddRenderUpdate(database, job, now);
                // Registered before the job shows as Rendering, so a cancel request always finds
                // the run to signal. Stopping the service cancels the token too.
                registration = _cancellations.Begin(job.Id, stoppingToken);
                try
                {
                    await database.SaveChangesAsync(stoppingToken);
                }
                catch
                {
                    // Without this, the registry would keep an entry for a job that is still
                    // Queued in the database.
                    registration.Dispose();
                    throw;
                }
            }

            // The work folder is DataRoot/temp/renders/{job id}, which RecoverAsync clears as a
            // whole on start.
            var workRoot = WorkRoot(job.Id);
            var leases = new List<OriginalFileLease>();
            // The registration is disposed only after the finally block below has cleaned up
            // leases and the work folder.
            using (registration)
            {
                try
                {
                    // Removes anything an earlier attempt of the same job left in its work folder.
                    RecreateDirectory(workRoot);
                    var sources = new List<(RenderMediaReference Reference, string FileName, long Length)>();
                    await using (var scope = _scopes.CreateAsyncScope())
                    {
                        var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
                        foreach (var reference in await ReadManifestAsync(job, registration.Token))
                        {
                            var media = await database.Media.AsNoTracking()
                                .SingleOrDefaultAsync(item => item.Id == reference.MediaId, registration.Token)
                                ?? throw new InvalidOperationException("A render source Media no longer exists.");
                            // SingleOrDefaultAsync on a long yields 0 when no matching version row
                            // exists, so that source adds nothing to the space estimate.
                            var length = await database.MediaVersions.AsNoTracking()
                                .Where(item => item.MediaId == reference.MediaId && item.Version == reference.ProcessingVersion)
                                .Select(item => item.SourceFileSize).SingleOrDefaultAsync(registration.Token);
                            sources.Add((reference, media.FileName, length));
                        }
                        // The fetched originals and the rendered output each need room on the temp
                        // drive.
                        RequireFreeSpace(workRoot, sources.Sum(item => item.Length) * 2);
                        var transfers = scope.ServiceProvider.GetRequiredService<OriginalFileTransferService>();
                        foreach (var source in sources)
                        {
                            // Leases are added in source order, so leases[index] below matches the
                            // source at the same index; leases taken before a failure are still
                            // cleaned up in finally.
                            leases.Add(await transfers.AcquireAsync(source.Reference.MediaId, source.Reference.ProcessingVersion,
                                    source.Reference.SourceChecksum, source.FileName, registration.Token)
                                ?? throw new InvalidOperationException("A render source Original is unavailable."));
                        }
                    }
                    var extension = RenderExtension(job.RenderFormat);
                    // The output name goes in without its extension, and the extension is passed
                    // separately.
                    var request = new RenderRequest(job.ProjectStoragePath, job.TimelineName, job.TimelineUniqueId,
                        Path.GetFileNameWithoutExtension(OutputFileName(job.OutputName, extension)), job.RenderFormat,
                        job.RenderCodec, extension, workRoot,
                        sources.Select((source, index) => new RenderSource(source.Reference.ProjectMediaReference, leases[index].Path)).ToList());
                    var progress = new RenderProgressValue();
                    // The render is started without awaiting so the loop below can poll progress
                    // while it runs.
                    var rendering = _renderer.RenderAsync(request, progress, registration.Token);
                    // Progress is passed on about once a second while the render runs.
                    while (!rendering.IsCompleted)
                    {
                        // WhenAny does not throw, so a failed render is surfaced by the await of
                        // rendering after the loop.
                        await Task.WhenAny(rendering, Task.Delay(TimeSpan.FromSeconds(1), registration.Token));
                        // TryRead yields a value only when a new, higher percentage arrived since
                        // the last read.
                        if (progress.TryRead(out var percent))
                        {
                            await UpdateProgressAsync(job.Id, percent, registration.Token);
                        }
                    }
                    var result = await rendering;
                    // CompleteAsync gets the registration token, so a cancel during finishing
                    // lands in the cancelled branch below.
                    await CompleteAsync(job.Id, result.OutputFilePath, workRoot, registration.Token);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // The job stays Rendering; RecoverAsync queues it again on the next start.
                    throw;
                }
                catch (Exception) when (registration.Token.IsCancellationRequested)
                {
                    // The submission service has already stored the cancelled job as Failed.
                    _logger.LogInformation("Render job {JobId} was cancelled.", job.Id);
                }
                catch (InvalidOperationException error) when (WaitingCondition(error))
                {
                    // An offline source machine, agent or Resolve is not the job's fault: it waits
                    // and is tried again shortly.
                    await RequeueAsync(job.Id, SafeError(error), TimeSpan.FromSeconds(15), CancellationToken.None);
                }
                catch (Exception error)
                {
                    // By the time this branch runs, the stop and cancel filters above did not
                    // match, so this is an ordinary failure of this attempt.
                    _logger.LogWarning(error, "Render job {JobId} attempt {Attempt} failed.", job.Id, job.AttemptCount);
                    // For example, attempt 1 failing requeues after 15 s, attempt 2 after 30 s,
                    // and attempt 3 marks the job Failed.
                    if (job.AttemptCount >= MaximumAutomaticRenderAttempts)
                    {
                        await FailAsync(job.Id, SafeError(error), CancellationToken.None);
                    }
                    else
                    {
                        await RequeueAsync(job.Id, "Retrying after: " + SafeError(error), RetryDelay(job.AttemptCount), CancellationToken.None);
                    }
                }
                finally
                {
                    // Runs for every outcome, including service stop, so leased originals and the
                    // work folder never outlive the run.
                    foreach (var lease in leases)
                    {
                        await lease.CleanupAsync();
                    }
                    DeleteDirectory(workRoot);
                }
            }
            return true;
        }

        /// <summary>
        /// The job, workspace and the single settings row must exist, since SingleAsync throws
        /// otherwise. Thumbnail and proxy are built inside the work folder first, and only then
        /// moved into place.
        /// </summary>
        private async Task CompleteAsync(Guid jobId, string renderedPath, string workRoot, CancellationToken cancellationToken)
        {
            await using var scope = _scopes.CreateAsyncScope();
            var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
            var metadataReader = scope.ServiceProvider.GetRequiredService<IMetadataReader>();
            var thumbnailGenerator = scope.ServiceProvider.GetRequiredService<IThumbnailGenerator>();
            var proxyGenerator = scope.ServiceProvider.GetRequiredService<IProxyGenerator>();
            var job = await database.RenderJobs.SingleAsync(item => item.Id == jobId, cancellationToken);
            var workspace = await database.Workspaces.SingleAsync(item => item.Id == job.WorkspaceId, cancellationToken);
            var proxyResolution = await database.Settings.AsNoTracking().Select(item => item.ProxyResolution)
                .SingleAsync(cancellationToken);
            var metadata = await metadataReader.ReadAsync(renderedPath, MediaFileType.Video, cancellationToken);
            var preparedThumbnail = Path.Combine(workRoot, "output-thumbnail.jpg");
            var preparedProxy = Path.Combine(workRoot, "output-proxy.mp4");
            await thumbnailGenerator.CreateAsync(renderedPath, preparedThumbnail, MediaFileType.Video, metadata, cancellationToken);
            await proxyGenerator.CreateAsync(renderedPath, preparedProxy, MediaFileType.Video, metadata, proxyResolution, cancellationToken);
            var mediaId = Guid.NewGuid();
            // Picks a free name in the workspace folder so an existing file is never overwritten.
            var outputName = AvailableOutputName(workspace.StoragePath,
                OutputFileName(job.OutputName, RenderExtension(job.RenderFormat)));
            var finalOutput = Path.Combine(workspace.StoragePath, outputName);
            // The thumbnail and proxy paths are keyed by the new media id and version 1, and the
            // proxy file name includes the proxy resolution value.
            var finalThumbnail = Path.Combine(StorageRoot(), "Thumbnails", mediaId.ToString("D"), "1.jpg");
            var finalProxy = Path.Combine(StorageRoot(), "Proxies", mediaId.ToString("D"), "1-" + proxyResolution + ".mp4");
            Directory.CreateDirectory(workspace.StoragePath);
            Directory.CreateDirectory(Path.GetDirectoryName(finalThumbnail)!);
            Directory.CreateDirectory(Path.GetDirectoryName(finalProxy)!);
            // The files are moved before the rows are written; the catch below deletes them if
            // checksums or the save fail, so no moved file is left without its records.
            File.Move(renderedPath, finalOutput);
            File.Move(preparedThumbnail, finalThumbnail);
            File.Move(preparedProxy, finalProxy);
            try
            {
                var now = _clock.GetUtcNow();
                var outputChecksum = await FileChecksum.ReadSha256Async(finalOutput, cancellationToken);
                var thumbnailChecksum = await FileChecksum.ReadSha256Async(finalThumbnail, cancellationToken);
                var proxyChecksum = await FileChecksum.ReadSha256Async(finalProxy, cancellationToken);
                // Each render yields a new edited media item with a Pending review at version 1.
                var review = new ReviewRecord { Id = Guid.NewGuid(), EditedMediaId = mediaId, CurrentState = ReviewState.Pending, Version = 1, CreatedAt = now, UpdatedAt = now };
                database.Media.Add(new MediaRecord
                {
                    Id = mediaId, Kind = MediaKind.Edited, Type = MediaType.Video, State = MediaCatalogState.Ready,
                    WorkspaceId = workspace.Id, RenderJobId = job.Id, FileName = outputName, ContentChecksum = outputChecksum,
                    CurrentVersion = 1, CreatedAt = now
                });
                // FileInfo reads the moved file, so size and modified time describe the stored
                // output.
                database.MediaVersions.Add(new MediaVersionRecord { MediaId = mediaId, Version = 1,
                    SourceChecksum = outputChecksum, SourceFileSize = new FileInfo(finalOutput).Length,
                    SourceModifiedAt = new FileInfo(finalOutput).LastWriteTimeUtc, CreatedAt = now });
                database.MediaMetadata.Add(new MediaMetadataRecord { MediaId = mediaId, ProcessingVersion = 1,
                    FileSizeBytes = metadata.FileSizeBytes, Format = metadata.Format, VideoCodec = metadata.VideoCodec,
                    AudioCodec = metadata.AudioCodec, DurationSeconds = metadata.DurationSeconds, Width = metadata.Width, Height = metadata.Height,
                    FrameRate = metadata.FrameRate });
                database.Thumbnails.Add(new ThumbnailRecord { Id = Guid.NewGuid(), MediaId = mediaId, ProcessingVersion = 1,
                    StoragePath = finalThumbnail, Length = new FileInfo(finalThumbnail).Length,
                    Checksum = thumbnailChecksum, CreatedAt = now });
                database.Proxies.Add(new ProxyRecord { Id = Guid.NewGuid(), MediaId = mediaId, ProcessingVersion = 1,
                    State = MediaProcessState.Ready, Resolution = proxyResolution, StoragePath = finalProxy,
                    Length = new FileInfo(finalProxy).Length, Checksum = proxyChecksum, CreatedAt = now, CompletedAt = now });
                database.Reviews.Add(review);
                // A non-empty comment file for this job becomes review comment number 1,
                // attributed to the editor snapshot stored on the job.
                var submissionComment = SubmissionComment(job.Id);
                if (submissionComment is not null)
                {
                    database.ReviewComments.Add(new ReviewCommentRecord
                    {
                        Id = Guid.NewGuid(),
                        ReviewId = review.Id,
                        AuthorIdSnapshot = job.EditorIdSnapshot,
                        AuthorDisplayNameSnapshot = job.EditorDisplayNameSnapshot,
                        AuthorEmailSnapshot = job.EditorEmailSnapshot,
                        AuthorRoleSnapshot = AccountRole.Editor,
                        Body = submissionComment,
                        Sequence = 1,
                        CreatedAt = now
                    });
                }
                job.State = RenderState.Completed;
                // This is the only place progress reaches 100, because UpdateProgressAsync caps at
                // 99.9.
                job.Progress = 100;
                job.CompletedAt = now;
                job.Error = null;
                AddRenderUpdate(database, job, now);
                database.FrontendOutbox.Add(new FrontendOutboxRecord { Type = "MediaChanged", EntityId = mediaId, Version = 1,
                    Payload = JsonSerializer.Serialize(new { id = mediaId }), CreatedAt = now });
                database.FrontendOutbox.Add(new FrontendOutboxRecord { Type = "ReviewChanged", EntityId = review.Id, Version = review.Version,
                    Payload = JsonSerializer.Serialize(new { review.Id, EditedMediaId = mediaId, workspaceOutputId = mediaId, ActorId = default(Guid?), Action = "Created", ToState = review.CurrentState.ToString() }), CreatedAt = now });
                // One SaveChanges writes the job change, the catalogue rows and the outbox rows
                // together.
                await database.SaveChangesAsync(cancellationToken);
            }
            catch
            {
                DeleteFile(finalOutput);
                DeleteFile(finalThumbnail);
                DeleteFile(finalProxy);
                throw;
            }
        }

        /// <summary>
        /// Skips a job that is no longer Rendering, such as one cancelled meanwhile, and only ever
        /// moves progress forward.
        /// </summary>
        private async Task UpdateProgressAsync(Guid jobId, double percent, CancellationToken cancellationToken)
        {
            await using var scope = _scopes.CreateAsyncScope();
            var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
            var job = await database.RenderJobs.SingleOrDefaultAsync(
                item => item.Id == jobId && item.State == RenderState.Rendering, cancellationToken);
            if (job is null)
            {
                return;
            }
            // For example, 42.37 becomes 42.4, and 100 becomes 99.9; if 42.4 is already stored, a
            // new 42.41 rounds to 42.4 and is skipped.
            var rounded = Math.Clamp(Math.Round(percent, 1), 0, 99.9);
            if (job.Progress is not null && rounded <= job.Progress.Value)
            {
                return;
            }
            job.Progress = rounded;
            var now = _clock.GetUtcNow();
            AddRenderUpdate(database, job, now);
            await database.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Leaves missing or already Completed jobs untouched.
        /// </summary>
        private async Task FailAsync(Guid jobId, string error, CancellationToken cancellationToken)
        {
            await using var scope = _scopes.CreateAsyncScope();
            var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
            var job = await database.RenderJobs.SingleOrDefaultAsync(item => item.Id == jobId, cancellationToken);
            if (job is null || job.State == RenderState.Completed)
            {
                return;
            }
            var now = _clock.GetUtcNow();
            job.State = RenderState.Failed;
            job.Error = error;
            job.CompletedAt = now;
            AddRenderUpdate(database, job, now);
            await database.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Returns a job to Queued with a reason; a Completed or missing job is left as it is, and
        /// AttemptCount is kept.
        /// </summary>
        private async Task RequeueAsync(Guid jobId, string waitingReason, TimeSpan? delay,
            CancellationToken cancellationToken)
        {
            await using var scope = _scopes.CreateAsyncScope();
            var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
            var job = await database.RenderJobs.SingleOrDefaultAsync(item => item.Id == jobId, cancellationToken);
            if (job is null || job.State == RenderState.Completed)
            {
                return;
            }
            var now = _clock.GetUtcNow();
            job.State = RenderState.Queued;
            job.Progress = null;
            job.StartedAt = null;
            job.CompletedAt = null;
            // For example, a 15-second delay stores now plus 15 s, and the poll filter skips the
            // job until then.
            job.NextAttemptAt = delay is null ? null : now + delay.Value;
            // A blank reason is stored as null.
            job.Error = string.IsNullOrWhiteSpace(waitingReason) ? null : waitingReason;
            AddRenderUpdate(database, job, now);
            await database.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Interrupted jobs become due at once with an explanatory message, and their AttemptCount
        /// is kept.
        /// </summary>
        private async Task RecoverAsync(CancellationToken cancellationToken)
        {
            DeleteDirectory(RenderTempRoot());
            await using var scope = _scopes.CreateAsyncScope();
            var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
            var interrupted = await database.RenderJobs.Where(item => item.State == RenderState.Rendering)
                .ToListAsync(cancellationToken);
            foreach (var job in interrupted)
            {
                job.State = RenderState.Queued;
                job.Progress = null;
                job.StartedAt = null;
                job.CompletedAt = null;
                job.NextAttemptAt = null;
                job.Error = "Rendering was interrupted when the Coordinator restarted. Restarting automatically.";
                AddRenderUpdate(database, job, _clock.GetUtcNow());
            }
            // Saves only when something changed.
            if (interrupted.Count > 0)
            {
                await database.SaveChangesAsync(cancellationToken);
            }
        }

        private async Task<IReadOnlyList<RenderMediaReference>> ReadManifestAsync(RenderJobRecord job, CancellationToken cancellationToken)
        {
            // For example, a project at /p/edit.drp has its manifest at /p/edit.manifest.json.
            var manifestPath = Path.ChangeExtension(job.ProjectStoragePath, ".manifest.json");
            if (!File.Exists(manifestPath))
            {
                throw new InvalidOperationException("The render source manifest is missing.");
            }
            await using var stream = File.OpenRead(manifestPath);
            // JSON null throws; an empty array gives a job with no sources.
            return await JsonSerializer.DeserializeAsync<List<RenderMediaReference>>(stream, Json, cancellationToken)
                ?? throw new InvalidOperationException("The render source manifest is invalid.");
        }

        /// <summary>
        /// Version uses the timestamp's UTC ticks so later updates for a job carry higher versions.
        /// The payload is serialized with default options, so Id, State and Progress keep their
        /// written casing.
        /// </summary>
        private void AddRenderUpdate(CoordinatorDbContext database, RenderJobRecord job, DateTimeOffset now)
        {
            database.FrontendOutbox.Add(new FrontendOutboxRecord { Type = "RenderJobChanged", EntityId = job.Id, Version = now.UtcTicks,
                Payload = JsonSerializer.Serialize(new { job.Id, submittedByUserId = job.EditorIdSnapshot, State = job.State.ToString(), job.Progress }), CreatedAt = now });
        }

        /// <summary>
        /// Returns the trimmed text of the job's comment file under RenderProjects, or null when
        /// the file is missing or blank.
        /// </summary>
        private string? SubmissionComment(Guid jobId)
        {
            var commentPath = Path.Combine(StorageRoot(), "RenderProjects", jobId.ToString("D") + ".comment.txt");
            if (!File.Exists(commentPath))
            {
                return null;
            }
            var comment = File.ReadAllText(commentPath).Trim();
            return comment.Length == 0 ? null : comment;
        }

        private string StorageRoot()
        {
            // Environment variables are expanded first, and a relative root resolves against the
            // process's current directory.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(_options.StorageRoot));
        }

        /// <summary>
        /// Gives 15 s times 2 to the power of (attemptCount minus 1), with the exponent clamped to
        /// 0–5 and the result capped at 300 s. Attempt 1 gives 15 s, 2 gives 30 s, 5 gives 240 s,
        /// and 6 gives 480 s, capped to 300 s.
        /// </summary>
        private static TimeSpan RetryDelay(int attemptCount)
        {
            return TimeSpan.FromSeconds(
                Math.Min(300, 15 * Math.Pow(2, Math.Clamp(attemptCount - 1, 0, 5))));
        }

        private string RenderTempRoot()
        {
            return Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(_options.DataRoot)), "temp", "renders");
        }

        private string WorkRoot(Guid jobId)
        {
            return Path.Combine(RenderTempRoot(), jobId.ToString("D"));
        }

        /// <summary>
        /// Replaces invalid file-name characters with '_', trims spaces and dots from both ends,
        /// and falls back to "Nexus Render" when nothing is left. For example, "cut/v2." becomes
        /// "cut_v2".
        /// </summary>
        private static string SafeOutputName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(value.Trim().Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim(' ', '.');
            return string.IsNullOrWhiteSpace(safe) ? "Nexus Render" : safe;
        }

        /// <summary>
        /// Drops a known video extension before adding the rendered one, so "Final.mov" in mp4
        /// becomes "Final.mp4"; other extensions stay, so "Final.v1" becomes "Final.v1.mp4".
        /// </summary>
        private static string OutputFileName(string name, string extension)
        {
            var safe = SafeOutputName(name);
            if (Path.GetExtension(safe).ToLowerInvariant() is ".mp4" or ".mkv" or ".mov" or ".mxf")
            {
                safe = Path.GetFileNameWithoutExtension(safe);
            }
            return safe + extension;
        }

        private static string RenderExtension(string format)
        {
            // Matching ignores case, so "MXF_OP1A" maps to .mxf. An unknown format throws a
            // message that WaitingCondition does not match, so it counts as a failed attempt.
            return format.ToLowerInvariant() switch
            {
                "mp4" => ".mp4",
                "mkv" => ".mkv",
                "mov" => ".mov",
                "mxf" or "mxf_op1a" => ".mxf",
                _ => throw new InvalidOperationException("The selected DaVinci video format is not supported by Nexus.")
            };
        }

        /// <summary>
        /// If Final.mp4 and "Final (2).mp4" both exist, the result is "Final (3).mp4".
        /// </summary>
        private static string AvailableOutputName(string root, string requested)
        {
            var baseName = Path.GetFileNameWithoutExtension(requested);
            var extension = Path.GetExtension(requested);
            var candidate = requested;
            var number = 2;
            while (File.Exists(Path.Combine(root, candidate)))
            {
                candidate = $"{baseName} ({number++}){extension}";
            }
            return candidate;
        }

        private static void RequireFreeSpace(string path, long requiredBytes)
        {
            // The check is made against the drive that holds the path's root.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new InvalidOperationException("The render storage path is invalid.");
            }
            if (new DriveInfo(root).AvailableFreeSpace < requiredBytes)
            {
                throw new InvalidOperationException("There is not enough free storage for this render.");
            }
        }

        private static void RecreateDirectory(string path)
        {
            DeleteDirectory(path);
            Directory.CreateDirectory(path);
        }

        private static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        private static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static string SafeError(Exception error)
        {
            // IO and access errors get a fixed message; any other message is kept but cut to 1000
            // characters.
            var value = error is IOException or UnauthorizedAccessException
                ? "A render file could not be read or written." : error.Message;
            return value.Length <= 1000 ? value : value[..1000];
        }

        /// <summary>
        /// Passes progress between the renderer's Report calls and the monitor loop under a lock,
        /// and holds only the latest unread value.
        /// </summary>
        private sealed class RenderProgressValue : IProgress<RenderProgress>
        {
            private readonly object gate = new();
            private double? value;
            private double last = -1;

            public void Report(RenderProgress progress)
            {
                // Reports without a percentage are ignored.
                if (progress.Percent is null)
                {
                    return;
                }
                lock (gate)
                {
                    var percent = Math.Clamp(progress.Percent.Value, 0, 100);
                    // The last value is never reset, so it is the highest accepted so far; for
                    // example, reports 10, 8 and 12 leave 12 to read.
                    if (percent <= last)
                    {
                        return;
                    }
                    last = percent;
                    value = percent;
                }
            }

            public bool TryRead(out double percent)
            {
                lock (gate)
                {
                    if (value is null)
                    {
                        percent = 0;
                        return false;
                    }
                    percent = value.Value;
                    // Clearing the value on read means the same percentage is not forwarded twice.
                    value = null;
                    return true;
                }
            }
        }

        /// <summary>
        /// Classifies by message text alone; "source machine" must appear together with "offline",
        /// while each other phrase matches on its own.
        /// </summary>
        private static bool WaitingCondition(InvalidOperationException error) =>
            error.Message.Contains("source machine", StringComparison.OrdinalIgnoreCase)
            && error.Message.Contains("offline", StringComparison.OrdinalIgnoreCase)
            || error.Message.Contains("desktop render agent is offline", StringComparison.OrdinalIgnoreCase)
            || error.Message.Contains("DaVinci Resolve Studio is not installed", StringComparison.OrdinalIgnoreCase)
            || error.Message.Contains("DaVinci Resolve Studio scripting", StringComparison.OrdinalIgnoreCase)
            || error.Message.Contains("DaVinci Resolve is unavailable", StringComparison.OrdinalIgnoreCase)
            || error.Message.Contains("Studio is required", StringComparison.OrdinalIgnoreCase)
            || error.Message.Contains("transfer timed out", StringComparison.OrdinalIgnoreCase);
    }
}
