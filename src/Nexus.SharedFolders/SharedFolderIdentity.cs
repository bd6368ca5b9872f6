using System.Security.Cryptography;
using System.Text;

namespace Nexus.SharedFolders;

/// <summary>
/// Derives a stable identifier for a shared-folder source path.
/// </summary>
public static class SharedFolderIdentity
{
    /// <summary>
    /// Creates a stable identifier for the provided path, case-insensitive on Windows.
    /// </summary>
    /// <param name="path">The source path.</param>
    /// <returns>A hex-encoded SHA-256 identifier.</returns>
    public static string Create(string path)
    {
        // Trailing separators are trimmed, and on Windows the text is upper-cased so "C:\Media\"
        // and "c:\media" produce the same identifier; elsewhere "/media" and "/Media" stay
        // distinct, as SharedFolderPath.Overlaps treats them.
        var full = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (OperatingSystem.IsWindows()) full = full.ToUpperInvariant();
        // UTF-8 bytes keep non-ASCII names distinct; the result is always 64 uppercase hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)));
    }
}
