/*
 * Inspects a shared source folder in three ways: Scan counts supported media files and totals
 * their sizes, Validate only checks that the folder exists and can be listed, and Discover lists
 * each supported file with its path relative to the root. Each resolves the input to a full path
 * first. Scan and Discover share one recursive enumeration and the same media-type filter. Scan
 * and Validate turn a missing folder or an access failure into an access state instead of
 * throwing.
 */
using Nexus.Contracts.SharedFolders;
using Nexus.MediaProcessing;

namespace Nexus.SharedFolders;

public sealed class SharedFolderScanner
{
    public SharedFolderScan Scan(string path)
    {
        var full = Path.GetFullPath(path);
        // The name is the last segment after trailing separators are trimmed, so "/srv/media/"
        // yields "media". It is taken before the existence check so Missing results still carry
        // it.
        var name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!Directory.Exists(full))
        {
            return new SharedFolderScan(name, null, null, SharedFolderAccessState.Missing);
        }

        try
        {
            // Enumeration is materialized inside the try so permission errors raised during lazy
            // iteration reach the catch.
            // A file removed between enumeration and the size lookup is left out of the count and
            // size rather than failing the scan.
            var files = Enumerate(full).Where(IsSupported).Select(f => new FileInfo(f)).Where(f => f.Exists).ToArray();
            return new SharedFolderScan(name, files.Length, files.Sum(f => f.Length), SharedFolderAccessState.Ok);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return new SharedFolderScan(name, null, null, SharedFolderAccessState.Denied);
        }
    }

    public SharedFolderAccessState Validate(string path)
    {
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) return SharedFolderAccessState.Missing;
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(full).GetEnumerator();
            // Reading one entry is enough to raise a permission error. The MoveNext result is
            // ignored, so an empty but readable folder still counts as Ok.
            entries.MoveNext();
            return SharedFolderAccessState.Ok;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return SharedFolderAccessState.Denied;
        }
    }

    public IReadOnlyList<SharedMediaFile> Discover(string path)
    {
        var root = Path.GetFullPath(path);
        return Enumerate(root)
            .Where(IsSupported)
            .Select(file =>
            {
                var info = new FileInfo(file);
                return new SharedMediaFile(
                    file,
                    Path.GetRelativePath(root, file),
                    info.Length,
                    info.LastWriteTimeUtc);
            })
            .OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// With IgnoreInaccessible false, an unreadable subfolder throws instead of being silently
    /// skipped, and Scan reports that as Denied. Reparse points are skipped, so linked folders are
    /// not followed.
    /// </summary>
    private static IEnumerable<string> Enumerate(string path)
        => Directory.EnumerateFiles(path, "*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        });

    public static bool IsSupported(string path)
        => MediaTypeCatalog.IsSupported(path);
}
