using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Features.Workers;
using Nexus.Coordinator.Service.Options;
using Nexus.FileTransfer;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class OriginalFileTransferService(
    CoordinatorDbContext database,
    MediaAuthorizationService authorization,
    WorkerConnectionRegistry connections,
    OriginalTransferRegistry transfers,
    CoordinatorOptions options,
    TimeProvider clock)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const int MaximumAttempts = 3;

    public async Task<OriginalFileLease?> AcquireAuthorizedAsync(
        Guid mediaId,
        AuthenticatedUser user,
        CancellationToken cancellationToken)
    {
        var media = await authorization.ReadableTo(user)
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == mediaId, cancellationToken);
        if (media is null)
            return null;
        if (media.Kind == MediaKind.Edited)
            return await ReadWorkspaceFileAsync(media, cancellationToken);

        var version = await database.MediaVersions.AsNoTracking()
            .SingleOrDefaultAsync(
                item => item.MediaId == media.Id && item.Version == media.CurrentVersion,
                cancellationToken);
        if (version is null || !MediaContentScope.IsKnownChecksum(version.SourceChecksum))
            return null;

        // Restricts candidate sources to Media this user can read, so a copy held under another
        // user's Media is never fetched on this user's behalf.
        var allowedMediaIds = await authorization.ReadableTo(user)
            .AsNoTracking()
            .Where(item => item.Kind == MediaKind.Original &&
                           item.ContentChecksum == version.SourceChecksum)
            .Select(item => item.Id)
            .ToListAsync(cancellationToken);
        // The requested Media itself is always allowed even if it is not an Original, so its own
        // source locations stay eligible alongside readable Originals with the same checksum.
        if (!allowedMediaIds.Contains(media.Id))
            allowedMediaIds.Add(media.Id);

        return await AcquireAsync(
            media.Id,
            media.CurrentVersion,
            version.SourceChecksum,
            media.FileName,
            allowedMediaIds,
            cancellationToken);
    }

    public async Task<OriginalFileLease?> AcquireAsync(
        Guid mediaId,
        int processingVersion,
        string checksum,
        string fileName,
        CancellationToken cancellationToken)
    {
        return await AcquireAsync(
            mediaId,
            processingVersion,
            checksum,
            fileName,
            null,
            cancellationToken);
    }

    private async Task<OriginalFileLease?> AcquireAsync(
        Guid mediaId,
        int processingVersion,
        string checksum,
        string fileName,
        IReadOnlyCollection<Guid>? allowedMediaIds,
        CancellationToken cancellationToken)
    {
        var requested = await database.MediaVersions.AsNoTracking()
            .SingleOrDefaultAsync(
                item => item.MediaId == mediaId && item.Version == processingVersion,
                cancellationToken)
            ?? throw new InvalidOperationException("The requested Media version was not found.");
        // The caller's checksum must match the stored version, ignoring case, so a render queued
        // against an older source is refused rather than given newer content.
        if (!MediaContentScope.IsKnownChecksum(checksum) ||
            !requested.SourceChecksum.Equals(
                checksum,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The requested Original checksum is stale or invalid.");
        }
        var sourceChecksum = requested.SourceChecksum;

        var requestedMedia = await database.Media.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == mediaId, cancellationToken)
            ?? throw new InvalidOperationException("The requested Media was not found.");
        // Edited Media is read in place from its workspace, but only if its size and SHA-256 still
        // match what was recorded for this version.
        if (requestedMedia.Kind == MediaKind.Edited)
        {
            var workspaceFile = await ReadWorkspaceFileAsync(
                requestedMedia,
                cancellationToken) ??
                throw new InvalidOperationException(
                    "The requested Workspace output is unavailable.");
            var info = new FileInfo(workspaceFile.Path);
            var unchanged = info.Length == requested.SourceFileSize &&
                            string.Equals(
                                await FileChecksum.ReadSha256Async(
                                    workspaceFile.Path,
                                    cancellationToken),
                                sourceChecksum,
                                StringComparison.OrdinalIgnoreCase);
            return unchanged ? workspaceFile :
                throw new InvalidOperationException(
                    "The requested Workspace output changed after submission.");
        }

        var candidates = await ReadCandidatesAsync(
            sourceChecksum,
            requested.SourceFileSize,
            allowedMediaIds,
            cancellationToken);
        // Each call gets its own folder under the data root so concurrent fetches of the same file
        // name never share a destination.
        var workspaceId = Guid.NewGuid();
        var workspace = Path.Combine(
            DataRoot(),
            "temp",
            "render-inputs",
            workspaceId.ToString("D"));
        var destination = Path.Combine(workspace, SafeFileName(fileName));
        var errors = new List<string>();
        var attempts = 0;
        try
        {
            foreach (var source in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An offline worker is reported in the final error message but is not tried, so a
                // list of only offline sources ends with those messages rather than the generic
                // "no source" text.
                if (source.WorkerId is { } unavailableWorkerId &&
                    !connections.IsOnline(unavailableWorkerId))
                {
                    errors.Add(
                        string.IsNullOrWhiteSpace(source.WorkerName)
                        ? "A matching source machine is offline."
                        : $"Source machine \"{source.WorkerName}\" is offline.");
                    continue;
                }
                // Offline workers are skipped before this check, so they never use up one of the
                // MaximumAttempts tries; only sources actually attempted count toward the limit.
                if (attempts == MaximumAttempts)
                    break;
                attempts++;
                try
                {
                    if (source.WorkerId is null)
                    {
                        await CopyLocalAsync(
                            source,
                            destination,
                            requested.SourceFileSize,
                            sourceChecksum,
                            cancellationToken);
                    }
                    else
                    {
                        await RequestWorkerAsync(
                            source,
                            destination,
                            requested.SourceFileSize,
                            sourceChecksum,
                            cancellationToken);
                    }

                    return new OriginalFileLease(
                        destination,
                        SafeFileName(fileName),
                        workspace);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    errors.Add(SafeError(error));
                    // Leftovers from a failed source are removed so the next candidate starts from
                    // an empty destination.
                    DeleteFile(destination + ".part");
                    DeleteFile(destination);
                }
            }
        }
        catch
        {
            DeleteWorkspace(workspace);
            throw;
        }

        DeleteWorkspace(workspace);
        throw new InvalidOperationException(
            errors.Count == 0
                ? "No available source has the requested Original checksum."
                : string.Join(" ", errors.Distinct()));
    }

    public async Task<OriginalFileCommitConfirmation> ReceiveAsync(
        Guid workerId,
        Guid transferId,
        Stream content,
        long? contentLength,
        CancellationToken cancellationToken)
    {
        var transfer = await database.FileTransfers.SingleOrDefaultAsync(
            item => item.Id == transferId &&
                    item.WorkerId == workerId &&
                    item.Type == FileTransferType.Original,
            cancellationToken)
            ?? throw new InvalidOperationException("The Original transfer was not found.");
        // Both the stored state and the in-memory registry must agree, so an upload for a transfer
        // whose requester already gave up or timed out is rejected.
        if (transfer.State != FileTransferState.Pending || !transfers.IsActive(transferId))
            throw new InvalidOperationException("The Original transfer is no longer active.");
        // A declared length is checked up front; when none is sent, CopyBoundedAsync still
        // enforces the limit while reading.
        if (contentLength is { } length && length != transfer.ExpectedLength)
            throw new InvalidOperationException("The Original length does not match the request.");

        var partialPath = transfer.TemporaryPath + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(transfer.TemporaryPath)!);
            DeleteFile(partialPath);
            // Saved before reading so a second upload for the same transfer fails the Pending
            // check above.
            transfer.State = FileTransferState.Transferring;
            await database.SaveChangesAsync(cancellationToken);
            transfer.ReceivedLength = await CopyBoundedAsync(
                content,
                partialPath,
                transfer.ExpectedLength,
                transferId,
                cancellationToken);
            if (transfer.ReceivedLength != transfer.ExpectedLength)
                throw new InvalidOperationException("The received Original length is incomplete.");
            var checksum = await FileChecksum.ReadSha256Async(partialPath, cancellationToken);
            if (!checksum.Equals(transfer.ExpectedChecksum, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The received Original checksum does not match the request.");

            // The finished file appears under TemporaryPath only after length and checksum pass,
            // so RequestWorkerAsync never sees a partial or wrong file there.
            AtomicFile.Move(partialPath, transfer.TemporaryPath);
            transfer.State = FileTransferState.Completed;
            transfer.CompletedAt = clock.GetUtcNow();
            transfer.Error = null;
            await database.SaveChangesAsync(cancellationToken);
            // Wakes the waiting RequestWorkerAsync with the verified path; done after the save so
            // the record is Completed before the requester moves the file.
            transfers.Complete(transferId, transfer.TemporaryPath);
            return new OriginalFileCommitConfirmation(
                transferId,
                transfer.MediaId!.Value,
                transfer.ProcessingVersion!.Value,
                transfer.ReceivedLength,
                transfer.ExpectedChecksum);
        }
        catch (Exception error)
        {
            DeleteFile(partialPath);
            DeleteFile(transfer.TemporaryPath);
            transfer.State = FileTransferState.Failed;
            transfer.Error = SafeError(error);
            transfer.CompletedAt = clock.GetUtcNow();
            await SaveFailureAsync(cancellationToken);
            transfers.Fail(transferId, transfer.Error);
            throw;
        }
    }

    public async Task FailAsync(
        Guid workerId,
        OriginalFileFailure failure,
        CancellationToken cancellationToken)
    {
        var transfer = await database.FileTransfers.SingleOrDefaultAsync(item =>
            item.Id == failure.TransferId &&
            item.WorkerId == workerId &&
            item.Type == FileTransferType.Original,
            cancellationToken)
            ?? throw new InvalidOperationException("The Original transfer was not found.");
        // Repeated or late failure reports for a finished transfer are ignored, keeping the first
        // outcome.
        if (transfer.State is FileTransferState.Completed or FileTransferState.Failed)
            return;
        transfer.State = FileTransferState.Failed;
        transfer.Error = Short(failure.Error);
        transfer.CompletedAt = clock.GetUtcNow();
        DeleteFile(transfer.TemporaryPath + ".part");
        DeleteFile(transfer.TemporaryPath);
        await database.SaveChangesAsync(cancellationToken);
        transfers.Fail(transfer.Id, transfer.Error);
    }

    private sealed record SourceCandidate(
        Guid MediaId,
        int ProcessingVersion,
        Guid SharedFolderId,
        Guid? WorkerId,
        string? WorkerName,
        string RelativePath);

    private async Task<List<SourceCandidate>> ReadCandidatesAsync(
        string checksum,
        long expectedLength,
        IReadOnlyCollection<Guid>? allowedMediaIds,
        CancellationToken cancellationToken)
    {
        var sources = database.MediaSourceLocations
            .AsNoTracking()
            .Where(source => source.IsCurrent &&
                             source.Availability == OriginalAvailability.Available &&
                             source.SourceChecksum == checksum);
        if (allowedMediaIds is not null)
        {
            sources = sources.Where(source =>
                allowedMediaIds.Contains(source.MediaId));
        }

        var rows = await sources
            .Join(
                database.MediaVersions.AsNoTracking(),
                source => new { source.MediaId, Version = source.ProcessingVersion },
                version => new { version.MediaId, version.Version },
                (source, version) => new { source, version.SourceFileSize })
            .Where(item => item.SourceFileSize == expectedLength)
            .Select(item => new SourceCandidate(
                item.source.MediaId,
                item.source.ProcessingVersion,
                item.source.SharedFolderId,
                item.source.WorkerId,
                item.source.WorkerId == null
                    ? null
                    : database.Workers
                        .Where(worker => worker.Id == item.source.WorkerId)
                        .Select(worker => worker.Name)
                        .FirstOrDefault(),
                item.source.RelativePath))
            .ToListAsync(cancellationToken);
        // Sorted by version then MediaId so sources are tried in a stable order between calls.
        return rows
            .OrderBy(item => item.ProcessingVersion)
            .ThenBy(item => item.MediaId)
            .ToList();
    }

    private async Task CopyLocalAsync(
        SourceCandidate source,
        string destination,
        long expectedLength,
        string checksum,
        CancellationToken cancellationToken)
    {
        // Only folders with no WorkerId are local to this machine; worker-owned folders are
        // reached through RequestWorkerAsync instead.
        var root = await database.SharedFolders.AsNoTracking()
            .Where(item => item.Id == source.SharedFolderId &&
                           item.WorkerId == null)
            .Select(item => item.LocalPath)
            .SingleOrDefaultAsync(cancellationToken);
        var path = string.IsNullOrWhiteSpace(root)
            ? null
            : SafePath(root, source.RelativePath);
        if (path is null || !File.Exists(path))
            throw new InvalidOperationException("The Coordinator source Original is unavailable.");

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var partialPath = destination + ".part";
        DeleteFile(partialPath);
        await using (var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        await using (var output = new FileStream(
            partialPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            await input.CopyToAsync(output, cancellationToken);
        }
        var copiedChecksum = await FileChecksum.ReadSha256Async(
            partialPath,
            cancellationToken);
        // Length and SHA-256 are both checked after copying, so a shared-folder file edited since
        // submission is rejected rather than rendered.
        if (new FileInfo(partialPath).Length != expectedLength ||
            !string.Equals(copiedChecksum, checksum, StringComparison.OrdinalIgnoreCase))
        {
            DeleteFile(partialPath);
            throw new InvalidOperationException(
                "The Coordinator source Original changed after submission.");
        }
        AtomicFile.Move(partialPath, destination);
    }

    private async Task<OriginalFileLease?> ReadWorkspaceFileAsync(
        MediaRecord media,
        CancellationToken cancellationToken)
    {
        if (media.WorkspaceId is not { } workspaceId)
            return null;
        var root = await database.Workspaces.AsNoTracking()
            .Where(item => item.Id == workspaceId)
            .Select(item => item.StoragePath)
            .SingleOrDefaultAsync(cancellationToken);
        var path = string.IsNullOrWhiteSpace(root)
            ? null
            : SafePath(root, media.FileName);
        return path is not null && File.Exists(path)
            ? new OriginalFileLease(path, Path.GetFileName(path), null)
            : null;
    }

    private async Task RequestWorkerAsync(
        SourceCandidate source,
        string destination,
        long expectedLength,
        string checksum,
        CancellationToken cancellationToken)
    {
        var transferId = Guid.NewGuid();
        var attemptPath = destination + "." + transferId.ToString("N") + ".transfer";
        var request = new OriginalFileRequest(
            transferId,
            source.MediaId,
            source.ProcessingVersion,
            expectedLength,
            checksum);
        var record = new FileTransferRecord
        {
            Id = transferId,
            OperationId = transferId,
            MediaId = source.MediaId,
            WorkerId = source.WorkerId,
            ProcessingVersion = source.ProcessingVersion,
            Type = FileTransferType.Original,
            State = FileTransferState.Pending,
            ExpectedLength = expectedLength,
            ExpectedChecksum = checksum,
            TemporaryPath = attemptPath,
            RequestJson = JsonSerializer.Serialize(request, Json),
            CreatedAt = clock.GetUtcNow()
        };
        database.FileTransfers.Add(record);
        await database.SaveChangesAsync(cancellationToken);
        var completion = transfers.Register(transferId);
        try
        {
            var message = JsonSerializer.SerializeToUtf8Bytes(
                new WorkerConnectionMessage(
                    "OriginalFileRequest",
                    OriginalFileRequest: request),
                Json);
            await connections.SendAsync(
                source.WorkerId!.Value,
                message,
                cancellationToken);
            // 2 minutes plus one minute per 60 MiB, clamped to 2–120 minutes, so a 600 MiB
            // file gets 12 minutes and anything past about 7 GiB gets the 120-minute cap.
            var timeout = TransferTimeout(expectedLength);
            var completedPath = await completion.WaitAsync(timeout, cancellationToken);
            // The completion must point at this attempt's own file; a path from another transfer,
            // or a file already removed, is treated as a failure.
            if (!completedPath.Equals(attemptPath, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(completedPath))
            {
                throw new InvalidOperationException(
                    "The Original transfer completed without its file.");
            }
            AtomicFile.Move(completedPath, destination);
        }
        catch (Exception error)
        {
            // Cancelling the registered completion first means a late upload sees the transfer as
            // inactive in ReceiveAsync or CopyBoundedAsync and stops writing.
            transfers.Cancel(transferId, cancellationToken);
            // ReceiveAsync may already have marked the record Completed in its own scope; the stored
            // state is read again, and it is only downgraded to Failed when it has not.
            await database.Entry(record).ReloadAsync(CancellationToken.None);
            if (record.State is not FileTransferState.Completed)
            {
                record.State = FileTransferState.Failed;
                record.Error = SafeError(error);
                record.CompletedAt = clock.GetUtcNow();
                await SaveFailureAsync(cancellationToken);
            }
            DeleteFile(attemptPath + ".part");
            DeleteFile(attemptPath);
            throw;
        }
    }

    private async Task<long> CopyBoundedAsync(
        Stream source,
        string destination,
        long expectedLength,
        Guid transferId,
        CancellationToken cancellationToken)
    {
        await using var output = new FileStream(
            destination,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[1024 * 1024];
        var received = 0L;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked on each buffer so cancelling the transfer from the requesting side stops a
            // long upload between reads.
            if (!transfers.IsActive(transferId))
                throw new InvalidOperationException("The Original transfer was cancelled.");
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
                break;
            received += read;
            // Fails as soon as one byte too many arrives, before writing it, so an oversized
            // upload never grows the file past the expected length.
            if (received > expectedLength)
                throw new InvalidOperationException("The received Original is larger than expected.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        await output.FlushAsync(cancellationToken);
        return received;
    }

    /// <summary>
    /// A failure record is still written when the request was cancelled, by retrying once without
    /// the token.
    /// </summary>
    private async Task SaveFailureAsync(CancellationToken cancellationToken)
    {
        try
        {
            await database.SaveChangesAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            await database.SaveChangesAsync(CancellationToken.None);
        }
    }

    private string DataRoot() =>
        Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot));

    /// <summary>
    /// Example: a 300 MiB Original gives 2 + 5 = 7 minutes; lengths of zero still get the 2-minute
    /// floor.
    /// </summary>
    private static TimeSpan TransferTimeout(long length) =>
        TimeSpan.FromMinutes(Math.Clamp(2 + length / (60.0 * 1024 * 1024), 2, 120));

    /// <summary>
    /// Keeps only the last path segment, so a name carrying folders cannot point outside the
    /// workspace; an empty result becomes "original.bin".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var name = Path.GetFileName(value);
        return string.IsNullOrWhiteSpace(name) ? "original.bin" : name;
    }

    /// <summary>
    /// Returns null when the combined path leaves the root, such as a relative path starting with
    /// "..", so callers treat it as unavailable. The prefix ends in a separator so a sibling like
    /// "root2" does not match "root".
    /// </summary>
    private static string? SafePath(string root, string relativePath)
    {
        var directory = Path.GetFullPath(root);
        var candidate = Path.GetFullPath(Path.Combine(directory, relativePath));
        var prefix = directory.EndsWith(Path.DirectorySeparatorChar)
            ? directory
            : directory + Path.DirectorySeparatorChar;
        return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? candidate
            : null;
    }

    private static void DeleteFile(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    private static void DeleteWorkspace(string path)
    {
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
    }

    private static string Short(string value) => value.Length <= 1000 ? value : value[..1000];

    /// <summary>
    /// Timeouts and IO errors get fixed text so file paths from their messages are not stored;
    /// other messages are cut to 1000 characters.
    /// </summary>
    private static string SafeError(Exception error)
    {
        return error switch
        {
            TimeoutException => "The Original transfer timed out.",
            IOException or UnauthorizedAccessException =>
                "An Original source could not be read or written.",
            _ => Short(error.Message)
        };
    }
}
