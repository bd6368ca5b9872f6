namespace Nexus.FileTransfer;

public static class AtomicFile
{
    /// <summary>
    /// Moves a finished file into place in one rename, creating the target folder and replacing
    /// a file already there, so readers see either the old or the new file, never a partial one.
    /// </summary>
    public static void Move(string source, string destination)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(destination));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.Move(source, destination, true);
    }
}
