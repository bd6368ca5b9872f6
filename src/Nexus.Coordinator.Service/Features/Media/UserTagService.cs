/*
 * Keeps free-text tags on media, stored once per scope key derived from a media item, so every
 * item mapping to the same key shares one tag list. Each tag keeps the trimmed text as typed plus
 * a normalized form used for lookup, uniqueness and sort order. Add and remove both finish by
 * rereading the scope through ReadAsync, so callers always get the list as it now stands. The
 * option list and the tag search both work only within media that
 * MediaAuthorizationService.ReadableTo returns for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Authentication;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class UserTagService(CoordinatorDbContext database, MediaAuthorizationService authorization, TimeProvider clock)
{
    public const int MaximumLength = 40;
    const int MaximumPerScope = 50;

    /// <summary>
    /// Returns display values ordered by their normalized form, so "beach" and "Boat" sort
    /// case-insensitively.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadAsync(string scopeKey, CancellationToken cancellationToken) =>
        await database.UserTags
            .AsNoTracking()
            .Where(tag => tag.ScopeKey == scopeKey)
            .OrderBy(tag => tag.NormalizedValue)
            .Select(tag => tag.Value)
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyDictionary<string, List<string>>> ReadManyAsync(IReadOnlyCollection<string> scopeKeys, CancellationToken cancellationToken)
    {
        // Returns early with an empty dictionary for an empty key set, without running a query.
        if (scopeKeys.Count == 0)
        {
            return new Dictionary<string, List<string>>();
        }
        var keys = scopeKeys.ToList();
        var rows = await database.UserTags
            .AsNoTracking()
            .Where(tag => keys.Contains(tag.ScopeKey))
            .OrderBy(tag => tag.NormalizedValue)
            .Select(tag => new { tag.ScopeKey, tag.Value })
            .ToListAsync(cancellationToken);
        // Scopes with no tags get no entry in the result. Grouping keeps the query's order, so
        // each list stays sorted by normalized value.
        return rows
            .GroupBy(row => row.ScopeKey)
            .ToDictionary(group => group.Key, group => group.Select(row => row.Value).ToList());
    }

    public async Task<IReadOnlyList<string>> ReadOptionsAsync(AuthenticatedUser user, CancellationToken cancellationToken)
    {
        var scopes = await VisibleScopeKeysAsync(user, cancellationToken);
        var values = await ReadManyAsync(scopes, cancellationToken);
        // Case-insensitive distinct keeps the first spelling met, so "Beach" and "beach" on two
        // items yield one option.
        return values.Values
            .SelectMany(values => values)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<Guid>> MediaWithTagsAsync(
        AuthenticatedUser user,
        IReadOnlyCollection<string> values,
        CancellationToken cancellationToken)
    {
        // Search values go through Normalize, and blank ones are dropped; if none are left,
        // nothing is queried. An item matches when its scope holds any one of the values, not all
        // of them.
        var normalized = values.Select(Normalize).Where(value => value.Length > 0).Distinct().ToList();
        if (normalized.Count == 0)
        {
            return [];
        }
        // This step looks up tagged scopes across all media; the next step keeps only items the
        // user can read whose computed scope key is in this set.
        var scopes = (await database.UserTags
            .AsNoTracking()
            .Where(tag => normalized.Contains(tag.NormalizedValue))
            .Select(tag => tag.ScopeKey)
            .Distinct()
            .ToListAsync(cancellationToken)).ToHashSet(StringComparer.Ordinal);
        return (await authorization.ReadableTo(user)
            .Select(item => new { item.Id, item.Kind, item.ContentChecksum })
            .ToListAsync(cancellationToken))
            .Where(item => scopes.Contains(MediaContentScope.For(item.Id, item.Kind, item.ContentChecksum)))
            .Select(item => item.Id)
            .ToList();
    }

    public async Task<IReadOnlyList<string>> AddAsync(MediaRecord media, AuthenticatedUser user, string value, CancellationToken cancellationToken)
    {
        // A null value is treated as empty, so it fails the required check. The length limit
        // applies after trimming: 40 characters pass and 41 throw.
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            throw new InvalidOperationException("A tag value is required.");
        }
        if (trimmed.Length > MaximumLength)
        {
            throw new InvalidOperationException($"A tag must be {MaximumLength} characters or fewer.");
        }
        var scopeKey = MediaContentScope.For(media);
        var normalized = Normalize(trimmed);
        var existing = await database.UserTags
            .SingleOrDefaultAsync(tag => tag.ScopeKey == scopeKey && tag.NormalizedValue == normalized, cancellationToken);
        // If the tag is already present in any casing, nothing is written and the stored spelling
        // stays as it was.
        if (existing is null)
        {
            var count = await database.UserTags.CountAsync(tag => tag.ScopeKey == scopeKey, cancellationToken);
            // The limit applies only to new tags, so a scope already holding 50 rejects a 51st but
            // can still re-add one it has.
            if (count >= MaximumPerScope)
            {
                throw new InvalidOperationException($"A media item may hold {MaximumPerScope} tags.");
            }
            database.UserTags.Add(new UserTagRecord
            {
                Id = Guid.NewGuid(),
                ScopeKey = scopeKey,
                CreatedByUserIdSnapshot = user.Id,
                Value = trimmed,
                NormalizedValue = normalized,
                CreatedAt = clock.GetUtcNow()
            });
            await database.SaveChangesAsync(cancellationToken);
        }
        return await ReadAsync(scopeKey, cancellationToken);
    }

    public async Task<IReadOnlyList<string>> RemoveAsync(MediaRecord media, string value, CancellationToken cancellationToken)
    {
        var scopeKey = MediaContentScope.For(media);
        var normalized = Normalize(value ?? string.Empty);
        var existing = await database.UserTags
            .SingleOrDefaultAsync(tag => tag.ScopeKey == scopeKey && tag.NormalizedValue == normalized, cancellationToken);
        // Removing a tag that is absent is a no-op; the current list is still returned.
        if (existing is not null)
        {
            database.UserTags.Remove(existing);
            await database.SaveChangesAsync(cancellationToken);
        }
        return await ReadAsync(scopeKey, cancellationToken);
    }

    async Task<List<string>> VisibleScopeKeysAsync(AuthenticatedUser user, CancellationToken cancellationToken) =>
        (await authorization.ReadableTo(user)
            .Select(item => new { item.Id, item.Kind, item.ContentChecksum })
            .ToListAsync(cancellationToken))
            .Select(item => MediaContentScope.For(item.Id, item.Kind, item.ContentChecksum))
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Trims and lower-cases with the invariant culture: "  Beach " becomes "beach".
    /// </summary>
    static string Normalize(string value) => value.Trim().ToLowerInvariant();
}
