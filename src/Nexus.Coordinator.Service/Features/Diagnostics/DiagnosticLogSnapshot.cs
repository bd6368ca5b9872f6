namespace Nexus.Coordinator.Service.Features.Diagnostics;

/// <summary>
/// Fixed-size diagnostic log status returned to the management frontend.
/// </summary>
public sealed record DiagnosticLogSnapshot(
    bool Enabled,
    int FileCount,
    long TotalBytes,
    DateTimeOffset? LastActivityUtc,
    int RetentionDays,
    long MaximumFileBytes);

/// <summary>
/// A streamable diagnostic log download and the safe file name to present.
/// </summary>
public sealed record DiagnosticLogDownload(
    Stream Stream,
    string FileName);
