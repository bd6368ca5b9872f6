/*
 * Stores proxy files for media and keeps the proxy, operation and shared folder records in step
 * with them. A worker calls BeginAsync, then WriteAsync, then CompleteAsync: begin records a
 * transfer for the operation, write puts the bytes in a temporary file, and complete checks length
 * and SHA-256 before committing. CommitLocalAsync commits a file that is already on the
 * coordinator without a transfer. FailAsync and RemoveAsync also queue a MediaChanged outbox row
 * and then recompute the owning folder's proxy state. Every path shares one CoordinatorDbContext,
 * so pending rows from one step are flushed by the next SaveChangesAsync.
 */
namespace Nexus.Coordinator.Service.Features.Media;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.SharedFolders;
using Nexus.Coordinator.Service.Options;
using Nexus.FileTransfer;
using Nexus.MediaProcessing;

public sealed class ProxyIngestionService
{
    /// <summary>
    /// Shared by every method; outbox rows and record changes stay pending until the next
    /// SaveChangesAsync on this context.
    /// </summary>
    private readonly CoordinatorDbContext database;
    private readonly CoordinatorOptions options;
    private readonly AiIngestionService ai;
    private readonly ProcessingFailureJournal failures;
    private readonly ILogger<ProxyIngestionService> logger;
    /// <summary>
    /// Supplies every CreatedAt and CompletedAt timestamp.
    /// </summary>
    private readonly TimeProvider clock;

    public ProxyIngestionService(
        CoordinatorDbContext database,
        CoordinatorOptions options,
        AiIngestionService ai,
        ProcessingFailureJournal failures,
        ILogger<ProxyIngestionService> logger,
        TimeProvider clock)
    {
        this.database = database;
        this.options = options;
        this.ai = ai;
        this.failures = failures;
        this.logger = logger;
        this.clock = clock;
    }

    /// <summary>
    /// The outbox row is saved first, and the folder refresh then saves again on its own.
    /// RefreshFolderAsync uses SingleAsync, so a mediaId with no Media row throws after the outbox
    /// row is already saved.
    /// </summary>
    public async Task PublishChangeAsync(Guid mediaId, int version, CancellationToken cancellationToken)
    {
        AddMediaChanged(mediaId, version);
        await this.database.SaveChangesAsync(cancellationToken);
        await this.RefreshFolderAsync(mediaId, cancellationToken);
    }

    /// <summary>
    /// Retries are idempotent. If a matching Ready proxy already exists, no upload is needed. If a
    /// transfer exists for the operation, its Id is returned again, provided length and checksum
    /// agree.
    /// </summary>
    public async Task<BeginProxyUploadResponse> BeginAsync(
        Guid workerId,
        BeginProxyUploadRequest request,
        CancellationToken cancellationToken)
    {
        Validate(request);
        await this.RequireOperationAsync(workerId, request, cancellationToken);

        var existing = await this.ExistingConfirmationAsync(request, cancellationToken);
        if (existing is not null)
        {
            // An empty upload id together with a confirmation tells the caller the proxy is
            // already committed and nothing needs to be sent.
            return new BeginProxyUploadResponse(Guid.Empty, existing);
        }

        // There is at most one transfer per operation, so a retried begin reuses the same row and
        // temporary path.
        var transfer = await this.database.FileTransfers.SingleOrDefaultAsync(
            item => item.OperationId == request.OperationId,
            cancellationToken);
        if (transfer is null)
        {
            transfer = new FileTransferRecord
            {
                Id = Guid.NewGuid(),
                OperationId = request.OperationId,
                MediaId = request.MediaId,
                WorkerId = workerId,
                ProcessingVersion = request.ProcessingVersion,
                Type = FileTransferType.Proxy,
                State = FileTransferState.Pending,
                ExpectedLength = request.Length,
                ExpectedChecksum = request.Checksum,
                TemporaryPath = this.TransferPath(request.OperationId),
                RequestJson = JsonSerializer.Serialize(request),
                CreatedAt = this.clock.GetUtcNow()
            };
            this.database.FileTransfers.Add(transfer);
            // Saved at once so the returned Id can be found by WriteAsync and CompleteAsync in
            // later requests.
            await this.database.SaveChangesAsync(cancellationToken);
        }
        else if (transfer.ExpectedLength != request.Length ||
            transfer.ExpectedChecksum != request.Checksum)
        {
            throw new InvalidOperationException("Proxy upload conflicts with the existing operation.");
        }

        return new BeginProxyUploadResponse(transfer.Id, null);
    }

