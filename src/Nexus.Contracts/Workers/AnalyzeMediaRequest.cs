/*
 * Request to analyze one media input artifact, carrying its expected length and checksum.
 */
namespace Nexus.Contracts.Workers;

public sealed record AnalyzeMediaRequest(
    Guid OperationId,
    Guid MediaId,
    int ProcessingVersion,
    Media.MediaFileType MediaType,
    Guid InputArtifactId,
    AiInputType InputArtifactType,
    long InputLength,
    string InputChecksum);
