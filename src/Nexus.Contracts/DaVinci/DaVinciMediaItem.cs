using Nexus.Contracts.Media;

namespace Nexus.Contracts.DaVinci;

/// <summary>A media item as the DaVinci plugin lists it.</summary>
public sealed record DaVinciMediaItem(
    Guid MediaId,
    int ProcessingVersion,
    string? SourceChecksum,
    string FileName,
    MediaFileType MediaType,
    string MediaKind,
    string Status,
    long FileSize,
    double? Duration,
    int? Width,
    int? Height,
    string? FolderName,
    string MachineName,
    DateTimeOffset CreatedAt,
    string? ThumbnailUrl,
    ProxyState? ProxyStatus,
    string? ProxyResolution,
    string? ProxyUrl,
    string? OriginalUrl,
    string Availability,
    IReadOnlyList<string>? AiTags,
    IReadOnlyList<string>? UserTags,
    string? OwnerDisplayName);
