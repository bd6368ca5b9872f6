/*
 * Immutable request, response and confirmation records for media and proxy uploads; because they
 * are records, two instances with equal field values compare as equal.
 */
using System;
using System.Collections.Generic;

namespace Nexus.Contracts.Media;

public sealed record MediaCommitConfirmation(
    Guid MediaId,
    int ProcessingVersion,
    string SourceChecksum,
    string ThumbnailChecksum,
    string ProxyChecksum);

public sealed record MediaAvailabilityItem(
    Guid MediaId,
    Guid SharedFolderId,
    int ProcessingVersion,
    string SourceChecksum);

public sealed record MediaAvailabilityResponse(
    IReadOnlyList<Guid> MissingMediaIds);

public sealed record BeginProxyUploadRequest(
    Guid OperationId,
    Guid MediaId,
    int ProcessingVersion,
    string Resolution,
    long Length,
    string Checksum);

/// <summary>
/// Confirmation defaults to null, so a response can be built from an UploadId alone.
/// </summary>
public sealed record BeginProxyUploadResponse(
    Guid UploadId,
    ProxyCommitConfirmation? Confirmation = null);

public sealed record ProxyCommitConfirmation(
    Guid OperationId,
    Guid MediaId,
    int ProcessingVersion,
    string Resolution,
    string Checksum);
