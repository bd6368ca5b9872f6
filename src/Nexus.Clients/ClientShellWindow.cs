/*
 * Shows a small fixed-size window with the product name as title and the role, plus two labels for
 * connection state and service version. The labels are updated by polling a shared monitor every
 * two seconds and once when the window opens. A flag keeps refreshes from overlapping. A
 * cancellation source ties in-flight refreshes to the window's lifetime, and closing stops the
 * timer, cancels, then disposes the client and the source.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

using Nexus.Clients.LocalControl;
using Nexus.Contracts.LocalControl;


namespace Nexus.Clients;


/// <summary>
/// Minimal status window for the conditionally started Windows application.
/// </summary>
public sealed class ClientShellWindow
    : Window
{
    #region Fields

    readonly LocalServiceClient _client;
    readonly LocalServiceMonitor _monitor;
    readonly TextBlock _connectionText;
    readonly TextBlock _versionText;
    readonly DispatcherTimer _timer;
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set while a refresh awaits the monitor, so a timer tick or the Opened event arriving
    /// meanwhile returns at once instead of starting a second concurrent refresh.
    /// </summary>
    bool _refreshing;

    #endregion


    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ClientShellWindow" /> class.
    /// </summary>
    public ClientShellWindow(
        string productName,
        LocalServiceRole role,
        LocalControlSettings settings)
    {
        _client = new(settings);
        // The monitor is built over the client created just above, so the client must exist first.
        _monitor = new(_client, role);
        _connectionText = new() { Text = "Offline" };
        _versionText = new() { Text = "Version —" };

        Title = productName;
        Width = 420;
        Height = 210;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = CreateContent(role);

        _timer = new() { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += RefreshStatus;
        _timer.Start();

        Opened += RefreshStatus;
        Closed += OnClosed;
    }

    #endregion


    #region Methods

    Control CreateContent(LocalServiceRole role)
    {
        StackPanel panel = new()
        {
            Margin = new Avalonia.Thickness(32),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Nexus",
            FontSize = 28,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        });

        panel.Children.Add(new TextBlock
        {
            Text = role.ToString(),
            FontSize = 16
        });

        panel.Children.Add(_connectionText);
        panel.Children.Add(_versionText);

        return panel;
    }


    /// <summary>
    /// Shared handler for the timer tick and the Opened event, so the first status appears on open
    /// without waiting two seconds for the first tick.
    /// </summary>
    async void RefreshStatus(object? sender, EventArgs eventArgs)
    {
        if (_refreshing)
            return;

        _refreshing = true;
        await _monitor.RefreshAsync(_lifetime.Token);
        _refreshing = false;

        // Once the window has closed the token is cancelled, so the labels of the closed window
        // are not updated.
        if (_lifetime.IsCancellationRequested)
            return;

        _connectionText.Text = _monitor.IsReachable
            ? "Online"
            : "Offline";

        // The version label shows the last confirmed status, so it keeps its value while the
        // service is unreachable and stays "Version —" until a status is first confirmed.
        LocalServiceStatus? status = _monitor.LastConfirmed;

        if (status is not null)
            _versionText.Text = "Version " + status.Version;
    }


    void OnClosed(
        object? sender,
        EventArgs eventArgs)
    {
        _timer.Stop();
        // Cancelling before the disposals signals any pending refresh, and the token source is
        // disposed only after its cancellation.
        _lifetime.Cancel();
        _client.Dispose();
        _lifetime.Dispose();
    }

    #endregion
}
