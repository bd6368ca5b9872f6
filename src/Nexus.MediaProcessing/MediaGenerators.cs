namespace Nexus.MediaProcessing;

public interface IMetadataReader
{
    Task<MediaMetadata> ReadAsync(string sourcePath, MediaFileType mediaType, CancellationToken cancellationToken);
}

public interface IThumbnailGenerator
{
    Task CreateAsync(string sourcePath, string destinationPath, MediaFileType mediaType,
        MediaMetadata metadata, CancellationToken cancellationToken);
}

public interface IProxyGenerator
{
    Task CreateAsync(string sourcePath, string destinationPath, MediaFileType mediaType,
        MediaMetadata metadata, string resolution, CancellationToken cancellationToken);
}
