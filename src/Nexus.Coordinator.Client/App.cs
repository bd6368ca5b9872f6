using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Nexus.Clients;
using Nexus.Clients.LocalControl;
using Nexus.Contracts.LocalControl;

namespace Nexus.Coordinator.Client;

/// <summary>
/// The Nexus Coordinator tray application; its main window is the CoordinatorWindow.
/// </summary>
internal sealed class App : NexusClientApplication
{
    protected override string ProductName => "Nexus Coordinator";

    protected override LocalServiceRole Role => LocalServiceRole.Coordinator;

    /// <summary>
    /// The desktop render agent starts with the window and runs until the app exits.
    /// </summary>
    protected override Window CreateMainWindow(LocalControlSettings settings)
    {
        var renderAgent = RenderAgent.Start(settings);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
            desktopLifetime.Exit += (_, _) => renderAgent.Dispose();
        return new CoordinatorWindow(settings);
    }
}
