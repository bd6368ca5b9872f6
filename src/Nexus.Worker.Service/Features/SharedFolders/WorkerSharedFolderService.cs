using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.SharedFolders;
using Nexus.Worker.Service.Data;

namespace Nexus.Worker.Service.Features.SharedFolders;

/// <summary>
/// The worker's own shared folders and their half of the folder protocol. Every local change bumps
/// Revision; a folder whose Revision is ahead of LastSentRevision has an update to send until the
/// coordinator acknowledges that revision. A folder the coordinator never acknowledged goes as a
/// SharedFolderRequest (which resets its approval there to Pending), a known one as a summary, and a
/// removal as RemoveSharedFolder.
/// </summary>
public sealed class WorkerSharedFolderService(IServiceScopeFactory scopes, SharedFolderScanner scanner)
{
    public async Task<IReadOnlyList<LocalSharedFolder>> ReadAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        return (await Database(scope).SharedFolders.AsNoTracking()
            .Where(folder => folder.ApprovalState != SharedFolderApprovalState.Removed && !folder.RemovalRequested)
            .OrderBy(folder => folder.Name)
            .ToListAsync(cancellationToken))
            .Select(ToLocal)
            .ToList();
    }

    public async Task<LocalSharedFolder> AddAsync(string path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Select a folder.");
        var fullPath = Path.GetFullPath(path.Trim());
        if (scanner.Validate(fullPath) is not SharedFolderAccessState.Ok) throw new InvalidOperationException("The selected folder cannot be read.");
        var identity = SharedFolderIdentity.Create(fullPath);
        await using var scope = scopes.CreateAsyncScope();
        var database = Database(scope);
        var folder = await database.SharedFolders.SingleOrDefaultAsync(item => item.PathIdentity == identity, cancellationToken);
        // An active folder at the same path is returned unchanged; a rejected or removed one, or
        // one whose removal is still on its way, is reused and offered again.
        if (folder is not null && !Inactive(folder) && !folder.RemovalRequested) return ToLocal(folder);
        var active = await database.SharedFolders.AsNoTracking()
            .Where(item => item.ApprovalState != SharedFolderApprovalState.Rejected && item.ApprovalState != SharedFolderApprovalState.Removed && !item.RemovalRequested)
            .Select(item => item.Path)
            .ToListAsync(cancellationToken);
        if (active.Any(existing => SharedFolderPath.Overlaps(existing, fullPath))) throw new InvalidOperationException("This folder overlaps an existing shared folder.");
        var resolution = await database.Settings.AsNoTracking().Select(item => item.ProxyResolution).FirstOrDefaultAsync(cancellationToken) ?? ProxyResolutions.Default;
        if (folder is null)
        {
            folder = new SharedFolderSetting
            {
                Id = Guid.NewGuid(),
                Path = fullPath,
                PathIdentity = identity,
                Name = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                ProxyResolution = resolution,
            };
            database.SharedFolders.Add(folder);
        }
        folder.ApprovalState = SharedFolderApprovalState.Pending;
        folder.ProxyResolution = resolution;
        folder.FileCount = null;
        folder.TotalSizeBytes = null;
        folder.AccessState = null;
        folder.ProxyState = null;
        folder.AiState = null;
        folder.RemovalRequested = false;
        folder.ScanPending = true;
        // Not yet acknowledged, so the next send is a fresh request under a higher revision.
        folder.LastSentRevision = 0;
        folder.DecisionRevision = 0;
        folder.Revision++;
        await database.SaveChangesAsync(cancellationToken);
        return ToLocal(folder);
    }

    /// <summary>
    /// A folder the coordinator has acknowledged stays until the coordinator confirms the removal;
    /// one it never heard of is removed here at once, as the coordinator refuses removals of folders
    /// it does not know.
    /// </summary>
    public async Task RequestRemovalAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = Database(scope);
        var folder = await database.SharedFolders.SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (folder is null || folder.ApprovalState == SharedFolderApprovalState.Removed || folder.RemovalRequested)
            throw new InvalidOperationException("Shared folder was not found.");
        if (folder.LastSentRevision == 0)
            folder.ApprovalState = SharedFolderApprovalState.Removed;
        else
            folder.RemovalRequested = true;
        folder.Revision++;
        await database.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<SharedFolderWatchItem>> ReadWatchItemsAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await Database(scope).SharedFolders.AsNoTracking()
            .Where(folder => folder.ApprovalState != SharedFolderApprovalState.Removed && folder.ApprovalState != SharedFolderApprovalState.Rejected && !folder.RemovalRequested)
            .Select(folder => new SharedFolderWatchItem(folder.Id, folder.Path))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// An unchanged scan is skipped, except the first after adding, which clears ScanPending.
    /// </summary>
    public async Task ScanAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = Database(scope);
        var folder = await database.SharedFolders.SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (folder is null || Inactive(folder) || folder.RemovalRequested) return;
        var scan = scanner.Scan(folder.Path);
        if (folder.FileCount == scan.FileCount && folder.TotalSizeBytes == scan.TotalSizeBytes && folder.AccessState == scan.AccessState && !folder.ScanPending) return;
        folder.FileCount = scan.FileCount;
        folder.TotalSizeBytes = scan.TotalSizeBytes;
        folder.AccessState = scan.AccessState;
        folder.ScanPending = false;
        folder.Revision++;
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The decision's Revision is the coordinator's folder version: an older or repeated one is
    /// ignored. Decisions for a folder not yet acknowledged predate its current request and are
    /// ignored too, since the acknowledgement always arrives before any decision on that request.
    /// </summary>
    public async Task ApplyDecisionAsync(SharedFolderDecision decision, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = Database(scope);
        var folder = await database.SharedFolders.SingleOrDefaultAsync(item => item.Id == decision.SharedFolderId, cancellationToken);
        if (folder is null || folder.LastSentRevision == 0 || decision.Revision <= folder.DecisionRevision) return;
        folder.ApprovalState = decision.ApprovalState;
        folder.DecisionRevision = decision.Revision;
        await database.SaveChangesAsync(cancellationToken);
    }

    public async Task MarkSentAsync(Guid id, long revision, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = Database(scope);
        var folder = await database.SharedFolders.SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (folder is null || revision <= folder.LastSentRevision) return;
        folder.LastSentRevision = Math.Min(revision, folder.Revision);
        await database.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<OutgoingSharedFolderUpdate>> ReadOutgoingAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var folders = await Database(scope).SharedFolders.AsNoTracking()
            .Where(folder => folder.Revision > folder.LastSentRevision && folder.ApprovalState != SharedFolderApprovalState.Removed)
            .ToListAsync(cancellationToken);
        return folders.Select(folder => new OutgoingSharedFolderUpdate(folder.Id, folder.Revision,
            folder.RemovalRequested
                ? new WorkerConnectionMessage("RemoveSharedFolder", RemoveSharedFolder: new RemoveSharedFolderRequest(folder.Id, folder.Revision))
                : folder.LastSentRevision == 0
                    ? new WorkerConnectionMessage("SharedFolderRequest", SharedFolderRequest: new SharedFolderRequest(
                        folder.Id, folder.Revision, folder.Name, folder.PathIdentity, folder.FileCount, folder.TotalSizeBytes, folder.AccessState, folder.ProxyResolution))
                    : new WorkerConnectionMessage("SharedFolderSummary", SharedFolderSummary: new SharedFolderSummaryUpdate(
                        folder.Id, folder.Revision, folder.FileCount, folder.TotalSizeBytes, folder.AccessState, folder.ProxyState, folder.AiState))))
            .ToList();
    }

    public async Task UpdateProxyStateAsync(Guid id, SharedFolderProcessState? state, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = Database(scope);
        var folder = await database.SharedFolders.SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (folder is null || folder.ProxyState == state) return;
        folder.ProxyState = state;
        folder.Revision++;
        await database.SaveChangesAsync(cancellationToken);
    }

    private static WorkerDbContext Database(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

    private static bool Inactive(SharedFolderSetting folder) =>
        folder.ApprovalState is SharedFolderApprovalState.Rejected or SharedFolderApprovalState.Removed;

    private static LocalSharedFolder ToLocal(SharedFolderSetting folder) =>
        new(folder.Id, folder.Name, folder.Path, folder.ApprovalState, folder.FileCount, folder.TotalSizeBytes, folder.AccessState);
}
