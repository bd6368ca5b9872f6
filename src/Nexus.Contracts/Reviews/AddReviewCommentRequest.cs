/*
 * Immutable request record holding only the text body of a review comment.
 */
namespace Nexus.Contracts.Reviews;

public sealed record AddReviewCommentRequest(string Body);
