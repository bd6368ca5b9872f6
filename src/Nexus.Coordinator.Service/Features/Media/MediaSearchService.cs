/*
 * Finds the media a user may read that match a free-text query, and returns their ids. MatchAsync
 * trims and caps the query, expands it into terms using a small concept table, and loads the
 * readable media with their folder name and current source path for substring tests. It then adds
 * hits from ready analyses of the current version (summary, transcript and AI tags), from user
 * tags keyed by content scope, and from cosine similarity against stored tag embeddings. Every
 * stage adds to one shared set, and the semantic stage runs last because it skips media already in
 * that set.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.MediaProcessing;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class MediaSearchService
{
    private CoordinatorDbContext Database;
    private MediaAuthorizationService Authorization;
    private ITextEmbedder Embedder;

    public MediaSearchService(CoordinatorDbContext database, MediaAuthorizationService authorization, ITextEmbedder embedder)
    {
        Database = database;
        Authorization = authorization;
        Embedder = embedder;
    }

    /// <summary>
    /// Cosine similarity cutoff: a tag embedding scoring at or above this value makes its media a
    /// match.
    /// </summary>
    private const double SemanticThreshold = 0.55;
    /// <summary>
    /// Caps how many tag embedding rows a single search loads for semantic scoring.
    /// </summary>
    private const int SemanticCandidateLimit = 20000;
    /// <summary>
    /// Queries longer than this are cut to this many characters after trimming, before expansion
    /// and matching.
    /// </summary>
    private const int MaxQueryLength = 200;

    /// <summary>
    /// Keys are matched case-insensitively, and expansion goes one level deep only. For "man",
    /// Expand adds "person", "human" and "male" but not the related words of "person". For "night
    /// dog" the terms become night, dog, dark, evening, nocturnal, dogs, puppy, bark.
    /// </summary>
    private static readonly Dictionary<string, string[]> Concepts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["night"] = ["dark", "evening", "nocturnal"],
        ["bird"] = ["birds", "birdsong", "chirp", "tweet"],
        ["speech"] = ["speaking", "voice", "talking", "conversation"],
        ["music"] = ["song", "instrument", "melody"],
        ["car"] = ["vehicle", "automobile", "traffic"],
        ["dog"] = ["dogs", "puppy", "bark"],
        ["cat"] = ["cats", "kitten", "meow"],
        ["water"] = ["sea", "ocean", "river", "rain"],
        ["people"] = ["person", "crowd", "human"],
        ["person"] = ["people", "human", "man", "woman"],
        ["man"] = ["person", "human", "male"],
        ["woman"] = ["person", "human", "female"],
        ["city"] = ["urban", "street", "building"]
    };
    /// <summary>
    /// A blank or whitespace query returns null, not an empty set, while a non-blank query with no
    /// hits returns an empty set. Callers can therefore tell "no search" apart from "nothing
    /// found".
    /// </summary>
    public async Task<IReadOnlySet<Guid>> MatchAsync(string query, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        var needle = query.Trim();
        if (needle.Length > MaxQueryLength)
        {
            // Both Expand and every Contains check use this truncated needle, so text past the
            // limit never takes part in matching.
            needle = needle[..MaxQueryLength];
        }

        var terms = Expand(needle);
        // Each subquery takes the first folder name and the first current source path. When none
        // exists the value is null, and Contains treats null as no match.
        var mediaRows = await this.Authorization
            .ReadableTo(user)
            .Select(item => new
            {
                item.Id,
                item.Kind,
                item.ContentChecksum,
                item.FileName,
                FolderName = this.Database.SharedFolders
                    .Where(folder => folder.Id == item.SharedFolderId)
                    .Select(folder => folder.Name)
                    .FirstOrDefault(),
                RelativePath = this.Database.MediaSourceLocations
                    .Where(source => source.MediaId == item.Id && source.IsCurrent)
                    .Select(source => source.RelativePath)
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        var matches = new HashSet<Guid>();
        foreach (var item in mediaRows)
        {
            if (Contains(item.FileName, needle, terms) || Contains(item.FolderName, needle, terms) || Contains(item.RelativePath, needle, terms))
            {
                matches.Add(item.Id);
            }
        }

        // Maps analysis id to media id. It is built once and shared by the analysis and semantic
        // stages, so both see the same current-version filter.
        var analysisOwners = await this.AnalysisOwnersAsync(mediaRows.Select(item => item.Id).ToList(), cancellationToken);
        await this.AddAnalysisMatchesAsync(matches, analysisOwners, needle, terms, cancellationToken);
        await this.AddUserTagMatchesAsync(
            matches,
            mediaRows.Select(item => (item.Id, MediaContentScope.For(item.Id, item.Kind, item.ContentChecksum))).ToList(),
            needle,
            terms,
            cancellationToken);
        // Must come after the text stages, because it leaves out media those stages already
        // matched.
        await this.AddSemanticMatchesAsync(matches, analysisOwners, needle, cancellationToken);
        return matches;
    }

    private async Task<Dictionary<Guid, Guid>> AnalysisOwnersAsync(IReadOnlyCollection<Guid> mediaIds, CancellationToken cancellationToken)
    {
        if (mediaIds.Count == 0)
        {
            return [];
        }

        var ids = mediaIds.ToList();
        // The analysed copy is authoritative. A row for an older source copy must not expose
        // its tags when the current copy has no analysis of its own.
        var rows = await this.Database.AiAnalyses
            .AsNoTracking()
            .Where(item => ids.Contains(item.MediaId) && item.State == MediaProcessState.Ready && this.Database.Media
                .Any(media => media.Id == item.MediaId && media.CurrentVersion == item.ProcessingVersion))
            .Select(item => new { item.Id, item.MediaId })
            .ToListAsync(cancellationToken);
        // Several analyses can map to the same media id, and the set in the callers absorbs those
        // duplicates.
        return rows.ToDictionary(row => row.Id, row => row.MediaId);
    }

    private async Task AddAnalysisMatchesAsync(
        HashSet<Guid> matches,
        Dictionary<Guid, Guid> analysisOwners,
        string query,
        IReadOnlyList<string> terms,
        CancellationToken cancellationToken)
    {
        if (analysisOwners.Count == 0)
        {
            return;
        }

        // A list lets EF Core translate Contains into an IN filter on the analysis ids.
        var analysisIds = analysisOwners.Keys.ToList();
        var analyses = await this.Database.AiAnalyses
            .AsNoTracking()
            .Where(item => analysisIds.Contains(item.Id))
            .Select(item => new { item.Id, item.Summary, item.Transcript })
            .ToListAsync(cancellationToken);
        foreach (var analysis in analyses)
        {
            if (Contains(analysis.Summary, query, terms) || Contains(analysis.Transcript, query, terms))
            {
                // A summary or transcript hit adds the owning media. Adding an id the set already
                // holds does nothing.
                matches.Add(analysisOwners[analysis.Id]);
            }
        }

        var tags = await this.Database.AiTags
            .AsNoTracking()
            .Where(item => analysisIds.Contains(item.AnalysisId))
            .Select(item => new { item.AnalysisId, item.NormalizedValue })
            .ToListAsync(cancellationToken);
        foreach (var tag in tags)
        {
            if (Contains(tag.NormalizedValue, query, terms))
            {
                matches.Add(analysisOwners[tag.AnalysisId]);
            }
        }
    }

    private async Task AddUserTagMatchesAsync(
        HashSet<Guid> matches,
        IReadOnlyList<(Guid MediaId, string Key)> scopes,
        string query,
        IReadOnlyList<string> terms,
        CancellationToken cancellationToken)
    {
        if (scopes.Count == 0)
        {
            return;
        }

        // Load only the few tag values whose scope is actually visible and then filter those
        // values in memory. This keeps term expansion behavior identical across database providers.
        var keys = scopes.Select(scope => scope.Key).Distinct().ToList();
        var tagRows = await this.Database.UserTags
            .AsNoTracking()
            .Where(item => keys.Contains(item.ScopeKey))
            .Select(item => new { item.ScopeKey, item.Value })
            .ToListAsync(cancellationToken);
        // Only tag values are tested here, not keys. The keys themselves are compared exactly and
        // case-sensitively.
        var matchingKeys = tagRows
            .Where(tag => Contains(tag.Value, query, terms))
            .Select(tag => tag.ScopeKey)
            .ToHashSet(StringComparer.Ordinal);
        if (matchingKeys.Count == 0)
        {
            return;
        }

        // Every readable media whose scope key has a matching tag is added, so media that share a
        // key match together.
        foreach (var scope in scopes)
        {
            if (matchingKeys.Contains(scope.Key))
            {
                matches.Add(scope.MediaId);
            }
        }
    }

    private async Task AddSemanticMatchesAsync(
        HashSet<Guid> matches,
        Dictionary<Guid, Guid> analysisOwners,
        string query,
        CancellationToken cancellationToken)
    {
        if (analysisOwners.Count == 0)
        {
            return;
        }

        // Embeds the truncated needle itself, not the expanded terms. A null or empty vector skips
        // the semantic stage entirely.
        var queryVector = await this.Embedder.EmbedAsync(query, cancellationToken);
        if (queryVector is not { Length: > 0 })
        {
            return;
        }

        // Analyses of media already matched by text are left out, so they do not take candidate
        // slots.
        var analysisIds = analysisOwners.Where(item => !matches.Contains(item.Value)).Select(item => item.Key).ToList();
        // Only rows with an actual embedding can produce a semantic match. Analyses created
        // before the embedder was enabled, or where embedding itself failed, have nothing to
        // score and must not consume the candidate window, which is taken in a fixed order.
        var tagEmbeddings = await this.Database.AiTags
            .AsNoTracking()
            .Where(item => item.Embedding != null && analysisIds.Contains(item.AnalysisId))
            .OrderBy(item => item.Id)
            .Take(SemanticCandidateLimit)
            .Select(item => new { item.AnalysisId, item.Embedding })
            .ToListAsync(cancellationToken);
        foreach (var row in tagEmbeddings)
        {
            // Checked again because an earlier row in this loop may already have added this media.
            // The check stops further tags of that media from being scored.
            var mediaId = analysisOwners[row.AnalysisId];
            if (matches.Contains(mediaId))
            {
                continue;
            }

            // The query filtered out null embeddings, so the null-forgiving operator holds here.
            if (Similarity(queryVector, row.Embedding!) >= SemanticThreshold)
            {
                matches.Add(mediaId);
            }
        }
    }

    /// <summary>
    /// Splits on spaces, commas and semicolons and drops words of two characters or fewer. For
    /// example, "a cat" gives cat, cats, kitten, meow. If every word is that short, the list is
    /// empty and only the whole needle can match in Contains.
    /// </summary>
    private static IReadOnlyList<string> Expand(string query)
    {
        var terms = query
            .Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(term => term.Length > 2)
            .ToList();
        // Iterates a snapshot so the related words added here are not themselves expanded.
        foreach (var term in terms.ToList())
        {
            if (Concepts.TryGetValue(term, out var related))
            {
                terms.AddRange(related);
            }
        }

        // Removes duplicates case-insensitively, such as "people" added by both "person" and
        // "man".
        return terms.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// True when the value contains the whole query or any single term, ignoring case. So "red car"
    /// matches a name that holds only "vehicle", since "car" expands to "vehicle".
    /// </summary>
    private static bool Contains(string? value, string query, IReadOnlyList<string> terms) =>
        !string.IsNullOrWhiteSpace(value) &&
        (value.Contains(query, StringComparison.OrdinalIgnoreCase) ||
         terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Reads the stored bytes as raw floats and returns their cosine similarity with the query. The
    /// result ranges from -1 to 1, and any size mismatch gives 0.
    /// </summary>
    private static double Similarity(float[] query, byte[] stored)
    {
        // Whole floats only: 1538 bytes give 384 floats, and the two trailing bytes are ignored.
        var length = stored.Length / sizeof(float);
        // An empty vector or a dimension unlike the query's scores 0, so it can never reach the
        // threshold.
        if (length == 0 || length != query.Length)
        {
            return 0;
        }

        var vector = new float[length];
        // Copies raw bytes, so the stored layout must be the same float format and byte order as
        // this machine.
        Buffer.BlockCopy(stored, 0, vector, 0, length * sizeof(float));
        double dot = 0, left = 0, right = 0;
        for (var index = 0; index < length; index++)
        {
            // Each product is computed in float and then summed into a double.
            dot += query[index] * vector[index];
            left += query[index] * query[index];
            right += vector[index] * vector[index];
        }

        var denominator = Math.Sqrt(left) * Math.Sqrt(right);
        // If either vector is all zeros, the near-zero denominator returns 0 instead of dividing
        // by zero.
        return denominator <= 0.000000001 ? 0 : dot / denominator;
    }
}
