namespace Nexus.Coordinator.Service.Features.SharedFolders;

/// <summary>
/// Pairs a watched local folder's identifier with its path.
/// </summary>
public sealed record LocalFolderWatchItem(Guid Id, string Path);
