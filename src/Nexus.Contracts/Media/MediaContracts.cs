/*
 * Immutable record types for media data: a flat read model of a file's metadata, proxy, AI, tag
 * and review state, plus a tag request.
 */
using System;
using System.Collections.Generic;

namespace Nexus.Contracts.Media;
/// <summary>
/// Record equality compares every member, but the list members compare by reference, so two models
/// whose tag lists hold equal contents in different instances are unequal.
/// </summary>
public sealed record MediaReadModel(
    Guid Id,
    string FileName,
    MediaFileType MediaType,
    string Status,
    long FileSize,
    string Format,
    string VideoCodec,
    string AudioCodec,
    double? Duration,
    int? Width,
    int? Height,
    double? FrameRate,
    string MachineName,
    string MachineRole,
    string FolderName,
    DateTimeOffset CreatedAt,
    string? ThumbnailUrl,
    ProxyState? ProxyStatus,
    string? ProxyResolution,
    string? ProxyUrl,
    long? ProxyLength,
    string? ProxyError,
    IReadOnlyList<string> ProxyResolutions,
    IReadOnlyList<string> AiTags,
    AiState? AiStatus,
    string? AiError,
    IReadOnlyList<string> UserTags,
    string Availability,
    string? OriginalUrl,
    int SourceCount,
    string OwnerDisplayName,
    string ReviewStatus,
    string? ReviewPreviousStatus,
    string? ReviewUpdatedByUsername,
    DateTimeOffset? ReviewUpdatedAt,
    string? ReviewReason);
/// <summary>
/// The record does no validation, so an empty or blank Name is accepted.
/// </summary>
public sealed record AddUserTagRequest(string Name);
