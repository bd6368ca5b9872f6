/*
 * Immutable record for one shared folder, compared by value; file count, total size and access
 * state may be null.
 */
namespace Nexus.Contracts.SharedFolders;

public sealed record LocalSharedFolder(
    Guid Id,
    string Name,
    string Path,
    SharedFolderApprovalState ApprovalState,
    int? FileCount,
    long? TotalSizeBytes,
    SharedFolderAccessState? AccessState);
