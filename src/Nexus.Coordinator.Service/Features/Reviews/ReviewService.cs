/*
 * Lists, shows, comments on and decides reviews of edited media, storing each change through an EF
 * Core context and queueing rows in a frontend outbox. ReadableTo limits non-admins to reviews
 * whose media sits in a workspace they own; every read and the comment path go through it, while
 * decisions are for admins only. Comments and decisions share one per-review sequence from
 * NextSequenceAsync, so together they form a single ordered timeline. Each write bumps the
 * review's Version and UpdatedAt, adds a ReviewChanged outbox row, saves once, then rereads the
 * detail view with the caller's rights.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using Nexus.Contracts.Reviews;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Authentication;

namespace Nexus.Coordinator.Service.Features.Reviews;

/// <summary>
/// Serializes reviewer comments and administrator decisions per review.
/// </summary>
public sealed class ReviewService(
    CoordinatorDbContext database,
    TimeProvider clock)
{
    /// <summary>
    /// Checked against the trimmed text, counted in .NET string characters.
    /// </summary>
    private const int MaximumCommentLength = 2_000;

    public async Task<ReviewListResponse> ReadAsync(
        AuthenticatedUser user,
        CancellationToken cancellationToken)
    {
        var reviews = await ReadableTo(user).AsNoTracking().ToListAsync(cancellationToken);
        var items = new List<ReviewListItem>(reviews.Count);
        foreach (var review in reviews)
        {
            // Awaited one at a time because every item queries the same context, which does not
            // allow overlapping operations.
            items.Add(await ToListItemAsync(review, cancellationToken));
        }

        // Comparing right to left sorts newest UpdatedAt first.
        items.Sort((left, right) => right.UpdatedAt.CompareTo(left.UpdatedAt));
        return new ReviewListResponse(items, items.Count);
    }

    /// <summary>
    /// Returns null both when the review does not exist and when the user may not read it, so
    /// callers cannot tell the two apart.
    /// </summary>
    public async Task<ReviewDetailResponse?> ReadAsync(
        Guid reviewId,
        AuthenticatedUser user,
        CancellationToken cancellationToken)
    {
        var review = await ReadableTo(user)
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == reviewId, cancellationToken);
        if (review is null)
        {
            return null;
        }

        var comments = await database.ReviewComments
            .AsNoTracking()
            .Where(item => item.ReviewId == reviewId)
            .ToListAsync(cancellationToken);
        var decisions = await database.ReviewDecisions
            .AsNoTracking()
            .Where(item => item.ReviewId == reviewId)
            .ToListAsync(cancellationToken);

        return new ReviewDetailResponse(
            await ToListItemAsync(review, cancellationToken),
            comments
                .OrderBy(item => item.Sequence)
                .Select(ToResponse)
                .ToList(),
            decisions
                .OrderBy(item => item.Sequence)
                .Select(ToResponse)
                .ToList());
    }

    public async Task<ReviewDetailResponse?> AddCommentAsync(
        Guid reviewId,
        AuthenticatedUser user,
        string body,
        CancellationToken cancellationToken)
    {
        // Tracked, unlike the reads, so the Version and UpdatedAt changes below are saved; an
        // unreadable review throws instead of returning null.
        var review = await ReadableTo(user)
            .SingleOrDefaultAsync(item => item.Id == reviewId, cancellationToken)
            ?? throw new ReviewNotFoundException();
        // SingleAsync throws if the caller's account row is missing; its details are copied into
        // the comment so later account changes leave it as written.
        var account = await database.Users
            .AsNoTracking()
            .SingleAsync(item => item.Id == user.Id, cancellationToken);
        var now = clock.GetUtcNow();
        var comment = new ReviewCommentRecord
        {
            Id = Guid.NewGuid(),
            ReviewId = review.Id,
            AuthorIdSnapshot = account.Id,
            AuthorDisplayNameSnapshot = account.DisplayName,
            AuthorEmailSnapshot = account.Email,
            AuthorRoleSnapshot = account.Role,
            Body = Comment(body),
            Sequence = await NextSequenceAsync(review.Id, cancellationToken),
            CreatedAt = now,
        };

        database.ReviewComments.Add(comment);
        // Incremented before AddUpdate so the outbox row carries the new version.
        review.Version++;
        review.UpdatedAt = now;
        var renderJobId = await database.Media
            .AsNoTracking()
            .Where(item => item.Id == review.EditedMediaId)
            .Select(item => item.RenderJobId)
            .SingleAsync(cancellationToken);
        // A comment leaves the state unchanged, so the payload carries the render job only if the
        // review was already approved.
        AddUpdate(review, renderJobId, "Comment", now);
        await database.SaveChangesAsync(cancellationToken);
        return await ReadAsync(review.Id, user, cancellationToken);
    }

    public async Task<ReviewDetailResponse?> SetDecisionAsync(
        Guid reviewId,
        AuthenticatedUser user,
        SetReviewDecisionRequest request,
        CancellationToken cancellationToken)
    {
        // Ordinal comparison against the enum name, so the role must be exactly "Admin" in that
        // case.
        if (!string.Equals(user.Role, AccountRole.Admin.ToString(), StringComparison.Ordinal))
        {
            throw new ReviewAccessException();
        }

        // Not filtered through ReadableTo, since an admin can read every review.
        var review = await database.Reviews.SingleOrDefaultAsync(
            item => item.Id == reviewId,
            cancellationToken) ?? throw new ReviewNotFoundException();
        // The state is matched ignoring case, so "approved" and "Approved" both parse; a number
        // that names no state is refused.
        if (!Enum.TryParse<ReviewState>(request.State, ignoreCase: true, out var state) || !Enum.IsDefined(state))
        {
            throw new InvalidOperationException("Review state must be Approved, Rejected, or Pending.");
        }

        var account = await database.Users
            .AsNoTracking()
            .SingleAsync(item => item.Id == user.Id, cancellationToken);
        var now = clock.GetUtcNow();
        // One number serves both rows: with a comment present and a current maximum of 4, the
        // comment takes 5 and the decision 6; without one, the decision takes 5.
        var sequence = await NextSequenceAsync(review.Id, cancellationToken);
        ReviewCommentRecord? comment = null;
        // A blank or whitespace-only comment is skipped rather than rejected, so a decision may
        // stand alone.
        if (!string.IsNullOrWhiteSpace(request.Comment))
        {
            comment = new ReviewCommentRecord
            {
                Id = Guid.NewGuid(),
                ReviewId = review.Id,
                AuthorIdSnapshot = account.Id,
                AuthorDisplayNameSnapshot = account.DisplayName,
                AuthorEmailSnapshot = account.Email,
                AuthorRoleSnapshot = account.Role,
                Body = Comment(request.Comment),
                Sequence = sequence++,
                CreatedAt = now,
            };
            database.ReviewComments.Add(comment);
        }

        // PreviousState is read here, before the state is overwritten below.
        database.ReviewDecisions.Add(new ReviewDecisionRecord
        {
            Id = Guid.NewGuid(),
            ReviewId = review.Id,
            PreviousState = review.CurrentState,
            NewState = state,
            AdminIdSnapshot = account.Id,
            AdminDisplayNameSnapshot = account.DisplayName,
            AdminEmailSnapshot = account.Email,
            CommentId = comment?.Id,
            Sequence = sequence,
            CreatedAt = now,
        });
        review.CurrentState = state;
        review.Version++;
        review.UpdatedAt = now;
        var media = await database.Media.SingleAsync(
            item => item.Id == review.EditedMediaId,
            cancellationToken);
        // Approval keeps an existing PublishedAt or sets it to now, so re-approving keeps the
        // first time; any other state clears it.
        media.PublishedAt = state == ReviewState.Approved ? media.PublishedAt ?? now : null;
        // Called after the state change so the payload reports the new state and, for an approval,
        // the render job.
        AddUpdate(review, media.RenderJobId, "Decision", now);
        // Uses the clock's ticks as the version, since media has no counter bumped here.
        database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "MediaChanged",
            EntityId = media.Id,
            Version = now.UtcTicks,
            Payload = JsonSerializer.Serialize(new { mediaId = media.Id }),
            CreatedAt = now,
        });
        await database.SaveChangesAsync(cancellationToken);
        return await ReadAsync(review.Id, user, cancellationToken);
    }

    /// <summary>
    /// Admins get the unfiltered set; others get reviews whose media has a workspace owned by them,
    /// so media with no workspace is hidden from every non-admin.
    /// </summary>
    private IQueryable<ReviewRecord> ReadableTo(AuthenticatedUser user)
    {
        var reviews = database.Reviews.AsQueryable();
        if (string.Equals(user.Role, AccountRole.Admin.ToString(), StringComparison.Ordinal))
        {
            return reviews;
        }

        return reviews.Where(review =>
            database.Media.Any(media =>
                media.Id == review.EditedMediaId &&
                media.WorkspaceId != null &&
                database.Workspaces.Any(workspace =>
                    workspace.Id == media.WorkspaceId &&
                    workspace.OwnerIdSnapshot == user.Id)));
    }

    /// <summary>
    /// Runs five queries per review; metadata and proxy are matched to the media's CurrentVersion,
    /// and only a Ready proxy counts.
    /// </summary>
    private async Task<ReviewListItem> ToListItemAsync(
        ReviewRecord review,
        CancellationToken cancellationToken)
    {
        var media = await database.Media
            .AsNoTracking()
            .SingleAsync(item => item.Id == review.EditedMediaId, cancellationToken);
        var metadata = await database.MediaMetadata
            .AsNoTracking()
            .SingleOrDefaultAsync(
                item => item.MediaId == media.Id &&
                    item.ProcessingVersion == media.CurrentVersion,
                cancellationToken);
        // Media without a workspace lists an empty editor name.
        var workspace = await database.Workspaces
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == media.WorkspaceId, cancellationToken);
        // Loads all decisions and takes the highest sequence in memory; null when the review has
        // none, giving no deciding admin.
        var lastDecision = (await database.ReviewDecisions
                .AsNoTracking()
                .Where(item => item.ReviewId == review.Id)
                .ToListAsync(cancellationToken))
            .OrderByDescending(item => item.Sequence)
            .FirstOrDefault();
        var proxy = await database.Proxies
            .AsNoTracking()
            .Where(item => item.MediaId == media.Id &&
                item.ProcessingVersion == media.CurrentVersion &&
                item.State == MediaProcessState.Ready)
            .Select(item => new { item.Length })
            .SingleOrDefaultAsync(cancellationToken);

        // File size falls back to 0 without metadata, and the proxy URL appears only when a ready
        // proxy was found.
        return new ReviewListItem(
            review.Id,
            media.Id,
            media.RenderJobId,
            media.FileName,
            media.Type.ToString(),
            metadata?.FileSizeBytes ?? 0,
            proxy?.Length,
            workspace?.OwnerDisplayNameSnapshot ?? string.Empty,
            review.CurrentState.ToString(),
            review.Version,
            lastDecision?.AdminDisplayNameSnapshot,
            review.CreatedAt,
            review.UpdatedAt,
            $"/api/media/{media.Id:D}/thumbnail",
            proxy is null ? null : $"/api/media/{media.Id:D}/proxy",
            $"/api/media/{media.Id:D}/original");
    }

    /// <summary>
    /// Only rows already saved are counted, so both writers compute the value before adding their
    /// own rows.
    /// </summary>
    private async Task<long> NextSequenceAsync(
        Guid reviewId,
        CancellationToken cancellationToken)
    {
        var comments = await database.ReviewComments
            .AsNoTracking()
            .Where(item => item.ReviewId == reviewId)
            .Select(item => item.Sequence)
            .ToListAsync(cancellationToken);
        var decisions = await database.ReviewDecisions
            .AsNoTracking()
            .Where(item => item.ReviewId == reviewId)
            .Select(item => item.Sequence)
            .ToListAsync(cancellationToken);
        // With comments at 1 and 3 and a decision at 2 the result is 4; with no rows
        // DefaultIfEmpty gives 0, so the first entry is 1.
        return comments.Concat(decisions).DefaultIfEmpty(0).Max() + 1;
    }

    /// <summary>
    /// Only adds the row; it is written by the caller's SaveChangesAsync together with the rest of
    /// the change.
    /// </summary>
    private void AddUpdate(ReviewRecord review, Guid? renderJobId, string kind, DateTimeOffset now)
    {
        database.FrontendOutbox.Add(
            new FrontendOutboxRecord
            {
                Type = "ReviewChanged",
                EntityId = review.Id,
                Version = review.Version,
                Payload = JsonSerializer.Serialize(new
                {
                    reviewId = review.Id,
                    mediaId = review.EditedMediaId,
                    workspaceOutputId = review.EditedMediaId,
                    renderJobId = review.CurrentState == ReviewState.Approved
                        ? renderJobId
                        : null,
                    kind,
                    state = review.CurrentState.ToString(),
                }),
                CreatedAt = now,
            });
    }

    /// <summary>
    /// Null is treated as empty, so it fails as a missing comment; the stored body is the trimmed
    /// text.
    /// </summary>
    private static string Comment(string value)
    {
        var comment = (value ?? string.Empty).Trim();
        if (comment.Length == 0)
        {
            throw new InvalidOperationException("A comment is required.");
        }

        if (comment.Length > MaximumCommentLength)
        {
            throw new InvalidOperationException(
                $"A comment must be {MaximumCommentLength} characters or fewer.");
        }

        return comment;
    }

    /// <summary>
    /// Role and state enums are sent as their names rather than numbers.
    /// </summary>
    private static ReviewCommentResponse ToResponse(ReviewCommentRecord comment) =>
        new(
            comment.Id,
            comment.AuthorDisplayNameSnapshot,
            comment.AuthorRoleSnapshot.ToString(),
            comment.Body,
            comment.Sequence,
            comment.CreatedAt);

    private static ReviewDecisionResponse ToResponse(ReviewDecisionRecord decision) =>
        new(
            decision.Id,
            decision.PreviousState.ToString(),
            decision.NewState.ToString(),
            decision.AdminDisplayNameSnapshot,
            decision.CommentId,
            decision.Sequence,
            decision.CreatedAt);
}
