/*
 * Immutable positional record carrying a review's identifier, state text and version number.
 */
namespace Nexus.Contracts.DaVinci;

public sealed record WorkspaceReviewResponse(
    Guid ReviewId,
    string State,
    long Version);
