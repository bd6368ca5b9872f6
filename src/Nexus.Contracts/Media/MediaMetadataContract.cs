/*
 * Immutable record of media size and format, plus nullable codec, duration, dimension and
 * frame-rate values.
 */
namespace Nexus.Contracts.Media;

public sealed record MediaMetadataContract(
    long FileSizeBytes,
    string Format,
    string? VideoCodec,
    string? AudioCodec,
    double? DurationSeconds,
    int? Width,
    int? Height,
    double? FrameRate);
