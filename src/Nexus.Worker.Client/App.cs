using Avalonia.Controls;
using Nexus.Clients;
using Nexus.Clients.LocalControl;
using Nexus.Contracts.LocalControl;

namespace Nexus.Worker.Client;

/// <summary>
/// The Nexus Worker tray application; its main window is the WorkerWindow.
/// </summary>
internal sealed class App : NexusClientApplication
{
    protected override string ProductName => "Nexus Worker";

    protected override LocalServiceRole Role => LocalServiceRole.Worker;

    protected override Window CreateMainWindow(LocalControlSettings settings) => new WorkerWindow(settings);
}
