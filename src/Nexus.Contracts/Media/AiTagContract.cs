/*
 * Immutable tag record; its generated equality compares the Embedding array by reference, not by
 * element contents.
 */
namespace Nexus.Contracts.Media;

public sealed record AiTagContract(
    string Value,
    string? Category,
    double? Confidence,
    float[]? Embedding);
