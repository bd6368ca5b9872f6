/*
 * Request to cancel AI work on one media processing version, with a reason.
 */
namespace Nexus.Contracts.Workers;

public sealed record CancelMediaAiRequest(
    Guid OperationId,
    Guid MediaId,
    int ProcessingVersion,
    AiCancellationReason Reason);
