/*
 * Immutable records for a render project upload result and a render submission request; the
 * request carries a project upload id and checksum plus a list of media references.
 */
namespace Nexus.Contracts.DaVinci;

public sealed record RenderProjectUploadResponse(
    Guid ProjectUploadId,
    string FileName,
    long Length,
    string Checksum,
    DateTimeOffset ExpiresAt);

public sealed record SubmitRenderRequest(
    Guid SubmissionId,
    Guid ProjectUploadId,
    string ProjectChecksum,
    string TimelineName,
    string TimelineUniqueId,
    string OutputName,
    string RenderFormat,
    string RenderCodec,
    IReadOnlyList<RenderMediaReference> MediaReferences,
    string? Comment);

/// <summary>
/// Positional record, so two references with equal media id, version, checksum and reference string
/// compare equal.
/// </summary>
public sealed record RenderMediaReference(
    Guid MediaId,
    int ProcessingVersion,
    string SourceChecksum,
    string ProjectMediaReference);