    /// <summary>
    /// FileMode.Create truncates the temporary file, so each call rewrites the whole proxy from
    /// byte zero rather than appending.
    /// </summary>
    public async Task WriteAsync(Guid workerId, Guid uploadId, Stream content, CancellationToken cancellationToken)
    {
        var transfer = await this.FindTransferAsync(workerId, uploadId, cancellationToken);
        Directory.CreateDirectory(Path.GetDirectoryName(transfer.TemporaryPath)!);
        await using var output = new FileStream(
            transfer.TemporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            FileOptions.Asynchronous);
        await content.CopyToAsync(output, cancellationToken);
        // The check runs after the full copy. A file shorter than declared passes here and is
        // rejected by the length check in CompleteAsync.
        if (output.Length > transfer.ExpectedLength)
        {
            throw new InvalidOperationException("Proxy is larger than declared.");
        }

        // State stays unchanged if the size check throws, because SaveChangesAsync is reached only
        // after it.
        transfer.ReceivedLength = output.Length;
        transfer.State = FileTransferState.Transferring;
        await this.database.SaveChangesAsync(cancellationToken);
    }

    public async Task<ProxyCommitConfirmation> CompleteAsync(
        Guid workerId,
        Guid uploadId,
        CancellationToken cancellationToken)
    {
        var transfer = await this.FindTransferAsync(workerId, uploadId, cancellationToken);
        // The commit uses the request stored at begin, so the length, checksum and resolution
        // checked now are the ones the transfer was created with.
        var request = JsonSerializer.Deserialize<BeginProxyUploadRequest>(transfer.RequestJson)!;
        await ValidateFileAsync(transfer.TemporaryPath, request, cancellationToken);
        // preserveSource is false, so the temporary file is moved into place rather than copied.
        return await this.CommitAsync(request, transfer.TemporaryPath, transfer, false, cancellationToken);
    }

    /// <summary>
    /// Commits a file produced on the coordinator itself. The null worker id means the operation
    /// must have no assigned worker.
    /// </summary>
    public async Task<ProxyCommitConfirmation> CommitLocalAsync(
        BeginProxyUploadRequest request,
        string path,
        CancellationToken cancellationToken)
    {
        Validate(request);
        await this.RequireOperationAsync(null, request, cancellationToken);
        var existing = await this.ExistingConfirmationAsync(request, cancellationToken);
        if (existing is not null)
        {
            return existing;
        }

        await ValidateFileAsync(path, request, cancellationToken);
        // preserveSource is true, so the caller's file at path is copied and stays where it was.
        return await this.CommitAsync(request, path, null, true, cancellationToken);
    }

