namespace Nexus.Contracts.Media;

/// <summary>
/// List of media items with the total count.
/// </summary>
public sealed record MediaListResponse(
    IReadOnlyList<MediaReadModel> Items,
    int Total);
