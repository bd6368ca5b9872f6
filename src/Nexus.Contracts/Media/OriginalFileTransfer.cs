namespace Nexus.Contracts.Media;

/// <summary>
/// Request to transfer the original file of a media item.
/// </summary>
public sealed record OriginalFileRequest(
    Guid TransferId,
    Guid MediaId,
    int ProcessingVersion,
    long ExpectedLength,
    string? Checksum);

/// <summary>
/// Reports a failure during the original file transfer.
/// </summary>
public sealed record OriginalFileFailure(
    Guid TransferId,
    string Error);
