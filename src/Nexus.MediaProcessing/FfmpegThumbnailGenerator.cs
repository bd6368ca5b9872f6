using System.Globalization;

namespace Nexus.MediaProcessing;

/// <summary>Writes a JPEG thumbnail at most 640 pixels wide with the configured FFmpeg.</summary>
public sealed class FfmpegThumbnailGenerator(MediaProcessingOptions options) : IThumbnailGenerator
{
    public async Task CreateAsync(string sourcePath, string destinationPath, MediaFileType mediaType,
        MediaMetadata metadata, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        List<string> arguments = ["-v", "error", "-y"];
        if (mediaType == MediaFileType.Video && metadata.DurationSeconds is > 0 and var duration)
            // A frame a tenth of the way in (at most 10 s) skips black lead-in frames.
            arguments.AddRange(["-ss", Math.Min(duration * 0.1, 10).ToString("0.###", CultureInfo.InvariantCulture)]);
        arguments.AddRange(["-i", sourcePath]);
        // Audio has no picture of its own, so its thumbnail is the waveform.
        arguments.AddRange(mediaType == MediaFileType.Audio
            ? ["-filter_complex", "showwavespic=s=640x360:colors=0x3b82f6"]
            : ["-vf", "scale='min(640,iw)':-2"]);
        arguments.AddRange(["-frames:v", "1", "-update", "1", "-q:v", "3", "-f", "image2", destinationPath]);
        await MediaProcessRunner.RunAsync(options.FfmpegPath, arguments, TimeSpan.FromMinutes(2), cancellationToken);
        if (!File.Exists(destinationPath) || new FileInfo(destinationPath).Length == 0)
            throw new InvalidOperationException("FFmpeg produced no thumbnail.");
    }
}
