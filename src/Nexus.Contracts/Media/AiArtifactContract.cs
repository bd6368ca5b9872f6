/*
 * Immutable record of an AI processing state, with an optional input checksum, tags, transcript,
 * summary and error text.
 */
using System.Collections.Generic;

namespace Nexus.Contracts.Media;

public sealed record AiArtifactContract(
    AiState State,
    string? InputChecksum,
    IReadOnlyList<AiTagContract>? Tags,
    string? Transcript,
    string? Summary,
    string? Error);
