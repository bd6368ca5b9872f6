/*
 * Immutable request describing one media file: its ids, processing version, source path, size,
 * timestamp and checksum, plus metadata, thumbnail length and checksum, and nested proxy and AI
 * results.
 */
using System;

namespace Nexus.Contracts.Media;

public sealed record BeginMediaUploadRequest(
    Guid MediaId,
    Guid SharedFolderId,
    int ProcessingVersion,
    string RelativePath,
    string FileName,
    long SourceFileSize,
    DateTimeOffset SourceModifiedAt,
    string SourceChecksum,
    MediaFileType MediaType,
    MediaMetadataContract Metadata,
    long ThumbnailLength,
    string ThumbnailChecksum,
    ProxyArtifactContract Proxy,
    AiArtifactContract Ai);
