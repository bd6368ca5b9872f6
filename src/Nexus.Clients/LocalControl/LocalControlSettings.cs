/*
 * Reads the local control address, token path and settings path from appsettings.json beside the
 * executable, and lets a separate settings file override the address. SaveAddress writes that
 * file, so the next Load picks up the new address.
 */
namespace Nexus.Clients.LocalControl;

public sealed record LocalControlSettings(string Address, string TokenPath, string SettingsPath)
{
    public static LocalControlSettings Load()
    {
        using var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        using var document = System.Text.Json.JsonDocument.Parse(file);
        var root = document.RootElement;
        var local = root.GetProperty("LocalControl");
        var tokenPath = ExpandPath(local.GetProperty("TokenPath").GetString());
        // Without a configured SettingsPath, the file sits next to the token: a token path of
        // ~/app/token gives <profile>/app/client-settings.json.
        var settingsPath = local.TryGetProperty("SettingsPath", out var configuredSettingsPath)
            ? ExpandPath(configuredSettingsPath.GetString())
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(tokenPath))!, "client-settings.json");
        var address = local.GetProperty("Address").GetString()!;
        // When the settings file exists, its Address replaces the one from appsettings.json; if
        // that file has no Address, GetProperty throws.
        if (File.Exists(settingsPath))
        {
            using var settingsFile = File.OpenRead(settingsPath);
            using var settingsDocument = System.Text.Json.JsonDocument.Parse(settingsFile);
            var settings = settingsDocument.RootElement;
            address = settings.GetProperty("Address").GetString()!;
        }

        return new(address, tokenPath, settingsPath);
    }

    public void SaveAddress(string address)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Overwrites the whole file with an object holding only Address.
        File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(new { Address = address }));
    }

    private static string ExpandPath(string value)
    {
        var expanded = Environment.ExpandEnvironmentVariables(value);
        // Only a bare ~ or a ~/ or ~\ prefix is expanded to the user profile; ~name is returned
        // unchanged.
        if (expanded == "~")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        return expanded.StartsWith("~/", StringComparison.Ordinal) || expanded.StartsWith("~\\", StringComparison.Ordinal)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), expanded[2..])
            : expanded;
    }
}
