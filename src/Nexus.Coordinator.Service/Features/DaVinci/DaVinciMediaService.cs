/*
 * Builds the media list for DaVinci clients. It runs the caller's filtered query through the
 * shared media read service, then reads each returned item's current version, state and kind, plus
 * the source checksum of that version, straight from the database. Items with no such row or
 * checksum are dropped. The filter options, tag options and owner options for the same user are
 * attached to the response.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.DaVinci;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Features.Media;

namespace Nexus.Coordinator.Service.Features.DaVinci;

public sealed class DaVinciMediaService(CoordinatorDbContext database, MediaReadService media, UserTagService userTags)
{
    private readonly CoordinatorDbContext _database = database;
    private readonly MediaReadService _media = media;
    private readonly UserTagService _userTags = userTags;

    public async Task<DaVinciMediaListResponse> ReadAsync(
        string? search,
        string? mediaType,
        string? origin,
        string? tags,
        string? ownerUserIds,
        string? machineIds,
        string? folderIds,
        AuthenticatedUser user,
        CancellationToken cancellationToken)
    {
        var result = await _media.ReadAsync(MediaQuery.From(search, origin, mediaType, tags, ownerUserIds, machineIds, folderIds), user, cancellationToken);
        var ids = result.Items.Select(item => item.Id).ToList();
        // This is a read-only projection of four columns, limited to the ids on the current result
        // page.
        var versions = await _database.Media.AsNoTracking()
            .Where(item => ids.Contains(item.Id))
            .Select(item => new { item.Id, item.CurrentVersion, item.State, item.Kind })
            .ToListAsync(cancellationToken);
        var versionMap = versions.ToDictionary(item => item.Id, item => item.CurrentVersion);
        var stateMap = versions.ToDictionary(item => item.Id, item => item.State.ToString());
        var kindMap = versions.ToDictionary(item => item.Id, item => item.Kind.ToString());
        // This loads every version row of the page's media; the filter to the current version
        // happens in memory on the next line.
        var checksumRows = await _database.MediaVersions.AsNoTracking().Where(item => ids.Contains(item.MediaId)).ToListAsync(cancellationToken);
        // For example, media whose CurrentVersion is 3 and that has version rows 1, 2 and 3 keeps
        // only row 3's SourceChecksum. ToDictionary throws if two rows share both MediaId and
        // Version.
        var checksumMap = checksumRows.Where(item => versionMap.TryGetValue(item.MediaId, out var version) && item.Version == version).ToDictionary(item => item.MediaId, item => item.SourceChecksum);
        // Both lookups must succeed, so an item missing from the Media table or lacking a
        // current-version checksum never reaches the client. The indexers below therefore cannot
        // throw for missing keys.
        var readyItems = result.Items.Where(item => versionMap.ContainsKey(item.Id) && checksumMap.ContainsKey(item.Id))
            .Select(item => new DaVinciMediaItem(
                item.Id,
                versionMap[item.Id],
                checksumMap[item.Id],
                item.FileName,
                item.MediaType,
                kindMap[item.Id],
                stateMap[item.Id],
                item.FileSize,
                item.Duration,
                item.Width,
                item.Height,
                item.FolderName,
                item.MachineName,
                item.CreatedAt,
                item.ThumbnailUrl,
                item.ProxyStatus,
                item.ProxyResolution,
                item.ProxyUrl,
                item.OriginalUrl,
                item.Availability,
                item.AiTags,
                item.UserTags,
                item.OwnerDisplayName))
            .ToList();
        // These three lookups depend only on the user, not on the search filters, and run one
        // after another.
        var options = await _media.ReadFilterOptionsAsync(user, cancellationToken);
        var availableTags = await _userTags.ReadOptionsAsync(user, cancellationToken);
        var availableOwners = await _media.ReadOwnerOptionsAsync(user, cancellationToken);
        // Total comes from the read service, so it can exceed readyItems.Count when items were
        // dropped above.
        return new DaVinciMediaListResponse(readyItems, result.Total, options.Machines, options.Folders, availableTags, availableOwners);
    }
}