    public async Task FailAsync(Guid? workerId, ProxyFailureRequest request, CancellationToken cancellationToken)
    {
        // Error text must be 1 to 1000 characters; an empty error is rejected.
        if (request.Error.Length is < 1 or > 1000)
        {
            throw new InvalidOperationException("Proxy failure is invalid.");
        }

        // RequireOperationAsync matches only on operation id, media id, version and type, so the
        // length and checksum built here are not read.
        var operation = await this.RequireOperationAsync(
            workerId,
            new BeginProxyUploadRequest(
                request.OperationId,
                request.MediaId,
                request.ProcessingVersion,
                request.Resolution,
                1,
                new string('0', 64)),
            cancellationToken);
        // If no proxy row existed for this version, one is created here and saved as Failed.
        var proxy = await this.FindOrCreateProxyAsync(
            request.MediaId,
            request.ProcessingVersion,
            request.Resolution,
            cancellationToken);
        // The stored file is removed and path, length and checksum are cleared, so a Failed row
        // points at no file.
        Delete(proxy.StoragePath);
        proxy.State = MediaProcessState.Failed;
        proxy.StoragePath = null;
        proxy.Length = null;
        proxy.Checksum = null;
        proxy.Error = request.Error;
        proxy.CompletedAt = this.clock.GetUtcNow();
        operation.State = ProcessingOperationState.Failed;
        operation.Error = request.Error;
        operation.CompletedAt = this.clock.GetUtcNow();
        await this.failures.RecordAsync(
            "Proxy",
            request.MediaId,
            request.OperationId,
            operation.AttemptCount,
            request.Error,
            null,
            workerId,
            cancellationToken);
        this.logger.LogError(
            "Proxy operation {OperationId} attempt {Attempt} failed for media {MediaId} on worker {WorkerId}: {Error}",
            request.OperationId,
            operation.AttemptCount,
            request.MediaId,
            workerId,
            request.Error);
        // The proxy, operation and outbox changes are persisted by the single save that follows.
        this.AddMediaChanged(request.MediaId, request.ProcessingVersion);
        await this.database.SaveChangesAsync(cancellationToken);
        await this.RefreshFolderAsync(request.MediaId, cancellationToken);
    }

    /// <summary>
    /// Affects only the proxy and the Proxy operations at the media's current version; rows for
    /// older versions are left alone.
    /// </summary>
    public async Task RemoveAsync(Guid mediaId, CancellationToken cancellationToken)
    {
        var media = await this.database.Media.AsNoTracking().SingleOrDefaultAsync(
            item => item.Id == mediaId,
            cancellationToken)
            ?? throw new InvalidOperationException("Media was not found.");
        var proxy = await this.database.Proxies.SingleOrDefaultAsync(
            item => item.MediaId == mediaId && item.ProcessingVersion == media.CurrentVersion,
            cancellationToken);
        if (proxy is not null)
        {
            Delete(proxy.StoragePath);
            this.database.Proxies.Remove(proxy);
        }

        // ExecuteDeleteAsync runs in the database immediately, not through the change tracker, so
        // these operations are gone even if the later SaveChangesAsync fails.
        await this.database.ProcessingOperations
            .Where(item => item.MediaId == mediaId &&
                item.ProcessingVersion == media.CurrentVersion &&
                item.Type == ProcessingOperationType.Proxy)
            .ExecuteDeleteAsync(cancellationToken);
        this.AddMediaChanged(mediaId, media.CurrentVersion);
        await this.database.SaveChangesAsync(cancellationToken);
        // The folder id is already loaded, so the folder overload is called directly instead of
        // querying Media again.
        if (media.SharedFolderId is { } folderId)
        {
            await this.RefreshFolderAsync(folderId, cancellationToken, true);
        }
    }

