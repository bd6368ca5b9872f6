/*
 * Declares immutable message records and state enums for shared folders. Requests and summary
 * updates carry file counts, sizes and access or processing states, while decisions,
 * acknowledgements and removals identify a folder by its Guid and a revision number. Every record
 * is a positional sealed record, so equality compares all fields by value.
 */
using System.Text.Json;

namespace Nexus.Contracts.SharedFolders;

public sealed record SharedFolderRequest(
    Guid SharedFolderId,
    long Revision,
    string Name,
    string LocalPathIdentity,
    int? FileCount,
    long? TotalSizeBytes,
    SharedFolderAccessState? AccessState,
    string? ProxyResolution);

/// <summary>
/// Every field after Revision is nullable. ProxyState and AiState default to null, so callers may
/// omit them when constructing an update.
/// </summary>
public sealed record SharedFolderSummaryUpdate(
    Guid SharedFolderId,
    long Revision,
    int? FileCount,
    long? TotalSizeBytes,
    SharedFolderAccessState? AccessState,
    SharedFolderProcessState? ProxyState = null,
    SharedFolderProcessState? AiState = null);

public sealed record SharedFolderDecision(
    Guid SharedFolderId,
    SharedFolderApprovalState ApprovalState,
    long Revision);

public sealed record SharedFolderAcknowledgement(Guid SharedFolderId, long Revision);

public sealed record RemoveSharedFolderRequest(Guid SharedFolderId, long Revision);

public sealed record AddLocalSharedFolderRequest(string Path);

public enum SharedFolderState
{
    Pending,
    Processing,
    Ready,
    Failed,
}

public enum SharedFolderApprovalState
{
    Pending,
    Approved,
    Rejected,
    Removed,
}

public enum SharedFolderAccessState
{
    Ok,
    Missing,
    Denied,
}

public enum SharedFolderProcessState
{
    Completed,
    Processing,
    Failed,
}

public enum SharedFolderOwner
{
    Coordinator,
    Worker,
}
