using Nexus.Contracts.Workers;

namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// A paired worker; Version rises with every change and is copied into its outbox rows.
/// </summary>
public sealed class WorkerRecord
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public required byte[] PublicKey { get; set; }
    public WorkerRegistrationState RegistrationState { get; set; }
    public long Version { get; set; }
    public DateTimeOffset RegisteredAt { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public DateTimeOffset? RemovedAt { get; set; }
    public DateTimeOffset? LastStatusAt { get; set; }
    public DateTimeOffset? LastDisconnectedAt { get; set; }
}

/// <summary>
/// The last system facts a worker reported; one row per worker.
/// </summary>
public sealed class WorkerSystemInformation
{
    public Guid WorkerId { get; set; }
    public string? OperatingSystem { get; set; }
    public string? Architecture { get; set; }
    public string? ProductVersion { get; set; }
    public string? BuildRevision { get; set; }
    public string? CpuModel { get; set; }
    public int? CpuLogicalProcessorCount { get; set; }
    public long? TotalMemoryBytes { get; set; }
    public string? WorkingStorageAccessState { get; set; }
    public long? WorkingStorageTotalBytes { get; set; }
    public long? WorkingStorageFreeBytes { get; set; }
    public string? AiReadiness { get; set; }
    public bool? AiEnabled { get; set; }
    public string? AiPreparationGroupsJson { get; set; }
    public int SharedFolderCount { get; set; }
    public int? MetadataAndThumbnailCount { get; set; }
    public int? ProxyCount { get; set; }
    public int? AiCount { get; set; }
    public int? UploadCount { get; set; }
}

public sealed class WorkerGpu
{
    public Guid Id { get; set; }
    public Guid WorkerId { get; set; }
    public required string Model { get; set; }
    public long? VideoMemoryBytes { get; set; }
    public required string DriverVersion { get; set; }
}
