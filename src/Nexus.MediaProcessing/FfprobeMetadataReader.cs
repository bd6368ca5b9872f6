/*
 * Reads size, container, codecs, duration, dimensions and frame rate from a media file by running
 * an external probe tool and parsing its JSON output. Files with a .braw extension go to a
 * separate configured tool whose top-level JSON fields are read directly. Every other file goes
 * through FFprobe, and Parse merges its format section with the streams. The Read helpers return
 * null when a property is missing, has the wrong JSON kind or does not parse. File size always
 * comes from the file on disk, not from the tool.
 */
using System.Globalization;
using System.Text.Json;

namespace Nexus.MediaProcessing;

/// <summary>Reads media metadata with the FFprobe executable configured by the sharing client.</summary>
public sealed class FfprobeMetadataReader(MediaProcessingOptions options) : IMetadataReader
{
    public async Task<MediaMetadata> ReadAsync(string sourcePath, MediaFileType mediaType, CancellationToken cancellationToken)
    {
        // The extension match ignores case, so ".BRAW" takes the same path.
        if (Path.GetExtension(sourcePath).Equals(".braw", StringComparison.OrdinalIgnoreCase))
            return await ReadBrawAsync(sourcePath, cancellationToken);
        // Only the first value of the run result, the tool's output, is parsed, with a one-minute
        // limit.
        var (output, _) = await MediaProcessRunner.RunAsync(options.FfprobePath,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", sourcePath],
            TimeSpan.FromMinutes(1), cancellationToken);
        using var document = JsonDocument.Parse(output);
        return Parse(document.RootElement, new FileInfo(sourcePath).Length, mediaType);
    }

    private async Task<MediaMetadata> ReadBrawAsync(string sourcePath, CancellationToken cancellationToken)
    {
        // Both the tool and its library folder must be configured before the tool is started.
        if (string.IsNullOrWhiteSpace(options.BrawToolPath) ||
            string.IsNullOrWhiteSpace(options.BrawLibrariesPath))
            throw new InvalidOperationException("BRAW processing is not installed on this machine.");
        var (output, _) = await MediaProcessRunner.RunAsync(options.BrawToolPath,
            ["probe", "--libs", options.BrawLibrariesPath, sourcePath], TimeSpan.FromMinutes(2),
            cancellationToken);
        using var document = JsonDocument.Parse(output);
        var root = document.RootElement;
        // Container and video codec are fixed labels and the audio codec is left null; zero or
        // negative tool values become null.
        return new MediaMetadata(new FileInfo(sourcePath).Length, "BRAW", "Blackmagic RAW", null,
            PositiveDouble(root, "durationSeconds"), PositiveInt(root, "width"),
            PositiveInt(root, "height"), PositiveDouble(root, "frameRate"));
    }

    private static MediaMetadata Parse(JsonElement root, long size, MediaFileType type)
    {
        // A default JsonElement has an undefined kind, so the Object checks in the Read helpers
        // make every format lookup return null.
        var format = root.TryGetProperty("format", out var element) ? element : default;
        // FFprobe reports durations as JSON strings, so they are parsed as text with the invariant
        // culture.
        double? duration = ReadDouble(format, "duration");
        string? container = ReadString(format, "format_name");
        int? width = null;
        int? height = null;
        double? frameRate = null;
        string? videoCodec = null;
        string? audioCodec = null;
        if (root.TryGetProperty("streams", out var streams))
            foreach (var stream in streams.EnumerateArray())
            {
                var kind = ReadString(stream, "codec_type");
                // Only the first real video stream counts (images keep no codec, so their width
                // closes the guard); cover art flagged as attached_pic is skipped so album art
                // does not supply dimensions.
                if (kind == "video" && videoCodec is null && width is null && !AttachedPicture(stream))
                {
                    width = ReadInt(stream, "width");
                    height = ReadInt(stream, "height");
                    // Images keep their dimensions but drop codec and frame rate.
                    videoCodec = type == MediaFileType.Image ? null : ReadString(stream, "codec_name");
                    frameRate = type == MediaFileType.Image ? null : ReadRate(stream, "r_frame_rate");
                    // The ??= keeps the format-level duration when one exists, and otherwise takes
                    // the first stream that reports one.
                    duration ??= ReadDouble(stream, "duration");
                }
                else if (kind == "audio" && audioCodec is null)
                {
                    audioCodec = ReadString(stream, "codec_name");
                    duration ??= ReadDouble(stream, "duration");
                }
            }
        // Images never report a duration, even when a stream carries one.
        if (type == MediaFileType.Image) duration = null;
        return new MediaMetadata(size, container, videoCodec, audioCodec, duration, width,
            height, frameRate);
    }

    private static bool AttachedPicture(JsonElement stream) =>
        stream.TryGetProperty("disposition", out var disposition) &&
        disposition.TryGetProperty("attached_pic", out var value) && value.GetInt32() == 1;

    private static string? ReadString(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item)
            ? item.GetString() : null;

    private static int? ReadInt(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) &&
        item.TryGetInt32(out var result) ? result : null;

    private static double? ReadDouble(JsonElement value, string name) =>
        ReadString(value, name) is { } text &&
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result : null;

    private static double? ReadRate(JsonElement value, string name)
    {
        // A missing or empty rate yields null.
        if (ReadString(value, name) is not { Length: > 0 } text) return null;
        var parts = text.Split('/');
        // A fraction such as "30000/1001" gives about 29.97. "0/0" fails the divisor check and
        // then the plain parse below, so it yields null.
        if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var number) &&
            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                out var divisor) && divisor != 0) return number / divisor;
        // Plain numbers such as "25" are parsed directly.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture,
            out var result) ? result : null;
    }

    /// <summary>
    /// Zero or negative values count as unknown and become null.
    /// </summary>
    private static int? PositiveInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.TryGetInt32(out var result) &&
        result > 0 ? result : null;
    private static double? PositiveDouble(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.TryGetDouble(out var result) &&
        result > 0 ? result : null;
}
