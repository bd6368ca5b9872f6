namespace Nexus.SharedFolders;

/// <summary>
/// Pairs a watched shared folder's identifier with its local path; the worker and the coordinator
/// both watch their folders through it.
/// </summary>
public sealed record SharedFolderWatchItem(Guid Id, string Path);
