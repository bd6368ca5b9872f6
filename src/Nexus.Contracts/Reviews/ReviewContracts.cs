/*
 * Immutable record shapes for returning reviews: a list of review items with a separate total
 * count, and a detail view that pairs one review item with its comments and decisions.
 */
namespace Nexus.Contracts.Reviews;

public sealed record ReviewListResponse(
    IReadOnlyList<ReviewListItem> Items,
    int Total);

/// <summary>
/// RenderJobId, ProxySize, ReviewerDisplayName and the three URL fields are nullable, so any of
/// them may be absent for a review.
/// </summary>
public sealed record ReviewListItem(
    Guid ReviewId,
    Guid WorkspaceOutputId,
    Guid? RenderJobId,
    string FileName,
    string MediaType,
    long FileSize,
    long? ProxySize,
    string EditorDisplayName,
    string State,
    long Version,
    string? ReviewerDisplayName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? ThumbnailUrl,
    string? ProxyUrl,
    string? OriginalUrl);

public sealed record ReviewDetailResponse(
    ReviewListItem Review,
    IReadOnlyList<ReviewCommentResponse> Comments,
    IReadOnlyList<ReviewDecisionResponse> Decisions);

public sealed record ReviewCommentResponse(
    Guid CommentId,
    string AuthorDisplayName,
    string AuthorRole,
    string Body,
    long Sequence,
    DateTimeOffset CreatedAt);
