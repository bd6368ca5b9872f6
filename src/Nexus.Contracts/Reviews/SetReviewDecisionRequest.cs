/*
 * Immutable request record pairing a requested review state string with a comment.
 */
namespace Nexus.Contracts.Reviews;

public sealed record SetReviewDecisionRequest(string State, string Comment);
