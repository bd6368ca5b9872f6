/*
 * Immutable record that describes one render job, with its identifiers, submitter details, state,
 * progress, attempt count, timestamps and status text.
 */
namespace Nexus.Contracts.DaVinci;

/// <summary>
/// The nullable members (Progress, StartedAt, CompletedAt, Error, Output, Review) may be absent,
/// and as a record it compares by value.
/// </summary>
public sealed record RenderJobResponse(
    Guid RenderJobId,
    Guid SubmissionId,
    Guid SubmittedByUserId,
    string? SubmittedByDisplayName,
    string? SubmittedByEmail,
    string OutputName,
    string TimelineName,
    string State,
    double? Progress,
    int AttemptCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string? Error,
    DateTimeOffset? NextAttemptAt,
    string StatusCode,
    string StatusTitle,
    string StatusMessage,
    bool CanRetry,
    string? SubmissionComment,
    WorkspaceOutputResponse? Output,
    WorkspaceReviewResponse? Review);
