/*
 * Persists the coordinator's network address, ports and storage root as indented JSON under the
 * data root, and overlays them on CoordinatorOptions at startup. Apply ignores the JSON file until
 * a separate empty marker file exists. MarkSetupCompleteAsync must therefore run before saved
 * values take effect. All paths go through ResolveDataRoot, so save, load and the marker check
 * agree on one location.
 */
using System.Text.Json;
using Nexus.Coordinator.Service.Options;

namespace Nexus.Coordinator.Service.Configuration;

public sealed record CoordinatorRuntimeSettings(
    string NetworkAddress,
    int WorkerPort,
    int AdminWebPort,
    int LocalControlPort,
    string StorageRoot,
    bool AiEnabled)
{
    private const string FileName = "runtime-settings.json";
    private const string SetupMarker = "setup-complete";

    public static CoordinatorOptions Apply(CoordinatorOptions options)
    {
        // Settings saved before setup is marked complete are not applied; the marker, not the JSON
        // file, gates the overlay.
        if (!IsSetupComplete(options.DataRoot))
            return options;

        var path = GetPath(options.DataRoot);
        if (!File.Exists(path))
            return options;

        // A file whose content is the JSON literal null gives null here, and the options come back
        // unchanged; malformed JSON throws instead.
        var settings = JsonSerializer.Deserialize<CoordinatorRuntimeSettings>(File.ReadAllText(path));
        return settings is null
            ? options
            : options with
            {
                WorkerAddress = settings.NetworkAddress,
                AdminWebAddress = settings.NetworkAddress,
                WorkerPort = settings.WorkerPort,
                AdminWebPort = settings.AdminWebPort,
                LocalControlPort = settings.LocalControlPort,
                StorageRoot = settings.StorageRoot
            };
    }

    public async Task SaveAsync(string dataRoot, CancellationToken cancellationToken)
    {
        var path = GetPath(dataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The content goes to a ".tmp" sibling first and is then moved over the target with
        // overwrite. A failed or cancelled write then leaves the previous settings file in place
        // rather than a half-written one.
        var temporaryPath = path + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true
        }), cancellationToken);
        File.Move(temporaryPath, path, overwrite: true);
    }

    public static bool IsSetupComplete(string dataRoot)
        => File.Exists(Path.Combine(ResolveDataRoot(dataRoot), SetupMarker));

    public static async Task MarkSetupCompleteAsync(string dataRoot, CancellationToken cancellationToken)
    {
        var marker = Path.Combine(ResolveDataRoot(dataRoot), SetupMarker);
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        await File.WriteAllTextAsync(marker, string.Empty, cancellationToken);
    }

    private static string GetPath(string dataRoot) => Path.Combine(ResolveDataRoot(dataRoot), FileName);

    /// <summary>
    /// Environment variable references such as "%NAME%" are expanded first, and the result is made
    /// absolute, so a relative data root resolves against the current directory.
    /// </summary>
    private static string ResolveDataRoot(string dataRoot)
        => Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataRoot));
}
