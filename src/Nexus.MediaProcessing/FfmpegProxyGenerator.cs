namespace Nexus.MediaProcessing;

/// <summary>
/// Writes an H.264/AAC .mp4 proxy for video and an AAC .m4a proxy for audio with the configured
/// FFmpeg. The resolution names the short side of the picture; smaller sources are not enlarged.
/// </summary>
public sealed class FfmpegProxyGenerator(MediaProcessingOptions options) : IProxyGenerator
{
    public static string Extension(MediaFileType mediaType) => mediaType switch
    {
        MediaFileType.Video => ".mp4",
        MediaFileType.Audio => ".m4a",
        _ => throw new NotSupportedException($"{mediaType} media has no proxy."),
    };

    public async Task CreateAsync(string sourcePath, string destinationPath, MediaFileType mediaType,
        MediaMetadata metadata, string resolution, CancellationToken cancellationToken)
    {
        _ = Extension(mediaType);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        List<string> arguments = ["-v", "error", "-y", "-i", sourcePath];
        if (mediaType == MediaFileType.Video)
            arguments.AddRange(["-map", "0:v:0", "-map", "0:a:0?", "-vf", Scale(metadata, ShortSide(resolution)),
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p"]);
        else
            arguments.AddRange(["-map", "0:a:0", "-vn"]);
        arguments.AddRange(["-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart", "-f",
            mediaType == MediaFileType.Video ? "mp4" : "ipod", destinationPath]);
        await MediaProcessRunner.RunAsync(options.FfmpegPath, arguments, TimeSpan.FromHours(6), cancellationToken);
        if (!File.Exists(destinationPath) || new FileInfo(destinationPath).Length == 0)
            throw new InvalidOperationException("FFmpeg produced no proxy.");
    }

    private static int ShortSide(string resolution) => resolution switch
    {
        "540p" => 540,
        "720p" => 720,
        "1080p" => 1080,
        _ => throw new ArgumentException($"Proxy resolution '{resolution}' is not supported.", nameof(resolution)),
    };

    private static string Scale(MediaMetadata metadata, int target)
    {
        var portrait = metadata.Width is { } width && metadata.Height is { } height && width < height;
        var shortSide = portrait ? metadata.Width : metadata.Height;
        // Even sizes are required by yuv420p; -2 keeps the aspect ratio with an even long side.
        var size = shortSide is { } known && known < target ? known - known % 2 : target;
        return portrait ? $"scale={size}:-2" : $"scale=-2:{size}";
    }
}
