/*
 * Turns the media grid's comma-separated query-string filters into a MediaQuery. From splits each
 * list, maps origin to a kind, and parses the file type and id lists. The words "coordinator"
 * among machine ids and "workspace" among folder ids set their own flags.
 */
using Nexus.Contracts.Media;
using Nexus.Coordinator.Service.Data;

namespace Nexus.Coordinator.Service.Features.Media;

/// <summary>The filters the media list applies (query string → service call).</summary>
public sealed record MediaQuery(
    string? Search,
    MediaKind? Kind,
    MediaFileType? MediaType,
    IReadOnlyList<string> Tags,
    IReadOnlyList<Guid> OwnerUserIds,
    IReadOnlyList<Guid> MachineIds,
    bool IncludeCoordinator,
    IReadOnlyList<Guid> FolderIds,
    bool IncludeWorkspace)
{
    /// <summary>
    /// Builds a list query from the grid's query-string filters. <paramref name="origin"/> selects the
    /// originals or the editable workings; anything else means both.
    /// </summary>
    public static MediaQuery From(string? q, string? origin, string? mediaType, string? tags, string? ownerUserIds, string? machineIds = null, string? folderIds = null)
    {
        // These stay as strings so the keyword checks below can see entries that ParseIds would
        // drop.
        List<string> machines = Split(machineIds);
        List<string> folders = Split(folderIds);
        // The match is exact and case-sensitive, so "Source" gives no kind filter.
        MediaKind? kind = origin switch
        {
            "source" => MediaKind.Original,
            "workspace" => MediaKind.Edited,
            _ => null,
        };
        return new MediaQuery(
            q,
            kind,
            Enum.TryParse(mediaType, true, out MediaFileType parsedType) ? parsedType : null,
            Split(tags),
            ParseIds(Split(ownerUserIds)),
            ParseIds(machines),
            machines.Contains("coordinator", StringComparer.OrdinalIgnoreCase),
            ParseIds(folders),
            folders.Contains("workspace", StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Entries that are not Guids, such as "coordinator", are dropped, not rejected.
    /// </summary>
    private static List<Guid> ParseIds(IReadOnlyList<string> values) =>
        values.Select(value => Guid.TryParse(value, out Guid id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();

    /// <summary>
    /// Null or blank input gives an empty list; " a, B ,b,," gives ["a", "B"], keeping the first of
    /// case-insensitive duplicates.
    /// </summary>
    private static List<string> Split(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? []
            : [.. value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase)];
}
