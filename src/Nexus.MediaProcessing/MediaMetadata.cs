namespace Nexus.MediaProcessing;

/// <summary>
/// Technical details of one media file; fields a probe cannot supply, such as codecs of an image
/// or the duration of a still, are null.
/// </summary>
public sealed record MediaMetadata(
    long FileSizeBytes,
    string? Format,
    string? VideoCodec,
    string? AudioCodec,
    double? DurationSeconds,
    int? Width,
    int? Height,
    double? FrameRate);
