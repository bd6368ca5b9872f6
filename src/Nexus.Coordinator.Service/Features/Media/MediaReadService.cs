/*
 * Builds the media views a user may read: a filtered list, single items, totals, the options for
 * the owner, machine and folder filters, and the stored thumbnail and proxy paths. Every query
 * starts from the authorization service's readable set. The list, stats and filter options keep
 * originals plus published edits only. The list applies most filters in the database, then applies
 * search and user tags in memory. Group then collapses items that share a content-scope key, and
 * the private ReadAsync builds each row from data tied to the media's current processing version,
 * dropping items that lack required parts.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class MediaReadService
{
    private CoordinatorDbContext database;
    private MediaAuthorizationService authorization;
    private MediaSearchService search;
    private UserTagService userTags;
    /// <summary>
    /// Limits for AI tag chips: at most six tags per row, and each is cut by ShortDisplayTag to
    /// four words and 36 characters.
    /// </summary>
    private const int MaximumDisplayedAiTags = 6;
    private const int MaximumDisplayedTagWords = 4;
    private const int MaximumDisplayedTagCharacters = 36;
    
    public MediaReadService(CoordinatorDbContext database, MediaAuthorizationService authorization, MediaSearchService search, UserTagService userTags)
    {
        this.database = database;
        this.authorization = authorization;
        this.search = search;
        this.userTags = userTags;
    }

    public async Task<MediaListResponse> ReadAsync(MediaQuery query, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        // Unpublished edits never appear in the list, while originals appear whether or not they
        // are published.
        var matching = authorization.ReadableTo(user).Where(item => item.Kind == MediaKind.Original || item.PublishedAt != null);
        // A null Kind, MediaType or empty id list leaves that filter off, so an empty query
        // returns everything readable.
        if (query.Kind is MediaKind kind)
        {
            matching = matching.Where(item => item.Kind == kind);
        }

        if (query.MediaType is MediaFileType contractType)
        {
            // Any contract type other than Image or Audio maps to Video, so new contract values
            // fall into the video filter.
            var dataType = ToDataType(contractType);
            matching = matching.Where(item => item.Type == dataType);
        }

        if (query.OwnerUserIds.Count > 0)
        {
            // Materialized to a list so Contains can translate to an SQL IN. Items with no
            // workspace never match once any owner is selected, because ownership comes only from
            // the workspace's owner snapshot.
            var owners = query.OwnerUserIds.ToList();
            matching = matching.Where(item =>
                item.WorkspaceId != null &&
                database.Workspaces.Any(workspace => workspace.Id == item.WorkspaceId && owners.Contains(workspace.OwnerIdSnapshot)));
        }

        // Either branch admits an item. With IncludeCoordinator, every edited item matches, as
        // does any item whose current source has no worker. Listed machine ids match current
        // sources on those workers. For example, IncludeCoordinator with no ids returns only
        // edited items and coordinator-held originals.
        if (query.MachineIds.Count > 0 || query.IncludeCoordinator)
        {
            var machines = query.MachineIds.ToList();
            matching = matching.Where(item =>
                (query.IncludeCoordinator &&
                 (item.Kind == MediaKind.Edited ||
                  database.MediaSourceLocations.Any(source =>
                      source.MediaId == item.Id &&
                      source.IsCurrent &&
                      source.WorkerId == null))) ||
                database.MediaSourceLocations.Any(source =>
                    source.MediaId == item.Id &&
                    source.IsCurrent &&
                    source.WorkerId != null &&
                    machines.Contains(source.WorkerId.Value)));
        }

        // The workspace pseudo-folder matches every edited item; listed folder ids match items
        // whose current source sits in one of those shared folders.
        if (query.FolderIds.Count > 0 || query.IncludeWorkspace)
        {
            var folders = query.FolderIds.ToList();
            matching = matching.Where(item =>
                (query.IncludeWorkspace &&
                 item.Kind == MediaKind.Edited) ||
                database.MediaSourceLocations.Any(source =>
                    source.MediaId == item.Id &&
                    source.IsCurrent &&
                    folders.Contains(source.SharedFolderId)));
        }

        // The query runs here; search, tags and grouping below work on the loaded records.
        var media = await matching.ToListAsync(cancellationToken);

        // A null result means no search restriction. Any returned set, even an empty one, limits
        // the list to its ids.
        IReadOnlySet<Guid>? matches = await search.MatchAsync(query.Search, user, cancellationToken);
        if (matches is not null)
        {
            media = media.Where(item => matches.Contains(item.Id)).ToList();
        }

        if (query.Tags.Count > 0)
        {
            // The set holds the ids of media carrying the requested tags, so lookups per item are
            // constant time.
            var tagged = (await userTags.MediaWithTagsAsync(user, query.Tags, cancellationToken)).ToHashSet();
            media = media.Where(item => tagged.Contains(item.Id)).ToList();
        }

        var rows = new List<MediaReadModel>();
        // Grouping happens before rows are built, so duplicate copies yield one row. Items whose
        // row comes back null are left out and do not count.
        foreach (var group in Group(media))
        {
            if (await ReadAsync(group, user, cancellationToken) is { } row) rows.Add(row);
        }

        // CreatedAt on the row is PublishedAt when set, so published edits sort by publish time.
        rows = rows.OrderByDescending(item => item.CreatedAt).ToList();
        // The total is the number of rows returned; there is no paging here.
        return new MediaListResponse(rows, rows.Count);
    }

    /// <summary>
    /// Unlike the list, this path skips the original-or-published filter and grouping, so any
    /// readable item can be opened by id.
    /// </summary>
    public async Task<MediaReadModel?> ReadAsync(Guid id, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        if (await authorization.ReadableTo(user).SingleOrDefaultAsync(item => item.Id == id, cancellationToken) is not { } media)
        {
            return null;
        }
        
        return await ReadAsync(media, user, cancellationToken);
    }

    public async Task<MediaStatsResponse> ReadStatsAsync(AuthenticatedUser user, CancellationToken cancellationToken)
    {
        // Uses the same visible set and grouping as the list but builds no rows, so items the list
        // would drop for missing metadata are still counted. Bytes come only from metadata at each
        // media's CurrentVersion: a media at version 3 with metadata for versions 2 and 3 adds
        // only version 3's size. The id filter guarantees every MediaId is a key in versions.
        var media = Group(await authorization.ReadableTo(user).Where(item => item.Kind == MediaKind.Original || item.PublishedAt != null).ToListAsync(cancellationToken)).ToList();
        var ids = media.Select(item => item.Id).ToList();
        var versions = media.ToDictionary(item => item.Id, item => item.CurrentVersion);
        var bytes = (await database.MediaMetadata.AsNoTracking()
            .Where(item => ids.Contains(item.MediaId))
            .Select(item => new { item.MediaId, item.ProcessingVersion, item.FileSizeBytes })
            .ToListAsync(cancellationToken))
            .Where(item => versions[item.MediaId] == item.ProcessingVersion)
            .Sum(item => item.FileSizeBytes);
        return new MediaStatsResponse(media.Count, bytes);
    }

    public async Task<IReadOnlyList<MediaOwnerOption>> ReadOwnerOptionsAsync(AuthenticatedUser user, CancellationToken cancellationToken)
    {
        // Owner options come only from published items that belong to a workspace, matching what
        // the owner filter can actually match.
        var workspaceIds = await authorization
            .ReadableTo(user)
            .Where(item => item.WorkspaceId != null && item.PublishedAt != null)
            .Select(item => item.WorkspaceId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);
        // Returns early so the workspace and user queries are skipped when nothing qualifies.
        if (workspaceIds.Count == 0)
        {
            return [];
        }

        var owners = await database.Workspaces
            .AsNoTracking()
            .Where(item => workspaceIds.Contains(item.Id))
            .Select(item => new { item.OwnerIdSnapshot, item.OwnerDisplayNameSnapshot })
            .ToListAsync(cancellationToken);
        // Loads every current user id; the third option argument is true when a snapshot owner id
        // has no matching user row.
        var active = await database.Users.AsNoTracking().Select(item => item.Id).ToListAsync(cancellationToken);
        // Several workspaces may share an owner; the display name is taken from the first one
        // returned, and options sort by OwnerUsername ignoring case.
        return owners
            .GroupBy(owner => owner.OwnerIdSnapshot)
            .Select(group => new MediaOwnerOption(
                group.Key,
                group.First().OwnerDisplayNameSnapshot,
                !active.Contains(group.Key)))
            .OrderBy(owner => owner.OwnerUsername, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<MediaFilterOptionsResponse> ReadFilterOptionsAsync(
        AuthenticatedUser user,
        CancellationToken cancellationToken)
    {
        // Filter options are computed over the same visible set the list starts from, so each
        // option can match at least one item.
        var media = await authorization.ReadableTo(user)
            .Where(item => item.Kind == MediaKind.Original || item.PublishedAt != null)
            .Select(item => new { item.Id, item.Kind })
            .ToListAsync(cancellationToken);
        var ids = media.Select(item => item.Id).ToList();
        var locations = await database.MediaSourceLocations
            .AsNoTracking()
            .Where(item => ids.Contains(item.MediaId) && item.IsCurrent)
            .Select(item => new { item.WorkerId, item.SharedFolderId })
            .ToListAsync(cancellationToken);
        // A null WorkerId marks a source held by the coordinator itself, so those are kept out of
        // the worker lookup.
        var workerIds = locations.Where(item => item.WorkerId.HasValue).Select(item => item.WorkerId!.Value).Distinct().ToList();
        var folderIds = locations.Select(item => item.SharedFolderId).Distinct().ToList();
        var machines = await database.Workers
            .AsNoTracking()
            .Where(item => workerIds.Contains(item.Id))
            .OrderBy(item => item.Name)
            .Select(item => new MediaFilterOption(item.Id.ToString(), item.Name))
            .ToListAsync(cancellationToken);
        // The coordinator pseudo-machine, named after this host, goes first when the same
        // conditions the IncludeCoordinator filter accepts occur: an edited item, or a source with
        // no worker.
        if (media.Any(item => item.Kind == MediaKind.Edited) || locations.Any(item => item.WorkerId is null))
        {
            machines.Insert(0, new MediaFilterOption("coordinator", Environment.MachineName));
        }

        var folders = await database.SharedFolders
            .AsNoTracking()
            .Where(item => folderIds.Contains(item.Id))
            .OrderBy(item => item.Name)
            .Select(item => new MediaFilterOption(item.Id.ToString(), item.Name))
            .ToListAsync(cancellationToken);
        // The workspace pseudo-folder appears only when there is at least one edited item for it
        // to match.
        if (media.Any(item => item.Kind == MediaKind.Edited))
            folders.Insert(0, new MediaFilterOption("workspace", "Workspace"));

        return new MediaFilterOptionsResponse(machines, folders);
    }

    /// <summary>
    /// Returns the raw record without building a row, so missing metadata or sources do not hide
    /// it.
    /// </summary>
    public Task<MediaRecord?> FindAsync(Guid id, AuthenticatedUser user, CancellationToken cancellationToken)
        => authorization.ReadableTo(user).SingleOrDefaultAsync(item => item.Id == id, cancellationToken);

    public async Task<string?> ThumbnailPathAsync(Guid id, CancellationToken cancellationToken)
    {
        // The cast to int? makes a missing media give null rather than 0, so it cannot match a
        // thumbnail stored for version 0.
        var version = await database.Media.AsNoTracking().Where(item => item.Id == id).Select(item => (int?)item.CurrentVersion).SingleOrDefaultAsync(cancellationToken);
        return version is null ? null : await database.Thumbnails.AsNoTracking().Where(item => item.MediaId == id && item.ProcessingVersion == version).Select(item => item.StoragePath).SingleOrDefaultAsync(cancellationToken);
    }

    public async Task<string?> ProxyPathAsync(Guid id, CancellationToken cancellationToken)
    {
        var version = await database.Media.AsNoTracking().Where(item => item.Id == id).Select(item => (int?)item.CurrentVersion).SingleOrDefaultAsync(cancellationToken);
        // Only a proxy in the Ready state for the current version yields a path; pending or failed
        // proxies give null.
        return version is null ? null : await database.Proxies.AsNoTracking().Where(item => item.MediaId == id && item.ProcessingVersion == version && item.State == MediaProcessState.Ready).Select(item => item.StoragePath).SingleOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when current-version metadata is missing, an original has no current source
    /// across its group, an edited item has no workspace, or the source's shared folder is missing.
    /// Callers treat null as not displayable.
    /// </summary>
    private async Task<MediaReadModel?> ReadAsync(MediaRecord media, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        var metadata = await database.MediaMetadata.AsNoTracking().Where(item => item.MediaId == media.Id && item.ProcessingVersion == media.CurrentVersion).SingleOrDefaultAsync(cancellationToken);
        if (metadata is null) return null;
        var workspace = media.WorkspaceId is { } workspaceId
            ? await database.Workspaces.AsNoTracking().Where(item => item.Id == workspaceId).SingleOrDefaultAsync(cancellationToken)
            : null;
        // Edited media have no source locations; their file lives in the workspace.
        var sources = media.Kind == MediaKind.Original ? await SourcesAsync(media, user, cancellationToken) : [];
        // Sources arrive ranked by availability, so the first is the best copy and decides the
        // worker, folder and availability shown.
        var source = sources.FirstOrDefault();
        if (media.Kind == MediaKind.Original && source is null) return null;
        if (media.Kind == MediaKind.Edited && workspace is null) return null;
        // Edited media report the literal folder name Workspace, matching the pseudo-folder used
        // by the filters.
        var folder = source is null
            ? "Workspace"
            : await database.SharedFolders
                .AsNoTracking()
                .Where(item => item.Id == source.SharedFolderId)
                .Select(item => item.Name)
                .SingleOrDefaultAsync(cancellationToken);
        if (folder is null) return null;
        var proxy = await database.Proxies.AsNoTracking().Where(item => item.MediaId == media.Id && item.ProcessingVersion == media.CurrentVersion).SingleOrDefaultAsync(cancellationToken);
        var analysis = await database.AiAnalyses
            .AsNoTracking()
            .Where(item => item.MediaId == media.Id && item.ProcessingVersion == media.CurrentVersion)
            .Select(item => new { item.Id, item.State, item.Error })
            .SingleOrDefaultAsync(cancellationToken);
        // Tags are read only from a Ready analysis; a pending or failed analysis shows none.
        var analysisId = analysis is { State: MediaProcessState.Ready }
            ? analysis.Id
            : (Guid?)null;
        var aiOperation = await database.ProcessingOperations
            .AsNoTracking()
            .Where(item =>
                item.MediaId == media.Id &&
                item.ProcessingVersion == media.CurrentVersion &&
                item.Type == ProcessingOperationType.Ai)
            .Select(item => new { item.State, item.Error })
            .SingleOrDefaultAsync(cancellationToken);
        // Tags in the Search category are left out of the display list.
        var tags = analysisId is null
            ? []
            : await database.AiTags
                .AsNoTracking()
                .Where(tag => tag.AnalysisId == analysisId && tag.Category != "Search")
                .Select(tag => new { tag.Value, tag.Category, tag.Confidence })
                .ToListAsync(cancellationToken);
        // Tags are ordered by category priority and then by confidence, shortened, stripped of
        // empty results, and deduplicated ignoring case after shortening, so "Dog" and "dog"
        // collapse. The first six remain.
        var displayTags = tags
            .OrderBy(tag => DisplayTagPriority(tag.Category))
            .ThenByDescending(tag => tag.Confidence)
            .Select(tag => ShortDisplayTag(tag.Value))
            .Where(tag => tag.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaximumDisplayedAiTags)
            .ToList();
        var aiOutcome = AiStateRules.Resolve(analysis?.State, aiOperation?.State);
        // An error is reported only for a failed outcome, and the analysis error is preferred over
        // the operation error.
        var aiError = aiOutcome == AiState.Failed ? analysis?.Error ?? aiOperation?.Error : null;
        // A null name, meaning a coordinator-held or edited item, falls back to this machine's
        // name in the row.
        var workerName = source?.WorkerId is { } workerId
            ? await database.Workers
                .AsNoTracking()
                .Where(item => item.Id == workerId)
                .Select(item => item.Name)
                .SingleOrDefaultAsync(cancellationToken)
            : null;
        var ownerDisplayName = workspace?.OwnerDisplayNameSnapshot;
        var review = media.Kind == MediaKind.Edited
            ? await database.Reviews.AsNoTracking().SingleOrDefaultAsync(item => item.EditedMediaId == media.Id, cancellationToken)
            : null;
        // The decision with the highest Sequence is taken as the latest one for the review.
        var reviewDecision = review is null
            ? null
            : await database.ReviewDecisions
                .AsNoTracking()
                .Where(item => item.ReviewId == review.Id)
                .OrderByDescending(item => item.Sequence)
                .FirstOrDefaultAsync(cancellationToken);
        var reviewNote = reviewDecision?.CommentId is { } commentId
            ? await database.ReviewComments
                .AsNoTracking()
                .Where(item => item.Id == commentId)
                .Select(item => item.Body)
                .SingleOrDefaultAsync(cancellationToken)
            : null;
        var userTags = await this.userTags.ReadAsync(MediaContentScope.For(media), cancellationToken);
        // Originals without a workspace use the first source file found on this machine. Items
        // with a workspace use the workspace file, or null if SafePath rejects the name.
        var localPath = workspace is null
            ? await FirstLocalOriginalPathAsync(sources, cancellationToken)
            : WorkspaceFilePath(workspace, media.FileName);
        // A source's recorded availability wins. Without a source, availability depends on whether
        // the local file exists now.
        var availability = source?.Availability ??
            (localPath is not null && File.Exists(localPath) ? OriginalAvailability.Available : OriginalAvailability.Missing);
        // The download link is offered only when the original is available.
        var downloadUrl = availability == OriginalAvailability.Available ? $"/api/media/{media.Id:D}/original" : null;
        // Edited items report one copy through Math.Max even though they have no sources, and the
        // host type is Coordinator whenever the chosen source has no worker.
        return new MediaReadModel(
            media.Id,
            media.FileName,
            ToContractType(media.Type),
            AiStateRules.ToContract(media.State).ToString(),
            metadata.FileSizeBytes,
            metadata.Format,
            metadata.VideoCodec,
            metadata.AudioCodec,
            metadata.DurationSeconds,
            metadata.Width,
            metadata.Height,
            metadata.FrameRate,
            workerName ?? Environment.MachineName,
            source?.WorkerId is null ? "Coordinator" : "Worker",
            folder,
            media.PublishedAt ?? media.CreatedAt,
            $"/api/media/{media.Id:D}/thumbnail",
            ToContractState(proxy?.State),
            proxy?.Resolution,
            proxy?.State == MediaProcessState.Ready ? $"/api/media/{media.Id:D}/proxy" : null,
            proxy?.Length,
            proxy?.Error,
            ProxyResolutions.All,
            displayTags,
            aiOutcome,
            aiError,
            userTags,
            availability.ToString(),
            downloadUrl,
            Math.Max(sources.Count, 1),
            ownerDisplayName,
            review?.CurrentState.ToString(),
            reviewDecision?.PreviousState.ToString(),
            reviewDecision?.AdminDisplayNameSnapshot,
            reviewDecision?.CreatedAt,
            reviewNote);
    }

    /// <summary>
    /// Gathers current locations of every readable copy with the same content, ordered by
    /// availability rank and then by relative path ignoring case, so the first entry is the
    /// preferred copy.
    /// </summary>
    private async Task<List<MediaSourceLocation>> SourcesAsync(
        MediaRecord media,
        AuthenticatedUser user,
        CancellationToken cancellationToken)
    {
        var mediaIds = await GroupMemberIdsAsync(media, user, cancellationToken);
        return (await database.MediaSourceLocations
            .AsNoTracking()
            .Where(item => mediaIds.Contains(item.MediaId) && item.IsCurrent)
            .ToListAsync(cancellationToken))
            .OrderBy(item => AvailabilityRank(item.Availability))
            .ThenBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task<List<Guid>> GroupMemberIdsAsync(
        MediaRecord media,
        AuthenticatedUser user,
        CancellationToken cancellationToken)
    {
        // Edited media and originals whose checksum is not recognised as known are treated as
        // standing alone.
        if (media.Kind != MediaKind.Original || !MediaContentScope.IsKnownChecksum(media.ContentChecksum))
            return [media.Id];
        // Only copies this user can read are counted, so the copy count and chosen source depend
        // on the user.
        return await authorization.ReadableTo(user)
            .Where(item => item.Kind == MediaKind.Original && item.ContentChecksum == media.ContentChecksum)
            .Select(item => item.Id)
            .ToListAsync(cancellationToken);
    }

    private async Task<string?> LocalOriginalPathAsync(
        MediaSourceLocation source,
        CancellationToken cancellationToken)
    {
        // Only coordinator-held sources have a path on this machine; worker sources return null.
        if (source.WorkerId is not null) return null;
        var root = await database.SharedFolders
            .AsNoTracking()
            .Where(item => item.Id == source.SharedFolderId)
            .Select(item => item.LocalPath)
            .SingleOrDefaultAsync(cancellationToken);
        // A blank folder root yields no path rather than resolving against the working directory.
        return string.IsNullOrWhiteSpace(root) ? null : SafePath(root, source.RelativePath);
    }

    private async Task<string?> FirstLocalOriginalPathAsync(
        IEnumerable<MediaSourceLocation> sources,
        CancellationToken cancellationToken)
    {
        foreach (var source in sources)
        {
            var path = await LocalOriginalPathAsync(source, cancellationToken);
            // Missing files are skipped so a later copy in ranked order can still supply the path.
            if (path is not null && File.Exists(path)) return path;
        }
        return null;
    }

    private static string? WorkspaceFilePath(WorkspaceRecord workspace, string fileName)
        => SafePath(workspace.StoragePath, fileName);

    /// <summary>
    /// Resolves the path and returns it only if it stays inside root. For root /data/lib, ../etc/x
    /// resolves to /data/etc/x and gives null. The trailing separator in the prefix stops
    /// /data/library from passing for /data/lib. An absolute relativePath replaces the root in
    /// Path.Combine and is checked the same way. The comparison ignores case.
    /// </summary>
    private static string? SafePath(string root, string relativePath)
    {
        var rootPath = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(rootPath, relativePath));
        var prefix = rootPath.EndsWith(Path.DirectorySeparatorChar)
            ? rootPath
            : rootPath + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? fullPath
            : null;
    }

    /// <summary>
    /// Keeps the first item for each content-scope key after ordering by PublishedAt or CreatedAt,
    /// newest first, with Id breaking ties, so each group shows its newest entry. Evaluation is
    /// lazy through yield.
    /// </summary>
    private static IEnumerable<MediaRecord> Group(IEnumerable<MediaRecord> media)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in media.OrderByDescending(item => item.PublishedAt ?? item.CreatedAt).ThenBy(item => item.Id))
        {
            if (seen.Add(MediaContentScope.For(item))) yield return item;
        }
    }

    /// <summary>
    /// Lower numbers are shown first: person and entity tags lead, any Audio category shares rank
    /// 2, unknown categories get 8 and blank ones 9.
    /// </summary>
    private static int DisplayTagPriority(string? category)
        => string.IsNullOrWhiteSpace(category) ? 9
        : category.Equals("Visual/Entity", StringComparison.OrdinalIgnoreCase) ||
          category.Equals("Visual/Person", StringComparison.OrdinalIgnoreCase) ? 0
        : category.Equals("Visual/Subject", StringComparison.OrdinalIgnoreCase) ? 1
        : category.Equals("Visual/Topic", StringComparison.OrdinalIgnoreCase) ||
          category.StartsWith("Audio/", StringComparison.OrdinalIgnoreCase) ? 2
        : category.Equals("Visual/Setting", StringComparison.OrdinalIgnoreCase) ? 3
        : category.Equals("Visual/Action", StringComparison.OrdinalIgnoreCase) ? 4
        : category.Equals("Visual/Attribute", StringComparison.OrdinalIgnoreCase) ? 5
        : category.Equals("Visual/Object", StringComparison.OrdinalIgnoreCase) ? 6
        : category.Equals("Visual/Text", StringComparison.OrdinalIgnoreCase) ? 7
        : 8;

    /// <summary>
    /// Splits on whitespace and keeps four words with edge punctuation trimmed, so "a large brown
    /// dog running" becomes "a large brown dog…". Over 36 characters, the text is cut and, if a
    /// space sits at index 18 or later, cut back to it. "Internationalization Standardization
    /// Committee" is cut to 36 characters, then back to the space at 20, giving
    /// "Internationalization…".
    /// </summary>
    private static string ShortDisplayTag(string value)
    {
        var words = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return string.Empty;
        var result = string.Join(' ', words.Take(MaximumDisplayedTagWords)).Trim(' ', ',', '.', ';', ':');
        var truncated = words.Length > MaximumDisplayedTagWords;
        if (result.Length > MaximumDisplayedTagCharacters)
        {
            result = result[..MaximumDisplayedTagCharacters].TrimEnd();
            var boundary = result.LastIndexOf(' ');
            if (boundary >= 18) result = result[..boundary];
            truncated = true;
        }
        return truncated ? result + "…" : result;
    }

    /// <summary>
    /// Used to rank source copies: Available first, then Asleep, then Unknown, and any other state
    /// last.
    /// </summary>
    private static int AvailabilityRank(OriginalAvailability availability)
        => availability switch
        {
            OriginalAvailability.Available => 0,
            OriginalAvailability.Asleep => 1,
            OriginalAvailability.Unknown => 2,
            _ => 3
        };

    /// <summary>
    /// Any data type other than Image or Audio maps to Video, in both directions.
    /// </summary>
    private static MediaFileType ToContractType(MediaType type) => type switch { MediaType.Image => MediaFileType.Image, MediaType.Audio => MediaFileType.Audio, _ => MediaFileType.Video };
    private static MediaType ToDataType(MediaFileType type) => type switch { MediaFileType.Image => MediaType.Image, MediaFileType.Audio => MediaType.Audio, _ => MediaType.Video };
    /// <summary>
    /// A null state or any unlisted state maps to null, which the row shows as no proxy state.
    /// </summary>
    private static ProxyState? ToContractState(MediaProcessState? state) => state switch { MediaProcessState.Pending => ProxyState.Pending, MediaProcessState.Processing => ProxyState.Processing, MediaProcessState.Ready => ProxyState.Ready, MediaProcessState.Failed => ProxyState.Failed, _ => null };
}
