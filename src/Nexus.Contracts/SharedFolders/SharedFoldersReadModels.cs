/*
 * Immutable read records for shared folders: a response pairs a list of machine summaries with a
 * list of folder entries, and a separate record holds the media and permission counts tied to
 * removing a folder.
 */
namespace Nexus.Contracts.SharedFolders;

public sealed record SharedFoldersResponse(
    IReadOnlyList<SharedFolderMachine> Machines,
    IReadOnlyList<SharedFolderReadModel> Folders);

public sealed record SharedFolderMachine(
    string Id,
    string Name,
    string Role,
    string ConnectionState,
    int FolderCount);

/// <summary>
/// Each folder carries its machine's id, name, role and connection state itself, so it can be shown
/// without matching it against Machines.
/// </summary>
public sealed record SharedFolderReadModel(
    Guid Id,
    string Name,
    string MachineId,
    string MachineName,
    string MachineRole,
    string ConnectionState,
    SharedFolderApprovalState ApprovalState,
    SharedFolderState State,
    SharedFolderProcessState? ProxyState,
    SharedFolderProcessState? AiState,
    SharedFolderAccessState? AccessState,
    int? FileCount,
    long? TotalSizeBytes,
    DateTimeOffset CreatedAt);

public sealed record SharedFolderRemovalImpact(
    int MediaCount,
    int PermissionCount);
