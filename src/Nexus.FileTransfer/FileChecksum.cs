using System.Security.Cryptography;

namespace Nexus.FileTransfer;

public static class FileChecksum
{
    /// <summary>
    /// SHA-256 of the file's content as 64 lowercase hex characters, the form the render
    /// submission path also normalises to, so ordinal comparisons between stored values hold.
    /// </summary>
    public static async Task<string> ReadSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}
