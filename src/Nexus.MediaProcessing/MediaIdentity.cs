/*
 * Derives a stable catalogue Guid from a shared folder id and a relative path. Paths that differ
 * only in separators, a leading separator or letter case map to one id.
 */
using System.Text;
using System.Security.Cryptography;

namespace Nexus.MediaProcessing;

/// <summary>Creates the catalogue identity from a shared folder and normalized relative path.</summary>
public static class MediaIdentity
{
    public static Guid Create(Guid sharedFolderId, string relativePath)
    {
        var text = $"{sharedFolderId:D}\n{Normalize(relativePath)}";
        // The first 16 bytes of the SHA-256 digest become the Guid.
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));
    }

    public static string Normalize(string relativePath) =>
        relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar).ToUpperInvariant();
}
