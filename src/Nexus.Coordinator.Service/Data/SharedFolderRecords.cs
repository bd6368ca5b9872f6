using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;

namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// A shared folder of the coordinator itself (LocalPath set) or of a worker (WorkerId set);
/// Version rises with every change and SourceRevision with every source message.
/// </summary>
public sealed class SharedFolderRecord
{
    public Guid Id { get; set; }
    public SharedFolderOwner Owner { get; set; }
    public Guid? WorkerId { get; set; }
    public required string Name { get; set; }
    public required string LocalPathIdentity { get; set; }
    public string? LocalPath { get; set; }
    public SharedFolderApprovalState ApprovalState { get; set; }
    public SharedFolderState State { get; set; }
    public SharedFolderAccessState? AccessState { get; set; }
    public SharedFolderProcessState? ProxyState { get; set; }
    public SharedFolderProcessState? AiState { get; set; }
    public string? ProxyResolution { get; set; }
    public int? FileCount { get; set; }
    public long? TotalSizeBytes { get; set; }
    public int CommittedFileCount { get; set; }
    public bool ScanPending { get; set; }
    public long SourceRevision { get; set; }
    public long Version { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
    public DateTimeOffset? RemovedAt { get; set; }
}

/// <summary>
/// One file of a coordinator-owned folder on its way into the catalogue; State is the text
/// Queued, Processing, Ready, Completed or Failed.
/// </summary>
public sealed class LocalMediaPreparationRecord
{
    public Guid Id { get; set; }
    public Guid SharedFolderId { get; set; }
    public Guid MediaId { get; set; }
    public int ProcessingVersion { get; set; }
    public string? RelativePath { get; set; }
    public string? SourcePath { get; set; }
    public long? SourceFileSize { get; set; }
    public DateTimeOffset? SourceModifiedAt { get; set; }
    public string? SourceChecksum { get; set; }
    public string? MediaType { get; set; }
    public string? TemporaryDirectory { get; set; }
    public required string State { get; set; }
    public string? LastError { get; set; }
    public ProxyState? ProxyState { get; set; }
    public AiState? AiState { get; set; }
    public string? ProxyResolution { get; set; }
    public Guid? ProxyOperationId { get; set; }
    public string? ProxyError { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
