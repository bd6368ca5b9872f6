namespace Nexus.SharedFolders;

/// <summary>
/// Validates shared source folder paths locally.
/// </summary>
public static class SharedFolderPath
{
    /// <summary>
    /// Determines whether two normalized paths refer to the same folder or one contains the other.
    /// </summary>
    public static bool Overlaps(string first, string second)
    {
        var normalizedFirst = Normalize(first);
        var normalizedSecond = Normalize(second);

        // Case is ignored only on Windows, so "/media" and "/Media" count as different folders
        // elsewhere.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (string.Equals(normalizedFirst, normalizedSecond, comparison))
        {
            return true;
        }

        // The separator suffix stops "C:\Media" from matching "C:\MediaArchive"; both separators
        // are tried because either may appear after normalization.
        return IsParent(normalizedFirst, normalizedSecond, comparison)
            || IsParent(normalizedSecond, normalizedFirst, comparison);
    }

    private static bool IsParent(string parent, string child, StringComparison comparison)
        => child.StartsWith(parent + Path.DirectorySeparatorChar, comparison)
            || child.StartsWith(parent + Path.AltDirectorySeparatorChar, comparison);

    /// <summary>
    /// Trimming separators lets "a/" and "a" compare equal, but a root such as "/" becomes empty.
    /// </summary>
    private static string Normalize(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
