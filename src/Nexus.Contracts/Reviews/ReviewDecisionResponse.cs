/*
 * Immutable record of a review state change, with admin name, optional comment id, sequence and
 * timestamp.
 */
using System;

namespace Nexus.Contracts.Reviews;

public sealed record ReviewDecisionResponse(
    Guid DecisionId,
    string PreviousState,
    string NewState,
    string AdminDisplayName,
    Guid? CommentId,
    long Sequence,
    DateTimeOffset CreatedAt);