    private async Task<ProxyCommitConfirmation> CommitAsync(
        BeginProxyUploadRequest request,
        string temporaryPath,
        FileTransferRecord? transfer,
        bool preserveSource,
        CancellationToken cancellationToken)
    {
        // IsAudioAsync throws if the media row is missing, before any transaction is opened or any
        // file is placed.
        var path = this.ProxyPath(
            request.MediaId,
            request.ProcessingVersion,
            request.Resolution,
            await this.IsAudioAsync(request.MediaId, cancellationToken));
        // The proxy, operation, transfer, outbox rows and folder refresh all commit together. The
        // folder refresh saves inside this transaction. A file already stored at the path belongs
        // to a committed row, so a failure keeps it.
        var stored = File.Exists(path);
        string? replaced = null;
        await using var transaction = await this.database.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            Place(temporaryPath, path, preserveSource);
            var proxy = await this.FindOrCreateProxyAsync(
                request.MediaId,
                request.ProcessingVersion,
                request.Resolution,
                cancellationToken);
            // The path holds version and resolution. A commit at a new resolution leaves the old
            // file behind unless it is removed once the commit has succeeded.
            if (proxy.StoragePath != path)
            {
                replaced = proxy.StoragePath;
            }

            proxy.State = MediaProcessState.Ready;
            proxy.Resolution = request.Resolution;
            proxy.StoragePath = path;
            proxy.Length = request.Length;
            proxy.Checksum = request.Checksum;
            proxy.Error = null;
            proxy.CompletedAt = this.clock.GetUtcNow();
            // The operation is loaded by key alone; RequireOperationAsync has already matched it
            // to this media, version and worker.
            var operation = await this.database.ProcessingOperations.FindAsync(
                [request.OperationId],
                cancellationToken)
                ?? throw new InvalidOperationException("Proxy operation was not found.");
            operation.State = ProcessingOperationState.Completed;
            operation.Error = null;
            operation.CompletedAt = this.clock.GetUtcNow();
            if (transfer is not null)
            {
                transfer.State = FileTransferState.Completed;
                transfer.ReceivedLength = transfer.ExpectedLength;
                transfer.CompletedAt = this.clock.GetUtcNow();
            }

            this.AddMediaChanged(request.MediaId, request.ProcessingVersion);
            // Flushes the proxy, operation, transfer and outbox changes first, so the folder query
            // that follows sees this proxy as Ready.
            await this.database.SaveChangesAsync(cancellationToken);
            await this.RefreshFolderAsync(request.MediaId, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // CancellationToken.None lets the rollback still run when the caller's token is what
            // caused the failure.
            await transaction.RollbackAsync(CancellationToken.None);
            // Removes the file placed above, so no file stays on disk without a Ready row after a
            // failure; a file that was there before stays with the row that points at it.
            if (!stored)
            {
                Delete(path);
            }
            throw;
        }

        // Runs only after the commit. Example: version 3 moves from resolution A to B, so the row
        // changes from 3-A.mp4 to 3-B.mp4 and the 3-A file is deleted now.
        Delete(replaced);
        return Confirmation(request);
    }

    /// <summary>
    /// A mismatch on media, version or type is reported the same way as an unknown operation id.
    /// </summary>
    private async Task<ProcessingOperationRecord> RequireOperationAsync(
        Guid? workerId,
        BeginProxyUploadRequest request,
        CancellationToken cancellationToken)
    {
        var operation = await this.database.ProcessingOperations.SingleOrDefaultAsync(
            item => item.Id == request.OperationId &&
                item.MediaId == request.MediaId &&
                item.ProcessingVersion == request.ProcessingVersion &&
                item.Type == ProcessingOperationType.Proxy,
            cancellationToken)
            ?? throw new InvalidOperationException("Proxy operation was not found.");
        // A null worker id matches only operations with no assigned worker, and a worker id
        // matches only its own operations.
        if (operation.AssignedWorkerId != workerId)
        {
            throw new InvalidOperationException("Proxy operation belongs to another machine.");
        }

        return operation;
    }

    /// <summary>
    /// Keeps one proxy row per media and version. A new row is added but not saved; the caller's
    /// SaveChangesAsync persists it.
    /// </summary>
    private async Task<ProxyRecord> FindOrCreateProxyAsync(
        Guid mediaId,
        int version,
        string resolution,
        CancellationToken cancellationToken)
    {
        var proxy = await this.database.Proxies.SingleOrDefaultAsync(
            item => item.MediaId == mediaId && item.ProcessingVersion == version,
            cancellationToken);
        if (proxy is not null)
        {
            return proxy;
        }

        proxy = new ProxyRecord
        {
            Id = Guid.NewGuid(),
            MediaId = mediaId,
            ProcessingVersion = version,
            State = MediaProcessState.Pending,
            Resolution = resolution,
            CreatedAt = this.clock.GetUtcNow()
        };
        this.database.Proxies.Add(proxy);
        return proxy;
    }

