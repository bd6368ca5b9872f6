using System.Net;

namespace Nexus.Contracts.Discovery;

/// <summary>
/// Turns what a user or discovery gives for the coordinator into the https address of its worker
/// listener: a bare IP or host name gets the default worker port, an https URL keeps its own port.
/// </summary>
public static class CoordinatorWorkerAddress
{
    public const int DefaultWorkerPort = 55279;

    public static Uri Normalize(string? value)
    {
        var text = (value ?? string.Empty).Trim().TrimEnd('/');
        if (text.Length == 0)
            throw new InvalidOperationException("Enter the coordinator address.");
        if (IPAddress.TryParse(text.Trim('[', ']'), out var address))
            return new UriBuilder(Uri.UriSchemeHttps, address.ToString(), DefaultWorkerPort).Uri;
        var hasScheme = text.Contains("://", StringComparison.Ordinal);
        if (!Uri.TryCreate(hasScheme ? text : "https://" + text, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) || uri.AbsolutePath != "/" ||
            uri.Query.Length > 0 || uri.UserInfo.Length > 0)
            throw new InvalidOperationException("Enter the coordinator as an IP address, host name or https:// address.");
        var port = !hasScheme && uri.IsDefaultPort ? DefaultWorkerPort : uri.Port;
        return new UriBuilder(Uri.UriSchemeHttps, uri.Host, port).Uri;
    }
}
