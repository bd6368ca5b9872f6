using Nexus.FileTransfer;

namespace Nexus.MediaProcessing;

/// <summary>What preparing one source yields: its checksum, metadata and the written thumbnail.</summary>
public sealed record ProcessedMedia(
    string SourceChecksum,
    MediaMetadata Metadata,
    long ThumbnailLength,
    string ThumbnailChecksum);

/// <summary>Reads a source's metadata and writes its thumbnail into a work directory.</summary>
public sealed class MediaProcessor(IMetadataReader metadataReader, IThumbnailGenerator thumbnailGenerator)
{
    public const string ThumbnailFileName = "thumbnail.jpg";

    /// <summary>
    /// A checksum the caller already computed is kept; without one the source is hashed here.
    /// </summary>
    public async Task<ProcessedMedia> ProcessAsync(string sourcePath, string workDirectory,
        string? knownChecksum, CancellationToken cancellationToken)
    {
        var type = MediaTypeDetector.FromPath(sourcePath);
        var checksum = string.IsNullOrWhiteSpace(knownChecksum)
            ? await FileChecksum.ReadSha256Async(sourcePath, cancellationToken)
            : knownChecksum;
        var metadata = await metadataReader.ReadAsync(sourcePath, type, cancellationToken);
        Directory.CreateDirectory(workDirectory);
        var thumbnail = Path.Combine(workDirectory, ThumbnailFileName);
        await thumbnailGenerator.CreateAsync(sourcePath, thumbnail, type, metadata, cancellationToken);
        return new ProcessedMedia(checksum, metadata, new FileInfo(thumbnail).Length,
            await FileChecksum.ReadSha256Async(thumbnail, cancellationToken));
    }
}
