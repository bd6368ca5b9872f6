/*
 * Keeps the coordinator's record of shared folders, both folders on the coordinator's own disk and
 * folders reported by connected workers. Worker messages carry a revision, and any revision at or
 * below the stored one is ignored, so replayed or late messages cannot overwrite newer data. Every
 * mutation goes through Change, which recalculates State, increments Version and queues a frontend
 * outbox row that is saved in the same SaveChangesAsync. Approval changes go through DecideAsync,
 * which enforces the allowed transitions, deletes media and permissions on removal and pushes the
 * decision to the owning worker. The read methods shape the stored records for the UI, the folder
 * watcher and the removal confirmation.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Nexus.Contracts;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Media;
using Nexus.Coordinator.Service.Features.Workers;
using Nexus.SharedFolders;
namespace Nexus.Coordinator.Service.Features.SharedFolders;

/// <summary>
/// All methods share one DbContext, so entities found by FindAsync in one step stay tracked and are
/// saved by the next SaveChangesAsync on the same instance.
/// </summary>
public sealed class SharedFolderService(CoordinatorDbContext database, WorkerConnectionRegistry connections, SharedFolderScanner scanner, MediaIngestionService media, TimeProvider clock)
{
    public async Task<LocalSharedFolder> AddLocalAsync(string path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Select a folder.");
        // The folder is matched by an identity derived from the trimmed absolute path, so relative
        // and absolute spellings of one folder resolve to the same record.
        var fullPath = Path.GetFullPath(path.Trim());
        if (scanner.Validate(fullPath) is not SharedFolderAccessState.Ok) throw new InvalidOperationException("The selected folder cannot be read.");
        var identity = SharedFolderIdentity.Create(fullPath);
        // Rejected and removed records are included here so that re-adding their folder reuses the
        // same Id instead of creating a duplicate.
        var folder = await database.SharedFolders.SingleOrDefaultAsync(item => item.Owner == SharedFolderOwner.Coordinator && item.LocalPathIdentity == identity, cancellationToken);
        // Re-adding a folder that is still active returns it unchanged, making the call
        // idempotent.
        if (folder is not null && folder.ApprovalState is not SharedFolderApprovalState.Rejected and not SharedFolderApprovalState.Removed) return ToLocal(folder);
        // Only active coordinator folders with a path take part in the overlap check; a rejected
        // or removed folder at the same identity does not block re-adding it.
        if ((await database.SharedFolders.AsNoTracking().Where(item => item.Owner == SharedFolderOwner.Coordinator && item.ApprovalState != SharedFolderApprovalState.Rejected && item.ApprovalState != SharedFolderApprovalState.Removed && item.LocalPath != null).Select(item => item.LocalPath!).ToListAsync(cancellationToken)).Any(existing => SharedFolderPath.Overlaps(existing, fullPath))) throw new InvalidOperationException("This folder overlaps an existing shared folder.");
        folder ??= await CreateLocalAsync(fullPath, identity, cancellationToken);
        // A reused record is reset as if new; ScanPending stays true until ScanLocalAsync runs,
        // and ReadAsync hides the folder until then.
        folder.ApprovalState = SharedFolderApprovalState.Pending;
        folder.RemovedAt = null;
        folder.ProxyState = null;
        folder.AiState = null;
        folder.CommittedFileCount = 0;
        folder.ScanPending = true;
        folder.FileCount = null;
        folder.TotalSizeBytes = null;
        folder.AccessState = null;
        Change(folder);
        // A record from CreateLocalAsync is detached and must be added, while a reused one is
        // already tracked from the query above.
        if (database.Entry(folder).State == EntityState.Detached) database.SharedFolders.Add(folder);
        await database.SaveChangesAsync(cancellationToken);
        return ToLocal(folder);
    }
    /// <summary>
    /// Rejected folders stay in this list and only removed ones are hidden; sorting runs in the
    /// database and mapping in memory.
    /// </summary>
    public async Task<IReadOnlyList<LocalSharedFolder>> ReadLocalAsync(CancellationToken cancellationToken) => (await database.SharedFolders.AsNoTracking().Where(folder => folder.Owner == SharedFolderOwner.Coordinator && folder.ApprovalState != SharedFolderApprovalState.Removed).OrderBy(folder => folder.Name).ToListAsync(cancellationToken)).Select(ToLocal).ToList();
    public async Task ReceiveRequestAsync(Guid workerId, SharedFolderRequest request, CancellationToken cancellationToken)
    {
        Validate(request);
        if (!await database.Workers.AsNoTracking().AnyAsync(worker => worker.Id == workerId && worker.RegistrationState == WorkerRegistrationState.Approved, cancellationToken)) throw new InvalidOperationException("Worker is not approved.");
        // The worker chooses the folder Id, so an Id already owned by another worker or by the
        // coordinator (WorkerId null) fails the owner check below.
        var existing = await database.SharedFolders.FindAsync([request.SharedFolderId], cancellationToken);
        if (existing is not null && existing.WorkerId != workerId) throw new InvalidOperationException("Shared folder owner does not match the connection.");
        // With a stored revision of 5, a request with revision 5 is dropped and one with revision
        // 6 is applied.
        if (existing is not null && request.Revision <= existing.SourceRevision) return;
        existing ??= new SharedFolderRecord { Id = request.SharedFolderId, Owner = SharedFolderOwner.Worker, WorkerId = workerId, Name = request.Name.Trim(), LocalPathIdentity = request.LocalPathIdentity, ApprovalState = SharedFolderApprovalState.Pending, State = SharedFolderState.Pending, ProxyResolution = request.ProxyResolution, CreatedAt = clock.GetUtcNow() };
        existing.Name = request.Name.Trim();
        existing.LocalPathIdentity = request.LocalPathIdentity;
        existing.SourceRevision = request.Revision;
        existing.FileCount = request.FileCount;
        existing.TotalSizeBytes = request.TotalSizeBytes;
        existing.AccessState = request.AccessState;
        existing.ProxyResolution = request.ProxyResolution;
        // Every accepted request returns the folder to Pending, even an approved or removed one,
        // so it must be approved again.
        existing.ApprovalState = SharedFolderApprovalState.Pending;
        existing.RemovedAt = null;
        Change(existing);
        if (database.Entry(existing).State == EntityState.Detached) database.SharedFolders.Add(existing);
        await database.SaveChangesAsync(cancellationToken);
    }
    /// <summary>
    /// Unlike ReceiveRequestAsync, a summary needs an existing folder and never changes the
    /// approval state.
    /// </summary>
    public async Task ReceiveSummaryAsync(Guid workerId, SharedFolderSummaryUpdate summary, CancellationToken cancellationToken)
    {
        Validate(summary);
        var folder = await database.SharedFolders.FindAsync([summary.SharedFolderId], cancellationToken) ?? throw new InvalidOperationException("Shared folder was not found.");
        if (folder.WorkerId != workerId) throw new InvalidOperationException("Shared folder owner does not match the connection.");
        if (summary.Revision <= folder.SourceRevision) return;
        folder.SourceRevision = summary.Revision;
        folder.FileCount = summary.FileCount;
        folder.TotalSizeBytes = summary.TotalSizeBytes;
        folder.AccessState = summary.AccessState;
        folder.ProxyState = summary.ProxyState;
        // AI state is cleared only while the folder is still pending approval.
        if (folder.ApprovalState == SharedFolderApprovalState.Pending) folder.AiState = null;
        Change(folder);
        await database.SaveChangesAsync(cancellationToken);
    }
    public Task<SharedFolderDecision?> ApproveAsync(Guid id, CancellationToken cancellationToken) => DecideAsync(id, SharedFolderApprovalState.Approved, cancellationToken);
    public Task<SharedFolderDecision?> RejectAsync(Guid id, CancellationToken cancellationToken) => DecideAsync(id, SharedFolderApprovalState.Rejected, cancellationToken);
    public Task<SharedFolderDecision?> RemoveAsync(Guid id, CancellationToken cancellationToken) => DecideAsync(id, SharedFolderApprovalState.Removed, cancellationToken);
    /// <summary>
    /// The static gate lets only one worker removal run at a time, including when
    /// CleanupRemovedWorkersAsync calls this for several workers.
    /// </summary>
    public async Task RemoveWorkerFoldersAsync(Guid workerId, CancellationToken cancellationToken)
    {
        await WorkerRemovalGate.WaitAsync(cancellationToken);
        try
        {
            // Does nothing unless the worker is already marked Removed.
            if (!await database.Workers.AsNoTracking().AnyAsync(worker => worker.Id == workerId && worker.RegistrationState == WorkerRegistrationState.Removed, cancellationToken)) return;
            var folders = await database.SharedFolders.AsNoTracking().Where(folder => folder.WorkerId == workerId && folder.Owner == SharedFolderOwner.Worker).Select(folder => folder.Id).ToListAsync(cancellationToken);
            // Folders already removed take DecideAsync's same-state path, which repeats media and
            // permission deletion, so a rerun finishes cleanup left undone earlier.
            foreach (var id in folders) await RemoveAsync(id, cancellationToken);
        }
        finally
        {
            WorkerRemovalGate.Release();
        }
    }
    public async Task CleanupRemovedWorkersAsync(CancellationToken cancellationToken)
    {
        // Finds removed workers whose folders are either not yet removed or still referenced by
        // media, source locations, permissions or preparations; Distinct yields each worker once.
        var workerIds = await database.SharedFolders.AsNoTracking()
            .Where(folder => folder.Owner == SharedFolderOwner.Worker && folder.WorkerId != null
                && database.Workers.Any(worker => worker.Id == folder.WorkerId && worker.RegistrationState == WorkerRegistrationState.Removed)
                && (folder.ApprovalState != SharedFolderApprovalState.Removed
                    || database.Media.Any(item => item.SharedFolderId == folder.Id)
                    || database.MediaSourceLocations.Any(item => item.SharedFolderId == folder.Id)
                    || database.UserFolderPermissions.Any(item => item.SharedFolderId == folder.Id)
                    || database.LocalMediaPreparations.Any(item => item.SharedFolderId == folder.Id)))
            .Select(folder => folder.WorkerId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);
        foreach (var workerId in workerIds) await RemoveWorkerFoldersAsync(workerId, cancellationToken);
    }
    public async Task ReceiveRemovalAsync(Guid workerId, RemoveSharedFolderRequest request, CancellationToken cancellationToken)
    {
        var folder = await database.SharedFolders.FindAsync([request.SharedFolderId], cancellationToken);
        // A missing folder gives a null WorkerId, which never equals workerId, so an unknown Id
        // throws here as well.
        if (folder?.WorkerId != workerId) throw new InvalidOperationException("Shared folder owner does not match the connection.");
        // For a stale revision, an already removed folder has its cleanup repeated and its
        // decision resent; any other folder just has its current decision resent so the worker
        // learns the real state.
        if (request.Revision <= folder.SourceRevision) { if (folder.ApprovalState == SharedFolderApprovalState.Removed) await DecideAsync(folder.Id, SharedFolderApprovalState.Removed, cancellationToken); else await SendDecisionAsync(folder, cancellationToken); return; }
        // The new revision is saved together with the removal when DecideAsync changes the
        // approval state.
        folder.SourceRevision = request.Revision;
        await DecideAsync(folder.Id, SharedFolderApprovalState.Removed, cancellationToken);
    }
    /// <summary>
    /// Counts media and user permissions that a removal would delete, for confirmation before
    /// RemoveAsync.
    /// </summary>
    public async Task<SharedFolderRemovalImpact> ReadRemovalImpactAsync(Guid id, CancellationToken cancellationToken)
    {
        var mediaCount = await database.Media.CountAsync(item => item.SharedFolderId == id, cancellationToken);
        var permissionCount = await database.UserFolderPermissions.CountAsync(item => item.SharedFolderId == id, cancellationToken);
        return new(mediaCount, permissionCount);
    }
    public async Task<SharedFoldersResponse> ReadAsync(CancellationToken cancellationToken)
    {
        // Hides removed folders, folders whose first local scan has not run, and folders of
        // removed workers; coordinator folders have a null WorkerId and pass the worker test.
        var folders = await database.SharedFolders.AsNoTracking().Where(folder => folder.ApprovalState != SharedFolderApprovalState.Removed && !folder.ScanPending && (folder.WorkerId == null || database.Workers.Any(worker => worker.Id == folder.WorkerId && worker.RegistrationState != WorkerRegistrationState.Removed))).OrderBy(folder => folder.Name).ToListAsync(cancellationToken);
        var workers = await database.Workers.AsNoTracking().Where(worker => worker.RegistrationState != WorkerRegistrationState.Removed).OrderBy(worker => worker.Name).ToListAsync(cancellationToken);
        var workerById = workers.ToDictionary(worker => worker.Id);
        // Coordinator folders look up Guid.Empty, which matches no worker, so ToReadModel gets
        // null for them.
        return new(BuildMachines(folders, workers), folders.Select(folder => ToReadModel(folder, workerById.GetValueOrDefault(folder.WorkerId ?? Guid.Empty))).ToList());
    }
    public async Task ScanLocalAsync(Guid id, CancellationToken cancellationToken)
    {
        var folder = await database.SharedFolders.FindAsync([id], cancellationToken);
        // Only coordinator folders have a LocalPath, so worker folders and rejected or removed
        // ones are skipped.
        if (folder?.LocalPath is null || folder.ApprovalState is SharedFolderApprovalState.Rejected or SharedFolderApprovalState.Removed) return;
        var scan = scanner.Scan(folder.LocalPath);
        // An unchanged scan is skipped unless ScanPending is set, so the first scan after adding
        // always saves and clears the flag.
        if (Same(folder, scan) && !folder.ScanPending) return;
        // Local changes bump SourceRevision the same way a worker's revision would advance.
        folder.SourceRevision++;
        ApplyScan(folder, scan);
        folder.ScanPending = false;
        Change(folder);
        await database.SaveChangesAsync(cancellationToken);
    }
    /// <summary>
    /// Unlike ReadLocalAsync, rejected folders are left out here, so only pending and approved
    /// local folders are watched.
    /// </summary>
    public async Task<IReadOnlyList<SharedFolderWatchItem>> ReadLocalWatchItemsAsync(CancellationToken cancellationToken) =>
        await database.SharedFolders.AsNoTracking()
            .Where(folder => folder.Owner == SharedFolderOwner.Coordinator && folder.ApprovalState != SharedFolderApprovalState.Removed && folder.ApprovalState != SharedFolderApprovalState.Rejected && folder.LocalPath != null)
            .Select(folder => new SharedFolderWatchItem(folder.Id, folder.LocalPath!))
            .ToListAsync(cancellationToken);
    /// <summary>
    /// Resends the stored decision for every folder of the worker, removed ones included, with no
    /// filter on approval state.
    /// </summary>
    public async Task SendDecisionsAsync(Guid workerId, CancellationToken cancellationToken)
    {
        var folders = await database.SharedFolders.AsNoTracking().Where(folder => folder.WorkerId == workerId).ToListAsync(cancellationToken);
        foreach (var folder in folders) await SendDecisionAsync(folder, cancellationToken);
    }
    public Task SendAcknowledgementAsync(Guid workerId, Guid folderId, long revision, CancellationToken cancellationToken) => SendAsync(workerId, new("SharedFolderAcknowledgement", SharedFolderAcknowledgement: new(folderId, revision)), cancellationToken);
    /// <summary>
    /// Returns null when the folder does not exist; if it already has the requested state the call
    /// is a repeat that reruns removal cleanup and resends the decision without changing Version.
    /// </summary>
    private async Task<SharedFolderDecision?> DecideAsync(Guid id, SharedFolderApprovalState state, CancellationToken cancellationToken)
    {
        var folder = await database.SharedFolders.FindAsync([id], cancellationToken);
        if (folder is null) return null;
        // The repeat path deletes permissions directly with ExecuteDeleteAsync because nothing is
        // saved through the context afterwards.
        if (folder.ApprovalState == state) { if (state == SharedFolderApprovalState.Removed) { await media.RemoveFolderAsync(id, cancellationToken); await database.UserFolderPermissions.Where(item => item.SharedFolderId == id).ExecuteDeleteAsync(cancellationToken); } await SendDecisionAsync(folder, cancellationToken); return new(folder.Id, state, folder.Version); }
        // Throws for Removed folders changing to anything else and for moves between Approved and
        // Rejected.
        if (!CanChangeApproval(folder.ApprovalState, state)) throw new InvalidOperationException("Shared folder approval transition is invalid.");
        folder.ApprovalState = state;
        folder.DecidedAt = clock.GetUtcNow();
        // Here permissions are removed through the tracked set, so they are deleted in the same
        // SaveChangesAsync as the approval change and the outbox row.
        if (state == SharedFolderApprovalState.Removed) { folder.RemovedAt = clock.GetUtcNow(); await media.RemoveFolderAsync(id, cancellationToken); var removedAssignments = await database.UserFolderPermissions.Where(item => item.SharedFolderId == id).ToListAsync(cancellationToken); database.UserFolderPermissions.RemoveRange(removedAssignments); }
        Change(folder);
        await database.SaveChangesAsync(cancellationToken);
        // Sending only after the save means a failed save sends nothing to the worker.
        await SendDecisionAsync(folder, cancellationToken);
        return new(folder.Id, state, folder.Version);
    }
    private async Task SendDecisionAsync(SharedFolderRecord folder, CancellationToken cancellationToken)
    {
        // Coordinator-owned folders have no worker, so no message is sent for them.
        if (folder.WorkerId is not { } workerId) return;
        await SendAsync(workerId, new("SharedFolderDecision", SharedFolderDecision: new(folder.Id, folder.ApprovalState, folder.Version)), cancellationToken);
    }
    private Task SendAsync(Guid workerId, WorkerConnectionMessage message, CancellationToken cancellationToken) => connections.SendAsync(workerId, JsonSerializer.SerializeToUtf8Bytes(message), cancellationToken);
    /// <summary>
    /// The coordinator entry comes first and is always Online; each non-removed worker follows with
    /// its live status from the registry and the count of folders visible in ReadAsync.
    /// </summary>
    private IReadOnlyList<SharedFolderMachine> BuildMachines(IReadOnlyList<SharedFolderRecord> folders, IReadOnlyList<WorkerRecord> workers)
    {
        var coordinatorFolders = folders.Count(folder => folder.Owner == SharedFolderOwner.Coordinator);
        var machines = new List<SharedFolderMachine> { new("coordinator", Environment.MachineName, "Coordinator", "Online", coordinatorFolders) };
        machines.AddRange(workers.Select(worker => new SharedFolderMachine(worker.Id.ToString(), worker.Name, "Worker", connections.IsOnline(worker.Id) ? "Online" : "Offline", folders.Count(folder => folder.WorkerId == worker.Id))));
        return machines;
    }
    private SharedFolderReadModel ToReadModel(SharedFolderRecord folder, WorkerRecord? worker)
    {
        var owner = folder.Owner == SharedFolderOwner.Coordinator ? "Coordinator" : "Worker";
        // Coordinator folders report the fixed id "coordinator"; a worker folder without WorkerId
        // reports an empty string.
        var workerId = folder.Owner == SharedFolderOwner.Coordinator ? "coordinator" : folder.WorkerId?.ToString() ?? string.Empty;
        var machine = folder.Owner == SharedFolderOwner.Coordinator ? Environment.MachineName : worker?.Name ?? "—";
        // Coordinator folders always show Online; worker folders show Online only while their
        // worker is connected.
        var online = folder.Owner == SharedFolderOwner.Coordinator || folder.WorkerId is { } id && connections.IsOnline(id);
        return new(folder.Id, folder.Name, workerId, machine, owner, online ? "Online" : "Offline", folder.ApprovalState, folder.State, folder.ProxyState, folder.AiState, folder.AccessState, folder.FileCount, folder.TotalSizeBytes, folder.CreatedAt);
    }
    private async Task<SharedFolderRecord> CreateLocalAsync(string path, string identity, CancellationToken cancellationToken)
    {
        // SingleAsync throws unless exactly one settings row exists; new folders take their proxy
        // resolution from it.
        var settings = await database.Settings.AsNoTracking().SingleAsync(cancellationToken);
        // Trailing separators are trimmed first so that a path such as "/media/shows/" is named
        // "shows" rather than an empty string.
        return new() { Id = Guid.NewGuid(), Owner = SharedFolderOwner.Coordinator, Name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), LocalPathIdentity = identity, LocalPath = path, ApprovalState = SharedFolderApprovalState.Pending, State = SharedFolderState.Pending, ProxyResolution = settings.ProxyResolution, CreatedAt = clock.GetUtcNow() };
    }
    /// <summary>
    /// Callers must run this after every edit and before SaveChangesAsync, so State, Version and
    /// the outbox row are saved in the same commit.
    /// </summary>
    private void Change(SharedFolderRecord folder)
    {
        folder.State = SharedFolderStateRules.Calculate(folder);
        folder.Version++;
        database.FrontendOutbox.Add(new() { Type = "SharedFolderChanged", EntityId = folder.Id, Version = folder.Version, Payload = JsonSerializer.Serialize(new { folder.Id }), CreatedAt = clock.GetUtcNow() });
    }
    /// <summary>
    /// Pending may become Approved, Rejected or Removed; Approved and Rejected may only become
    /// Removed; Removed may not change.
    /// </summary>
    private static bool CanChangeApproval(SharedFolderApprovalState current, SharedFolderApprovalState next) =>
        current == SharedFolderApprovalState.Pending && next is SharedFolderApprovalState.Approved or SharedFolderApprovalState.Rejected or SharedFolderApprovalState.Removed || current is SharedFolderApprovalState.Approved or SharedFolderApprovalState.Rejected && next == SharedFolderApprovalState.Removed;
    private static void ApplyScan(SharedFolderRecord folder, SharedFolderScan scan) { folder.Name = scan.Name; folder.FileCount = scan.FileCount; folder.TotalSizeBytes = scan.TotalSizeBytes; folder.AccessState = scan.AccessState; }
    /// <summary>
    /// Compares exactly the fields ApplyScan writes, so a scan that would change nothing is
    /// detected.
    /// </summary>
    private static bool Same(SharedFolderRecord folder, SharedFolderScan scan) => folder.Name == scan.Name && folder.FileCount == scan.FileCount && folder.TotalSizeBytes == scan.TotalSizeBytes && folder.AccessState == scan.AccessState;
    private static LocalSharedFolder ToLocal(SharedFolderRecord folder) => new(folder.Id, folder.Name, folder.LocalPath ?? string.Empty, folder.ApprovalState, folder.FileCount, folder.TotalSizeBytes, folder.AccessState);
    /// <summary>
    /// Null counts pass, since a null never matches "is &lt; 0"; the name may have at most 260
    /// characters and the path identity at most 512.
    /// </summary>
    private static void Validate(SharedFolderRequest request) { if (request.SharedFolderId == Guid.Empty || request.Revision <= 0 || string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 260 || string.IsNullOrWhiteSpace(request.LocalPathIdentity) || request.LocalPathIdentity.Length > 512 || request.FileCount is < 0 || request.TotalSizeBytes is < 0 || !ProxyResolutions.IsValid(request.ProxyResolution)) throw new InvalidOperationException("Shared folder request is invalid."); }
    private static void Validate(SharedFolderSummaryUpdate summary) { if (summary.SharedFolderId == Guid.Empty || summary.Revision <= 0 || summary.FileCount is < 0 || summary.TotalSizeBytes is < 0) throw new InvalidOperationException("Shared folder update is invalid."); }
    /// <summary>
    /// Static, so every instance of the service shares one gate and worker removals never run in
    /// parallel.
    /// </summary>
    private static readonly SemaphoreSlim WorkerRemovalGate = new(1, 1);
}