    /// <summary>
    /// Read without tracking, so nothing here is saved by a later SaveChangesAsync.
    /// </summary>
    private async Task<ProxyCommitConfirmation?> ExistingConfirmationAsync(
        BeginProxyUploadRequest request,
        CancellationToken cancellationToken)
    {
        var proxy = await this.database.Proxies.AsNoTracking().SingleOrDefaultAsync(
            item => item.MediaId == request.MediaId && item.ProcessingVersion == request.ProcessingVersion,
            cancellationToken);
        // Every field must match and the file must still exist on disk. If the file is missing,
        // null is returned and the upload runs again.
        return proxy?.State == MediaProcessState.Ready &&
            proxy.Resolution == request.Resolution &&
            proxy.Length == request.Length &&
            proxy.Checksum == request.Checksum &&
            proxy.StoragePath is not null &&
            File.Exists(proxy.StoragePath)
                ? Confirmation(request)
                : null;
    }

    /// <summary>
    /// Filtering on workerId means another worker's upload id reads as not found.
    /// </summary>
    private async Task<FileTransferRecord> FindTransferAsync(
        Guid workerId,
        Guid uploadId,
        CancellationToken cancellationToken)
    {
        return await this.database.FileTransfers.SingleOrDefaultAsync(
            item => item.Id == uploadId && item.WorkerId == workerId && item.Type == FileTransferType.Proxy,
            cancellationToken)
            ?? throw new InvalidOperationException("Proxy upload was not found.");
    }

