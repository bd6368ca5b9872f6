/*
 * Folder scan result; count and size are set only when access is Ok.
 */
using Nexus.Contracts.SharedFolders;

namespace Nexus.SharedFolders;

public sealed record SharedFolderScan(
    string Name,
    int? FileCount,
    long? TotalSizeBytes,
    SharedFolderAccessState AccessState);
