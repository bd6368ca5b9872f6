/*
 * Lists the allowed proxy resolution names, with a default, and checks whether a value is one of
 * them.
 */
namespace Nexus.Contracts.SharedFolders;

public static class ProxyResolutions
{
    public const string Default = "720p";

    public static readonly IReadOnlyList<string> All = ["540p", "720p", "1080p"];

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "720P" is rejected.
    /// </summary>
    public static bool IsValid(string value) => All.Contains(value, StringComparer.Ordinal);
}
