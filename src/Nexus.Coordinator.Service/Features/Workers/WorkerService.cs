/*
 * Keeps worker registrations and their latest reported machine facts in the coordinator database,
 * and builds the machine list that the frontend reads, with the coordinator itself listed first.
 * RegisterAsync and UpdateStatusAsync share one path: they bump the worker's Version, merge the
 * reported facts with MergeStatusAsync, queue a frontend outbox row with AddOutbox, then save
 * once. That single save commits the worker row, facts, GPU rows and notification together.
 * SetOfflineAsync checks the live connection registry before it records a disconnect.
 * ReadMachinesAsync loads workers, facts, GPUs and folder counts into dictionaries keyed by worker
 * id, and AI preparation groups round-trip through a JSON text column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Data;
using Nexus.SystemInformation;
using WorkerSystemFacts = Nexus.Coordinator.Service.Data.WorkerSystemInformation;
using WorkerSystemInformation = Nexus.Contracts.Workers.WorkerSystemInformation;

namespace Nexus.Coordinator.Service.Features.Workers;

/// <summary>
/// Application service that owns worker identity facts and projections.
/// </summary>
public sealed class WorkerService
{
    private readonly CoordinatorDbContext database;
    private readonly WorkerConnectionRegistry connections;
    private readonly MachineInformationReader localInformation;
    /// <summary>
    /// Supplies the coordinator machine's own AI status for the machine list.
    /// </summary>
    private readonly Nexus.Coordinator.Service.Features.Ai.CoordinatorAiService localAi;
    /// <summary>
    /// Reconciles AI operations reported by a worker and takes work back from a worker that goes
    /// offline.
    /// </summary>
    private readonly Nexus.Coordinator.Service.Features.Ai.AiProcessingService ai;
    /// <summary>
    /// Source of every timestamp written here.
    /// </summary>
    private readonly TimeProvider clock;

    /// <summary>
    /// Initializes the service.
    /// </summary>
    public WorkerService(
        CoordinatorDbContext database,
        WorkerConnectionRegistry connections,
        MachineInformationReader localInformation,
        Nexus.Coordinator.Service.Features.Ai.CoordinatorAiService localAi,
        Nexus.Coordinator.Service.Features.Ai.AiProcessingService ai,
        TimeProvider clock)
    {
        this.database = database;
        this.connections = connections;
        this.localInformation = localInformation;
        this.localAi = localAi;
        this.ai = ai;
        this.clock = clock;
    }

    /// <summary>
    /// Registers or updates a worker.
    /// </summary>
    public async Task<WorkerRecord> RegisterAsync(RegisterWorkerRequest request, CancellationToken cancellationToken)
    {
        // An existing row must carry the same public key, compared in fixed time; a mismatch
        // throws before anything is changed.
        var worker = await database.Workers.FindAsync([request.WorkerId], cancellationToken);
        // Invalid base64 throws here, before any change is staged.
        var key = Convert.FromBase64String(request.PublicKey);
        if (worker is not null &&
            !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(worker.PublicKey, key))
        {
            throw new InvalidOperationException("Worker identity does not match the registered key.");
        }

        // RegisteredAt is set only when the row is first created; later registrations keep it.
        if (worker is null)
        {
            worker = new WorkerRecord
            {
                Id = request.WorkerId,
                Name = request.Name.Trim(),
                PublicKey = key,
                RegistrationState = WorkerRegistrationState.Pending,
                RegisteredAt = clock.GetUtcNow()
            };
            database.Workers.Add(worker);
        }
        else if (worker.RegistrationState == WorkerRegistrationState.Removed)
        {
            // A removed worker that registers again must be approved again, so it returns to
            // Pending and loses its approval and removal times. Pending and Approved workers keep
            // their state.
            worker.RegistrationState = WorkerRegistrationState.Pending;
            worker.ApprovedAt = null;
            worker.RemovedAt = null;
        }

        // The trimmed name is rewritten on every registration, so a worker can rename itself by
        // registering again.
        worker.Name = request.Name.Trim();
        // Version is bumped before AddOutbox so that the outbox row carries the new value.
        worker.Version++;
        // GPU rows are replaced only when the report includes a GPU list; a null list keeps the
        // stored GPUs.
        await MergeStatusAsync(
            worker,
            request.SystemInformation,
            request.SharedFolderCount,
            request.ActiveProcessingCounts,
            request.SystemInformation.Gpus is not null,
            cancellationToken);
        AddOutbox(worker);
        // Nothing staged above reaches the database until this single save.
        await database.SaveChangesAsync(cancellationToken);
        return worker;
    }

    /// <summary>
    /// Updates an approved worker from reconnect, keepalive, or operator refresh.
    /// </summary>
    public async Task UpdateStatusAsync(Guid workerId, WorkerStatusUpdate update, CancellationToken cancellationToken)
    {
        var worker = await database.Workers.FindAsync([workerId], cancellationToken) ??
            throw new InvalidOperationException("Worker was not found.");
        // Only approved workers may report status; pending or removed workers get an exception.
        if (worker.RegistrationState != WorkerRegistrationState.Approved)
        {
            throw new InvalidOperationException("Worker is not approved.");
        }

        // LastStatusAt is set only here, so a worker that has only registered has none.
        worker.LastStatusAt = clock.GetUtcNow();
        worker.Version++;
        await MergeStatusAsync(
            worker,
            update.SystemInformation,
            update.SharedFolderCount,
            update.ActiveProcessingCounts,
            update.SystemInformation.Gpus is not null,
            cancellationToken);
        AddOutbox(worker);
        await database.SaveChangesAsync(cancellationToken);
        // AI inventory is reconciled after the save, and a missing inventory is passed on as an
        // empty list.
        await ai.ReconcileWorkerInventoryAsync(
            workerId,
            update.AiOperations ?? Array.Empty<AiOperationInventoryItem>(),
            cancellationToken);
    }

    /// <summary>
    /// Marks an execution-only connection closed unless another connection already replaced it.
    /// </summary>
    public async Task SetOfflineAsync(Guid workerId, CancellationToken cancellationToken)
    {
        // A newer connection may have replaced the closed one; while the registry still reports
        // the worker online, nothing is recorded and no AI work is returned.
        if (connections.IsOnline(workerId))
        {
            return;
        }

        // AI work is returned before the lookup, so it happens even for a worker id with no row.
        await ai.ReturnWorkerAsync(workerId, cancellationToken);
        var worker = await database.Workers.FindAsync([workerId], cancellationToken);
        // An unknown worker is ignored without error.
        if (worker is null)
        {
            return;
        }

        worker.LastDisconnectedAt = clock.GetUtcNow();
        worker.Version++;
        AddOutbox(worker);
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the machine universe for the frontend.
    /// </summary>
    public async Task<MachinesResponse> ReadMachinesAsync(CancellationToken cancellationToken)
    {
        // Removed workers are left out of the list, and the rest are sorted by name.
        var workers = await database.Workers.AsNoTracking()
            .Where(item => item.RegistrationState != WorkerRegistrationState.Removed)
            .OrderBy(item => item.Name)
            .ToListAsync(cancellationToken);
        var facts = await database.WorkerSystemInformation.AsNoTracking()
            .ToDictionaryAsync(item => item.WorkerId, cancellationToken);
        var gpus = await database.WorkerGpus.AsNoTracking()
            .GroupBy(item => item.WorkerId)
            .ToDictionaryAsync(group => group.Key, group => group.ToList(), cancellationToken);
        // The query is deferred and runs twice: once to count coordinator-owned folders (null
        // WorkerId) and once grouped per worker. Removed and rejected folders are excluded from
        // both.
        var activeFolders = database.SharedFolders.AsNoTracking()
            .Where(folder => folder.ApprovalState != SharedFolderApprovalState.Removed &&
                folder.ApprovalState != SharedFolderApprovalState.Rejected);
        var coordinatorFolders = await activeFolders.CountAsync(folder => folder.WorkerId == null, cancellationToken);
        var folderCounts = await activeFolders
            .Where(folder => folder.WorkerId != null)
            .GroupBy(folder => folder.WorkerId!.Value)
            .ToDictionaryAsync(group => group.Key, group => group.Count(), cancellationToken);
        var aiStatus = await localAi.ReadMachineStatusAsync(cancellationToken);
        // A worker with no facts, GPU rows or folders gets null, null and 0 from
        // GetValueOrDefault.
        return new MachinesResponse(
            CoordinatorMachine(coordinatorFolders, aiStatus),
            workers.Select(worker => ToReadModel(
                    worker,
                    facts.GetValueOrDefault(worker.Id),
                    gpus.GetValueOrDefault(worker.Id),
                    folderCounts.GetValueOrDefault(worker.Id)))
                .ToList());
    }

    /// <summary>
    /// Reads the database effects of removing a worker.
    /// </summary>
    public async Task<WorkerRemovalImpact> ReadRemovalImpactAsync(Guid workerId, CancellationToken cancellationToken)
    {
        // Deferred subquery, used both for the count and inside the media query. Only removed
        // folders are excluded here, so rejected folders still count.
        var folderIds = database.SharedFolders
            .Where(item => item.WorkerId == workerId && item.ApprovalState != SharedFolderApprovalState.Removed)
            .Select(item => item.Id);
        var folderCount = await folderIds.CountAsync(cancellationToken);
        // Media with a source location on this worker and media stored in its folders are unioned.
        // For example, media A with a location and a folder, plus media B only in a folder, gives
        // 2.
        var mediaCount = await database.MediaSourceLocations.Where(item => item.WorkerId == workerId).Select(item => item.MediaId)
            .Union(database.Media.Where(item => item.SharedFolderId != null && folderIds.Contains(item.SharedFolderId!.Value)).Select(item => item.Id))
            .Distinct()
            .CountAsync(cancellationToken);
        return new WorkerRemovalImpact(folderCount, mediaCount);
    }

    /// <summary>
    /// Stages changes only; the caller saves them.
    /// </summary>
    private async Task MergeStatusAsync(
        WorkerRecord worker,
        WorkerSystemInformation source,
        int folderCount,
        WorkerActiveProcessingCounts counts,
        bool replaceGpus,
        CancellationToken cancellationToken)
    {
        var facts = await database.WorkerSystemInformation.FindAsync([worker.Id], cancellationToken);
        if (facts is null)
        {
            facts = new WorkerSystemFacts { WorkerId = worker.Id };
            database.WorkerSystemInformation.Add(facts);
        }

        // A null reported value keeps the stored one, so a partial report does not erase earlier
        // facts. For example, a null CpuModel keeps "X" if "X" was stored before.
        facts.OperatingSystem = source.OperatingSystem ?? facts.OperatingSystem;
        facts.Architecture = source.Architecture ?? facts.Architecture;
        facts.ProductVersion = source.ProductVersion ?? facts.ProductVersion;
        facts.BuildRevision = source.BuildRevision ?? facts.BuildRevision;
        facts.CpuModel = source.CpuModel ?? facts.CpuModel;
        facts.CpuLogicalProcessorCount = source.CpuLogicalProcessorCount ?? facts.CpuLogicalProcessorCount;
        facts.TotalMemoryBytes = source.TotalMemoryBytes ?? facts.TotalMemoryBytes;
        // When WorkingStorage is absent, all three storage fields keep their stored values.
        facts.WorkingStorageAccessState = source.WorkingStorage?.AccessState ?? facts.WorkingStorageAccessState;
        facts.WorkingStorageTotalBytes = source.WorkingStorage?.TotalBytes ?? facts.WorkingStorageTotalBytes;
        facts.WorkingStorageFreeBytes = source.WorkingStorage?.FreeBytes ?? facts.WorkingStorageFreeBytes;
        facts.AiReadiness = source.AiReadiness ?? facts.AiReadiness;
        facts.AiEnabled = source.AiEnabled ?? facts.AiEnabled;
        // A null or empty group list serializes to null, so the stored groups are kept rather than
        // cleared.
        facts.AiPreparationGroupsJson = ToPreparationJson(source.AiPreparationGroups) ?? facts.AiPreparationGroupsJson;
        // Counts are always overwritten, unlike the facts above, and clamped at zero: -3 is stored
        // as 0.
        facts.SharedFolderCount = Math.Max(0, folderCount);
        facts.MetadataAndThumbnailCount = Math.Max(0, counts.MetadataAndThumbnail);
        facts.ProxyCount = Math.Max(0, counts.Proxy);
        facts.AiCount = Math.Max(0, counts.Ai);
        facts.UploadCount = Math.Max(0, counts.Upload);
        if (!replaceGpus)
        {
            return;
        }

        // The old GPU rows are removed in the same pending SaveChanges that adds the new ones, so a
        // failed save keeps the stored list.
        database.WorkerGpus.RemoveRange(await database.WorkerGpus.Where(item => item.WorkerId == worker.Id).ToListAsync(cancellationToken));
        // Every new GPU row gets a fresh id, since the old rows are deleted rather than matched.
        database.WorkerGpus.AddRange(source.Gpus.Select(gpu => new WorkerGpu
        {
            Id = Guid.NewGuid(),
            WorkerId = worker.Id,
            Model = gpu.Model,
            VideoMemoryBytes = gpu.VideoMemoryBytes,
            DriverVersion = gpu.DriverVersion
        }));
    }

    /// <summary>
    /// Stages a WorkerChanged row that carries the worker's current Version; the payload holds only
    /// the id, and the caller must save.
    /// </summary>
    private void AddOutbox(WorkerRecord worker)
    {
        database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "WorkerChanged",
            EntityId = worker.Id,
            Version = worker.Version,
            Payload = JsonSerializer.Serialize(new { workerId = worker.Id }),
            CreatedAt = clock.GetUtcNow()
        });
    }

    /// <summary>
    /// Online state comes from the live connection registry at read time and is not stored. Without
    /// a facts row, all active counts are 0.
    /// </summary>
    private MachineReadModel ToReadModel(WorkerRecord worker, WorkerSystemFacts? facts, IReadOnlyList<WorkerGpu>? gpus, int sharedFolderCount) =>
        new(
            worker.Id.ToString("D"),
            worker.Name,
            "Worker",
            connections.IsOnline(worker.Id) ? "Online" : "Offline",
            worker.RegistrationState,
            ToContract(facts, gpus),
            sharedFolderCount,
            new WorkerActiveProcessingCounts(
                facts?.MetadataAndThumbnailCount ?? 0,
                facts?.ProxyCount ?? 0,
                facts?.AiCount ?? 0,
                facts?.UploadCount ?? 0),
            worker.RegisteredAt,
            worker.LastStatusAt,
            worker.LastDisconnectedAt);

    /// <summary>
    /// The storage object is null only when there is no facts row. GPUs are null rather than an
    /// empty list when the worker has no GPU rows.
    /// </summary>
    private static WorkerSystemInformation ToContract(WorkerSystemFacts? facts, IReadOnlyList<WorkerGpu>? gpus) =>
        new(
            facts?.OperatingSystem,
            facts?.Architecture,
            facts?.ProductVersion,
            facts?.BuildRevision,
            facts?.CpuModel,
            facts?.CpuLogicalProcessorCount,
            facts?.TotalMemoryBytes,
            gpus?.Select(gpu => new WorkerGpuInformation(gpu.Model, gpu.VideoMemoryBytes, gpu.DriverVersion)).ToList(),
            facts is null ? null : new WorkerStorageInformation(
                facts.WorkingStorageAccessState,
                facts.WorkingStorageTotalBytes,
                facts.WorkingStorageFreeBytes),
            facts?.AiReadiness,
            facts?.AiEnabled,
            FromPreparationJson(facts?.AiPreparationGroupsJson));

    /// <summary>
    /// Keeps at most MaxPreparationGroups groups and cuts each name to MaxGroupNameLength
    /// characters. For example, with a limit of 4, "abcdefghij" becomes "abcd". Copies are made
    /// with `with`, so the caller's list is not changed.
    /// </summary>
    private static string? ToPreparationJson(IReadOnlyList<AiPreparationGroup>? groups)
    {
        if (groups is null || groups.Count == 0)
        {
            return null;
        }

        return JsonSerializer.Serialize(groups.Take(AiMachineStatus.MaxPreparationGroups).Select(group => group with
        {
            Name = group.Name.Length <= AiMachineStatus.MaxGroupNameLength ? group.Name : group.Name[..AiMachineStatus.MaxGroupNameLength]
        }).ToList());
    }

    /// <summary>
    /// Blank or malformed JSON yields null instead of throwing, so one bad column cannot break the
    /// whole machine list.
    /// </summary>
    private static IReadOnlyList<AiPreparationGroup>? FromPreparationJson(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only JsonException is caught; other exceptions propagate.
        try
        {
            return JsonSerializer.Deserialize<List<AiPreparationGroup>>(value);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The coordinator entry uses the fixed id "coordinator", is always Online, and has no
    /// registration state, zero active counts and no timestamps. Its local system information takes
    /// the AI state as text, then AI enabled and preparation groups are overwritten from the AI
    /// status.
    /// </summary>
    private MachineReadModel CoordinatorMachine(int sharedFolderCount, AiMachineStatus ai) =>
        new("coordinator",
            Environment.MachineName,
            "Coordinator",
            "Online",
            null,
            localInformation.Read(ai.State.ToString()) with
            {
                AiEnabled = ai.Enabled,
                AiPreparationGroups = ai.PreparationGroups
            },
            sharedFolderCount,
            WorkerActiveProcessingCounts.Empty,
            null,
            null,
            null);
}
