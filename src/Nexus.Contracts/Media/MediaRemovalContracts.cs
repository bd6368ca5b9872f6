namespace Nexus.Contracts.Media;

/// <summary>
/// Confirms removal of a media item at the given processing version.
/// </summary>
public sealed record MediaRemovalConfirmation(
    Guid MediaId,
    int ProcessingVersion);

/// <summary>
/// Signals the removal of a media asset.
/// </summary>
public sealed record MediaRemoved(
    Guid MediaId,
    Guid SharedFolderId,
    int ProcessingVersion);