    /// <summary>
    /// The conditions short-circuit, so the SHA-256 is computed only when the file exists and its
    /// length matches. The hash is compared as a string with ordinary equality.
    /// </summary>
    private static async Task ValidateFileAsync(
        string path,
        BeginProxyUploadRequest request,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path) ||
            new FileInfo(path).Length != request.Length ||
            await FileChecksum.ReadSha256Async(path, cancellationToken) != request.Checksum)
        {
            throw new InvalidOperationException("Proxy length or checksum does not match.");
        }
    }

    /// <summary>
    /// SingleAsync throws when the media row is missing. Media without a shared folder causes no
    /// refresh.
    /// </summary>
    private async Task RefreshFolderAsync(Guid mediaId, CancellationToken cancellationToken)
    {
        var folderId = await this.database.Media.AsNoTracking()
            .Where(item => item.Id == mediaId)
            .Select(item => item.SharedFolderId)
            .SingleAsync(cancellationToken);
        if (folderId is { } id)
        {
            await this.RefreshFolderAsync(id, cancellationToken, true);
        }
    }

    /// <summary>
    /// The folder is loaded tracked, so the ProxyState, State and Version changes below are saved
    /// with the outbox row.
    /// </summary>
    private async Task RefreshFolderAsync(Guid folderId, CancellationToken cancellationToken, bool save)
    {
        var folder = await this.database.SharedFolders.FindAsync([folderId], cancellationToken);
        if (folder is null)
        {
            return;
        }

        // Images are left out of both the count and the join, so an image-only folder gets a null
        // ProxyState.
        var mediaCount = await this.database.Media.CountAsync(
            item => item.SharedFolderId == folderId && item.Type != MediaType.Image,
            cancellationToken);
        // The join keeps only each media's proxy at its current version, so proxies of older
        // versions do not affect the folder state.
        var states = await (
            from media in this.database.Media
            where media.SharedFolderId == folderId && media.Type != MediaType.Image
            join proxy in this.database.Proxies
                on new { MediaId = media.Id, Version = media.CurrentVersion } equals
                    new { proxy.MediaId, Version = proxy.ProcessingVersion }
            select proxy.State)
            .ToListAsync(cancellationToken);
        // Failed wins over everything else. Example: 3 non-image media, 2 Ready proxies and no
        // third row gives Processing. Add one Failed and it gives Failed. With 0 non-image media
        // the state is null.
        folder.ProxyState = mediaCount == 0
            ? null
            : states.Any(state => state == MediaProcessState.Failed)
                ? SharedFolderProcessState.Failed
                : states.Count < mediaCount || states.Any(state => state != MediaProcessState.Ready)
                    ? SharedFolderProcessState.Processing
                    : SharedFolderProcessState.Completed;
        // The overall folder state is computed after ProxyState and the AI step have updated the
        // folder.
        await this.ai.ApplyFolderStateAsync(folder, cancellationToken);
        folder.State = SharedFolderStateRules.Calculate(folder);
        // Each refresh increments Version, and the SharedFolderChanged row carries that new
        // version.
        folder.Version++;
        this.database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "SharedFolderChanged",
            EntityId = folder.Id,
            Version = folder.Version,
            Payload = JsonSerializer.Serialize(new { folder.Id }),
            CreatedAt = this.clock.GetUtcNow()
        });
        if (save)
        {
            await this.database.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Audio gets an .m4a proxy path and every other type gets .mp4.
    /// </summary>
    private async Task<bool> IsAudioAsync(Guid mediaId, CancellationToken cancellationToken)
    {
        return await this.database.Media.AsNoTracking().Where(item => item.Id == mediaId)
            .Select(item => item.Type == MediaType.Audio)
            .SingleAsync(cancellationToken);
    }

    /// <summary>
    /// Only queued on the context; it is persisted by the caller's next SaveChangesAsync.
    /// </summary>
    private void AddMediaChanged(Guid mediaId, int version)
    {
        this.database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "MediaChanged",
            EntityId = mediaId,
            Version = version,
            Payload = JsonSerializer.Serialize(new { MediaId = mediaId }),
            CreatedAt = this.clock.GetUtcNow()
        });
    }

    /// <summary>
    /// Built from the request alone, so a confirmation from an earlier commit and one from a new
    /// commit have the same value.
    /// </summary>
    private static ProxyCommitConfirmation Confirmation(BeginProxyUploadRequest request) =>
        new(request.OperationId, request.MediaId, request.ProcessingVersion, request.Resolution, request.Checksum);

    /// <summary>
    /// The length must be at least 1 byte and at most 500L * 1024 * 1024 * 1024 = 536,870,912,000
    /// bytes. The checksum must be 64 characters, the length of a hex SHA-256.
    /// </summary>
    private static void Validate(BeginProxyUploadRequest request)
    {
        if (request.OperationId == Guid.Empty ||
            request.MediaId == Guid.Empty ||
            request.ProcessingVersion < 1 ||
            !ProxyResolutions.IsValid(request.Resolution) ||
            request.Length is < 1 or > 500L * 1024 * 1024 * 1024 ||
            request.Checksum.Length != 64)
        {
            throw new InvalidOperationException("Proxy upload data is invalid.");
        }
    }

    /// <summary>
    /// There is one temporary file per operation, for example Temp/Transfers/{operationId}.part
    /// under the storage root.
    /// </summary>
    private string TransferPath(Guid operationId) =>
        Path.Combine(this.StorageRoot(), "Temp", "Transfers", operationId + ".part");

    /// <summary>
    /// Example: version 2 of an audio item is stored at Proxies/{mediaId}/2-{resolution}.m4a.
    /// Version and resolution are part of the name, so each pair gets its own file.
    /// </summary>
    private string ProxyPath(Guid mediaId, int version, string resolution, bool audio) =>
        Path.Combine(this.StorageRoot(), "Proxies", mediaId.ToString("D"),
            $"{version}-{resolution}{(audio ? ".m4a" : ".mp4")}");

    /// <summary>
    /// Environment variables are expanded first, then the path is made absolute, so a relative root
    /// resolves against the process's current directory.
    /// </summary>
    private string StorageRoot() => Path.GetFullPath(Environment.ExpandEnvironmentVariables(this.options.StorageRoot));

    /// <summary>
    /// Null and missing paths are ignored, so callers can pass a StoragePath that was never set.
    /// </summary>
    private static void Delete(string? path)
    {
        if (path is not null && File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Without preserveSource, the source is moved and stops existing at its old path.
    /// </summary>
    private static void Place(string source, string destination, bool preserveSource)
    {
        if (!preserveSource)
        {
            AtomicFile.Move(source, destination);
            return;
        }

        // The copy goes to a sibling .incoming file first, and only AtomicFile.Move puts it at the
        // destination, so the destination is not written byte by byte.
        var temporary = destination + ".incoming";
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, temporary, true);
        AtomicFile.Move(temporary, destination);
    }
}
