/*
 * Keeps a desktop client in the system tray. The tray icon and its native menu mirror the local
 * service's status, which is polled every three seconds, and closing the window only hides it.
 * Each poll asks the local service for its status; for the worker role it also asks for the
 * registration and connection state. It then updates the state label, icons, tooltip, admin link,
 * shared-folder count and AI item. A failed poll marks everything offline and starts a throttled
 * attempt to bring the service back. Exit, whether from the menu or after a restart, sets a flag
 * so the closing handler lets the window really close. Dispose cancels the shared token that every
 * service call uses.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Nexus.Clients.LocalControl;
using Nexus.Contracts.LocalControl;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
namespace Nexus.Clients.Desktop;
public sealed class ClientTrayController : IDisposable
{
    private readonly string productName;
    private readonly LocalServiceRole role;
    private readonly Window window;
    private readonly IClassicDesktopStyleApplicationLifetime desktop;
    private readonly LocalServiceClient client;
    private readonly DispatcherTimer timer;
    private readonly ClientMenuIcons menuIcons;
    private readonly WindowIcon onlineIcon;
    private readonly WindowIcon offlineIcon;
    private readonly WindowIcon setupRequiredIcon;
    private readonly IClientRestartSource? restartSource;
    /// <summary>
    /// Shared by every service call and the AI capability probe; once Dispose cancels it, refresh,
    /// restart and recovery all return early.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly NativeMenuItem stateItem = new() { Header = "Checking status" };
    private readonly NativeMenuItem adminItem = new() { Header = "Open Admin Panel", IsEnabled = false };
    private readonly NativeMenuItem aiItem = new() { Header = "AI · Off", IsVisible = false };
    private readonly NativeMenuItem foldersItem = new() { Header = "Shared Folders (0)", IsEnabled = false };
    private readonly NativeMenuItemSeparator actionsSeparator = new();
    /// <summary>
    /// Null until the first SetTrayStatus call, so that first call always applies its icons.
    /// </summary>
    private ClientIconStatus? iconStatus;
    /// <summary>
    /// Stops polls from overlapping when a status round trip takes longer than the three-second
    /// tick.
    /// </summary>
    private bool refreshing;
    private bool restarting;
    private bool exiting;
    /// <summary>
    /// The in-flight recovery attempt, handed to any caller that asks while it runs;
    /// nextServiceRecoveryAt is set ten seconds after each attempt ends.
    /// </summary>
    private Task? serviceRecovery;
    private DateTimeOffset nextServiceRecoveryAt;
    /// <summary>
    /// Null until known; localAiCapability caches the probe task so the hardware check runs at most
    /// once.
    /// </summary>
    private bool? localAiCapable;
    private Task<bool>? localAiCapability;
    private string? adminWebUrl;
    public ClientTrayController(string productName, LocalServiceRole role, Window window, LocalControlSettings settings, IClassicDesktopStyleApplicationLifetime desktop, bool forceShow)
    {
        this.productName = productName; this.role = role; this.window = window; this.desktop = desktop; client = new LocalServiceClient(settings); ForceShow = forceShow;
        menuIcons = new ClientMenuIcons();
        onlineIcon = ClientIcon.Create(ClientIconStatus.Online);
        offlineIcon = ClientIcon.Create(ClientIconStatus.Offline);
        setupRequiredIcon = ClientIcon.Create(ClientIconStatus.SetupRequired);
        window.Icon = setupRequiredIcon;
        TrayIcon = new TrayIcon { Icon = setupRequiredIcon, ToolTipText = productName, Menu = CreateMenu(), IsVisible = true };
        TrayIcon.Clicked += ShowWindow;
        window.Closing += HideOnClose;
        // Only a window that implements IClientRestartSource can ask for a restart; Dispose
        // removes the handler again.
        restartSource = window as IClientRestartSource;
        if (restartSource is not null) restartSource.RestartRequested += RestartFromWindow;
        // Stays out of the taskbar until ShowWindow brings it up.
        window.ShowInTaskbar = false;
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += Refresh;
    }
    public TrayIcon TrayIcon { get; }
    private bool ForceShow { get; }
    public void Start()
    {
        timer.Start();
        // Recovery and an immediate refresh start together, so the first status does not wait for
        // the first tick.
        _ = EnsureServiceAsync();
        _ = RefreshAsync();
        // Posted at Loaded priority so the window is shown after startup layout work.
        if (ForceShow) Dispatcher.UIThread.Post(() => ShowWindow(this, EventArgs.Empty), DispatcherPriority.Loaded);
    }
    private NativeMenu CreateMenu()
    {
        var menu = new NativeMenu();
        menu.Items.Add(stateItem);
        menu.Items.Add(aiItem);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(adminItem);
        menu.Items.Add(foldersItem);
        // Kept as a field so SetMenuVisibility can toggle it.
        menu.Items.Add(actionsSeparator);
        menu.Items.Add(Item("Restart Nexus", menuIcons.Restart, RestartFromTray));
        menu.Items.Add(Item("About", menuIcons.About, ShowAbout));
        menu.Items.Add(Item("Exit", menuIcons.Exit, Quit));
        stateItem.Icon = menuIcons.NotConfigured;
        aiItem.Icon = menuIcons.AiIdle;
        adminItem.Icon = menuIcons.Admin;
        foldersItem.Icon = menuIcons.Folders;
        adminItem.Click += OpenAdmin;
        aiItem.Click += ShowWindow;
        foldersItem.Click += ShowWindow;
        return menu;
    }
    private static NativeMenuItem Item(string header, Bitmap? icon, EventHandler click) { var item = new NativeMenuItem { Header = header, Icon = icon }; item.Click += click; return item; }
    /// <summary>
    /// Async void timer handler; RefreshAsync catches its own failures.
    /// </summary>
    private async void Refresh(object? sender, EventArgs eventArgs) => await RefreshAsync();
    private async Task RefreshAsync()
    {
        if (refreshing || lifetime.IsCancellationRequested) return;
        refreshing = true;
        try
        {
            var status = await client.GetStatusAsync(lifetime.Token);
            adminWebUrl = status.AdminWebUrl;
            var label = status.SetupRequired ? "Not configured" : "Online";
            var state = status.SetupRequired ? ClientIconStatus.SetupRequired : ClientIconStatus.Online;
            // For a worker, a Pending registration shows "Waiting for approval" with the setup
            // icon whatever the connection says. Otherwise only the exact string "Online" counts
            // as online.
            if (role == LocalServiceRole.Worker && !status.SetupRequired)
            {
                var worker = await client.GetWorkerSetupAsync(lifetime.Token);
                label = worker.RegistrationState == Nexus.Contracts.Workers.WorkerRegistrationState.Pending
                    ? "Waiting for approval"
                    : worker.ConnectionState == "Online" ? "Online" : "Offline";
                state = worker.RegistrationState == Nexus.Contracts.Workers.WorkerRegistrationState.Pending
                    ? ClientIconStatus.SetupRequired
                    : worker.ConnectionState == "Online" ? ClientIconStatus.Online : ClientIconStatus.Offline;
            }
            stateItem.Header = label;
            SetTrayStatus(state);
            TrayIcon.ToolTipText = $"{productName} · {label}";
            SetMenuVisibility(status.SetupRequired, serviceAvailable: true);
            adminItem.IsEnabled = !string.IsNullOrWhiteSpace(adminWebUrl);
            // While setup is required no folders are fetched, so the header reads "Shared Folders
            // (0)".
            var folders = status.SetupRequired ? [] : await client.GetSharedFoldersAsync(lifetime.Token);
            foldersItem.Header = $"Shared Folders ({folders.Count:N0})";
            foldersItem.IsEnabled = !status.SetupRequired;
            if (!status.SetupRequired) SetAiStatus(await client.GetAiStatusAsync(lifetime.Token));
            else
            {
                // The local probe is only consulted when the service cannot report AI status
                // itself; the result is cached after the first await.
                localAiCapable ??= await DetectLocalAiCapabilityAsync();
                aiItem.Header = "AI · Off";
                aiItem.Icon = menuIcons.AiIdle;
                aiItem.IsVisible = localAiCapable.GetValueOrDefault();
            }
            aiItem.IsEnabled = !status.SetupRequired;
        }
        catch (Exception) when (!lifetime.IsCancellationRequested)
        {
            stateItem.Header = "Offline";
            SetTrayStatus(ClientIconStatus.Offline);
            TrayIcon.ToolTipText = $"{productName} · Offline";
            adminItem.IsEnabled = false;
            aiItem.IsEnabled = false;
            foldersItem.IsEnabled = false;
            localAiCapable ??= await DetectLocalAiCapabilityAsync();
            aiItem.IsVisible = localAiCapable.GetValueOrDefault();
            SetMenuVisibility(setupRequired: false, serviceAvailable: false);
            // Offline triggers a recovery attempt, but EnsureServiceAsync throttles it, so a
            // failing poll every three seconds does not start a new attempt each time.
            _ = EnsureServiceAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { refreshing = false; }
    }
    private Task EnsureServiceAsync()
    {
        // Example: an attempt ends at time T, so calls before T+10 s return a completed task
        // without starting another.
        if (lifetime.IsCancellationRequested || DateTimeOffset.UtcNow < nextServiceRecoveryAt) return Task.CompletedTask;
        // Concurrent callers share the running attempt instead of starting a second one.
        if (serviceRecovery is not null && !serviceRecovery.IsCompleted) return serviceRecovery;
        serviceRecovery = EnsureServiceCoreAsync();
        return serviceRecovery;
    }
    private async Task EnsureServiceCoreAsync()
    {
        try { await LocalServiceControl.EnsureRunningAsync(role, lifetime.Token); }
        catch (Exception) when (!lifetime.IsCancellationRequested) { }
        finally { nextServiceRecoveryAt = DateTimeOffset.UtcNow.AddSeconds(10); }
    }

    private void SetMenuVisibility(bool setupRequired, bool serviceAvailable)
    {
        adminItem.IsVisible = true;
        foldersItem.IsVisible = true;
        actionsSeparator.IsVisible = true;
        // AI visibility is only reset here when offline or setup is required; when the service is
        // up, SetAiStatus decides it.
        if (!serviceAvailable || setupRequired)
            aiItem.IsVisible = localAiCapable.GetValueOrDefault();
    }
    private void SetAiStatus(LocalAiStatus status)
    {
        // Error and Checking count as not capable, so the AI item stays hidden until the service
        // reports a definite state, not just while unsupported.
        localAiCapable = status.State is not Nexus.Contracts.Workers.AiReadiness.NoCapableGpu
            and not Nexus.Contracts.Workers.AiReadiness.Error
            and not Nexus.Contracts.Workers.AiReadiness.Checking;
        aiItem.IsVisible = localAiCapable.GetValueOrDefault();
        if (!aiItem.IsVisible) return;
        // Example: GpuRuntimeFailed shows "AI · Unavailable" with the error icon even when
        // PreparationComplete is true, because active requires no problem.
        var hasProblem = status.State == Nexus.Contracts.Workers.AiReadiness.GpuRuntimeFailed;
        var active = status.PreparationComplete && !hasProblem;
        // Busy only applies when not already active, so a completed preparation shows "On" even if
        // the state still reads Downloading.
        var busy = !active && status.State == Nexus.Contracts.Workers.AiReadiness.Downloading;
        aiItem.Header = hasProblem ? "AI · Unavailable" : busy ? "AI · Setting up" : active ? "AI · On" : "AI · Off";
        aiItem.Icon = hasProblem ? menuIcons.AiError : busy ? menuIcons.AiBusy : active ? menuIcons.AiActive : menuIcons.AiIdle;
    }
    /// <summary>
    /// The ??= caches the task itself, so the setup branch and the offline branch await the same
    /// probe.
    /// </summary>
    private Task<bool> DetectLocalAiCapabilityAsync() => localAiCapability ??= ClientAiCapability.IsSupportedAsync(lifetime.Token);
    private void SetTrayStatus(ClientIconStatus status)
    {
        // Skips redundant icon swaps on the tray, the window and the menu when the state has not
        // changed.
        if (iconStatus == status) return;
        // Any status other than Online or Offline falls back to the setup-required icon, which
        // RestartAsync also uses while restarting.
        var icon = status switch { ClientIconStatus.Online => onlineIcon, ClientIconStatus.Offline => offlineIcon, _ => setupRequiredIcon };
        TrayIcon.Icon = icon;
        window.Icon = icon;
        stateItem.Icon = status switch { ClientIconStatus.Online => menuIcons.Online, ClientIconStatus.Offline => menuIcons.Offline, _ => menuIcons.NotConfigured };
        iconStatus = status;
    }
    private void ShowWindow(object? sender, EventArgs eventArgs)
    {
        // Makes this window the lifetime's main window before it is shown.
        desktop.MainWindow = window;
        window.ShowInTaskbar = true;
        if (!window.IsVisible) window.Show();
        window.WindowState = WindowState.Normal;
        window.Activate();
    }
    private void HideOnClose(object? sender, WindowClosingEventArgs eventArgs)
    {
        // Exit sets exiting first, so shutdown can close the window; any other close is cancelled
        // and the window is only hidden.
        if (exiting) return;
        eventArgs.Cancel = true;
        window.Hide();
    }
    private void OpenAdmin(object? sender, EventArgs eventArgs) { if (!string.IsNullOrWhiteSpace(adminWebUrl)) ClientBrowser.Open(adminWebUrl); }
    private void RestartFromWindow(object? sender, EventArgs eventArgs) => _ = RestartAsync(showWindow: true);
    private void RestartFromTray(object? sender, EventArgs eventArgs) => _ = RestartAsync(showWindow: false);
    private async Task RestartAsync(bool showWindow)
    {
        // The restarting flag blocks a second restart while one is in flight; the failure path
        // clears it so the user can try again.
        if (restarting || lifetime.IsCancellationRequested) return;
        restarting = true;
        stateItem.Header = "Restarting...";
        SetTrayStatus(ClientIconStatus.SetupRequired);
        try
        {
            await LocalServiceControl.RestartAsync(role, lifetime.Token);
            // The new client is launched before this process exits; showWindow tells it whether to
            // open its window.
            LocalServiceControl.RelaunchClient(showWindow);
            Exit();
        }
        catch (Exception) when (!lifetime.IsCancellationRequested) { restarting = false; stateItem.Header = "Restart failed"; }
    }
    private void ShowAbout(object? sender, EventArgs eventArgs)
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "Unknown";
        ConfirmationDialog.ShowInfo(window.Icon, productName, $"Version {version}", "Close");
    }
    private void Quit(object? sender, EventArgs eventArgs) => Exit();
    private void Exit()
    {
        exiting = true;
        TrayIcon.IsVisible = false;
        desktop.Shutdown();
    }
    public void Dispose()
    {
        // Stopping the timer before cancelling means no new tick starts. Cancelling before
        // disposing the client ends any pending calls first.
        timer.Stop();
        lifetime.Cancel();
        if (restartSource is not null) restartSource.RestartRequested -= RestartFromWindow;
        client.Dispose();
        lifetime.Dispose();
        TrayIcon.Dispose();
        menuIcons.Dispose();
    }
}
