/*
 * Immutable records hold the data exchanged about AI processing of media: operation inventory
 * entries, per-media results with tags, commit confirmations and a coordinator-plus-workers
 * machine listing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nexus.Contracts.Workers;

public sealed record AiOperationInventoryItem(Guid OperationId, Guid MediaId, int ProcessingVersion)
{
    public const int MaxItems = 256;
}

/// <summary>
/// Record equality compares Embedding by array reference, so two tags with equal vectors in
/// separate arrays are unequal.
/// </summary>
public sealed record MediaAiTag(
    string Value,
    string Category,
    double? Confidence,
    float[] Embedding);

public sealed record MediaAiResult(
    Guid OperationId,
    Guid MediaId,
    int ProcessingVersion,
    string InputChecksum,
    IReadOnlyList<MediaAiTag> Tags,
    string Transcript,
    string Summary,
    string? Error);

/// <summary>
/// Repeats the identity fields of a MediaAiResult and adds a disposition.
/// </summary>
public sealed record MediaAiCommitConfirmation(
    Guid OperationId,
    Guid MediaId,
    int ProcessingVersion,
    string InputChecksum,
    AiCommitDisposition Disposition);

public sealed record MachinesResponse(
    MachineReadModel Coordinator,
    IReadOnlyList<MachineReadModel> Workers);
