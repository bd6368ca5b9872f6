using System;
using System.Collections.Generic;

namespace Nexus.Contracts.Media;

/// <summary>
/// Aggregate totals across the machine's registered media assets.
/// </summary>
/// <param name="TotalAssets">Number of media assets the machine has registered.</param>
/// <param name="TotalBytes">Sum of their file sizes in bytes.</param>
public sealed record MediaStatsResponse(int TotalAssets, long TotalBytes);

/// <summary>
/// A workspace owner that appears in the media page's Owner filter.
/// </summary>
/// <param name="OwnerUserId">The registering owner's workspace account id, sent back as the selected filter value.</param>
/// <param name="OwnerUsername">Display name for the option.</param>
/// <param name="IsFormerMember">True when this owner is a previous member, so the UI can flag them distinctly.</param>
public sealed record MediaOwnerOption(Guid OwnerUserId, string OwnerUsername, bool IsFormerMember);

/// <summary>
/// One named choice for a media library filter dropdown (source or folder).
/// </summary>
/// <param name="Value">The machine name or folder path sent back as the filter value.</param>
/// <param name="Label">Display text for the option.</param>
public sealed record MediaFilterOption(string Value, string Label);

/// <summary>
/// Distinct values available for the media library's Source and Folder filters.
/// </summary>
public sealed record MediaFilterOptionsResponse(
    IReadOnlyList<MediaFilterOption> Machines,
    IReadOnlyList<MediaFilterOption> Folders);

/// <summary>
/// The machine's storage configuration and capacity: its proxy resolution, the
/// resolution options it supports, its proxy-store and worker-scratch paths, and
/// how many bytes its registered assets take up.
/// </summary>
/// <param name="ProxyStoragePath">The configured proxy store path.</param>
/// <param name="WorkspaceStoragePath">Worker scratch space for media-processing jobs (downloads, decodes). Empty when not configured.</param>
/// <param name="UsedBytes">Byte size of the machine's registered media assets. Null when unavailable.</param>
public sealed record StorageSettingsResponse(
    string ProxyResolution,
    IReadOnlyList<string> ProxyResolutions,
    string ProxyStoragePath,
    string WorkspaceStoragePath,
    long? UsedBytes);
