/*
 * Media file found by Discover: full path, root-relative path, size, write time.
 */
namespace Nexus.SharedFolders;

public sealed record SharedMediaFile(
    string FullPath,
    string RelativePath,
    long Length,
    DateTimeOffset ModifiedAt);
