namespace Nexus.Contracts.Media;

/// <summary>
/// Processing state of a media item.
/// </summary>
/// <param name="MediaId">Media ID.</param>
/// <param name="ProcessingVersion">Processing version represented by the update.</param>
/// <param name="Revision">Catalog revision.</param>
/// <param name="MediaStatus">Media catalog status.</param>
/// <param name="ThumbnailAvailable">Whether the thumbnail is available.</param>
/// <param name="ProxyStatus">Proxy state when present.</param>
/// <param name="AiStatus">AI state when present.</param>
/// <param name="Progress">Progress when present.</param>
/// <param name="Error">Error message when failed.</param>
public sealed record MediaProcessingUpdate(
    Guid MediaId,
    int ProcessingVersion,
    long Revision,
    MediaCatalogStatus MediaStatus,
    bool ThumbnailAvailable,
    ProxyState? ProxyStatus,
    AiState? AiStatus,
    double? Progress,
    string? Error);
