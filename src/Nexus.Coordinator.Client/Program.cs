using Avalonia;

namespace Nexus.Coordinator.Client;

internal static class Program
{
    /// <summary>
    /// Starts in the tray; "--show" opens the window at start.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
