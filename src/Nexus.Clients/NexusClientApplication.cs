/*
 * Supplies shared startup for Nexus client applications, whose subclasses provide the product name
 * and service role. After the Fluent theme is applied, a desktop lifetime loads the local-control
 * settings and builds the main window through an overridable factory. These are handed, together
 * with a start-visible flag, to a tray controller that owns the tray icon. The controller is
 * disposed when the desktop lifetime exits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

using Nexus.Clients.Desktop;
using Nexus.Clients.LocalControl;
using Nexus.Contracts.LocalControl;


namespace Nexus.Clients;


/// <summary>
/// Provides common tray composition for Nexus client applications.
/// </summary>
public abstract class NexusClientApplication
    : Application
{
    #region Fields

    private ClientTrayController? controller;

    #endregion


    #region Properties

    /// <summary>
    /// Gets the displayed product name.
    /// </summary>
    protected abstract string ProductName { get; }


    /// <summary>
    /// Gets the client service role.
    /// </summary>
    protected abstract LocalServiceRole Role { get; }

    #endregion


    #region Methods

    /// <inheritdoc />
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
    }


    /// <inheritdoc />
    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime kind no window or tray is created, but the base completion
        // still runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            // Closing the main window then leaves the process running with its tray icon, and the
            // application ends only on an explicit shutdown.
            desktopLifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            LocalControlSettings settings = LocalControlSettings.Load();
            Window mainWindow = CreateMainWindow(settings);
            // Compares case-insensitively, and when Args is null the comparison with true yields
            // false, so the window starts hidden unless the flag is given.
            bool showOnStart = desktopLifetime.Args?.Contains(
                "--show",
                StringComparer.OrdinalIgnoreCase) == true;

            controller = new(
                ProductName,
                Role,
                mainWindow,
                settings,
                desktopLifetime,
                showOnStart);

            // Registers the controller's icon as the application's single tray icon.
            TrayIcon.SetIcons(
                this,
                [controller.TrayIcon]);

            // The Exit handler is attached before Start, so the controller is disposed whenever
            // the lifetime exits after starting.
            desktopLifetime.Exit += (_, _) =>
                controller.Dispose();
            controller.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }


    /// <summary>
    /// Creates the main window for the application.
    /// </summary>
    protected virtual Window CreateMainWindow(
        LocalControlSettings settings)
    {
        // The default main window is the status shell using the same name, role and settings as
        // the tray controller.
        return new ClientShellWindow(
            ProductName,
            Role,
            settings);
    }

    #endregion
}
