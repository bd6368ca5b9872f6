using Nexus.Coordinator.Service.Data;

namespace Nexus.Coordinator.Service.Features.Media;

public static class MediaContentScope
{
    const int ChecksumLength = 64;

    public static string For(MediaRecord media)
        => For(media.Id, media.Kind, media.ContentChecksum);

    /// <summary>
    /// Original media with a 64-character hex checksum share a scope keyed by lowercased checksum,
    /// so identical content maps to one key; anything else falls back to a per-media key.
    /// </summary>
    public static string For(Guid mediaId, MediaKind kind, string? checksum)
        => kind == MediaKind.Original && IsKnownChecksum(checksum)
            ? "content:" + checksum!.ToLowerInvariant()
            : $"media:{mediaId:D}";

    public static bool IsKnownChecksum(string? checksum)
        => checksum is { Length: ChecksumLength } && checksum.All(Uri.IsHexDigit);
}
