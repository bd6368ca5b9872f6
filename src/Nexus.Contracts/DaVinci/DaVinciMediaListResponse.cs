using Nexus.Contracts.Media;

namespace Nexus.Contracts.DaVinci;

/// <summary>The media list that matches a filter.</summary>
public sealed record DaVinciMediaListResponse(
    IReadOnlyList<DaVinciMediaItem> Items,
    int Total,
    IReadOnlyList<MediaFilterOption> Machines,
    IReadOnlyList<MediaFilterOption> Folders,
    IReadOnlyList<string> Tags,
    IReadOnlyList<MediaOwnerOption> Owners);
