namespace Nexus.MediaProcessing;

/// <summary>Member names match Nexus.Contracts.Media.MediaFileType, as both are parsed from the same strings.</summary>
public enum MediaFileType { Video, Image, Audio }

/// <summary>The file extensions the catalogue accepts, lower case with the leading dot.</summary>
public static class MediaTypeCatalog
{
    public static readonly IReadOnlyList<string> Video =
        [".mp4", ".mov", ".m4v", ".mkv", ".avi", ".mxf", ".webm", ".mts", ".m2ts", ".mpg", ".mpeg", ".wmv"];

    public static readonly IReadOnlyList<string> Image =
        [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic"];

    public static readonly IReadOnlyList<string> Audio =
        [".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma", ".aif", ".aiff"];

    /// <summary>Camera raw video; probed by the separate raw tool and catalogued as video.</summary>
    public static readonly IReadOnlyList<string> RawVideo = [".braw"];

    public static bool IsSupported(string path) => Find(path) is not null;

    internal static MediaFileType? Find(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (Video.Contains(extension) || RawVideo.Contains(extension)) return MediaFileType.Video;
        if (Image.Contains(extension)) return MediaFileType.Image;
        if (Audio.Contains(extension)) return MediaFileType.Audio;
        return null;
    }
}

public static class MediaTypeDetector
{
    /// <summary>Detects the type from the extension; a file the catalogue does not accept is refused.</summary>
    public static MediaFileType FromPath(string path) => MediaTypeCatalog.Find(path)
        ?? throw new NotSupportedException($"'{Path.GetExtension(path)}' files are not supported media.");
}
