/*
 * Opens a URL through the operating system shell's default handler, and ignores null, empty or
 * whitespace input.
 */
using System.Diagnostics;

namespace Nexus.Clients.Desktop;

public static class ClientBrowser
{
    public static void Open(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
