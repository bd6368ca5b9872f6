/*
 * A desktop window for a local coordinator service. It polls the service status every three
 * seconds and switches between a first-run setup form, a ready view and an offline view. Opening
 * the window starts the timer and runs a first refresh. Each refresh is guarded by the refreshing
 * and setupInProgress flags, so polls never overlap each other or a setup submission. The client
 * and the child panels share one cancellation token, which is cancelled when the window closes.
 * The Restart button only raises RestartRequested, leaving the actual restart to whoever
 * subscribes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Nexus.Clients.Ai;
using Nexus.Clients.Desktop;
using Nexus.Clients.LocalControl;
using Nexus.Clients.Processing;
using Nexus.Clients.SharedFolders;
using Nexus.Contracts.LocalControl;
using System.Net;
using Path = Avalonia.Controls.Shapes.Path;

namespace Nexus.Coordinator.Client;

internal sealed class CoordinatorWindow : Window, IClientRestartSource
{
    private readonly LocalControlSettings settings;
    private readonly LocalServiceClient client;
    /// <summary>
    /// Shared by the service client calls and all three child panels; cancelling it on close is
    /// what lets the catch filters below tell shutdown apart from a real failure.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Created after the first SetStatus call and not started until the window has opened, so no
    /// tick can fire before the content exists.
    /// </summary>
    private readonly DispatcherTimer timer;
    private readonly StackPanel setupPanel;
    private readonly StackPanel readyPanel;
    private readonly SharedFolderPanel sharedFolders;
    private readonly AiPanel ai;
    private readonly LocalProcessingPanel processing;
    private readonly Bitmap brandIcon = ClientIcon.CreateBitmap();
    private readonly TextBlock statusTitle = new() { FontSize = 14, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock statusDetail = new() { FontSize = 11, Foreground = Brush("#94A3B8") };
    private readonly Path statusIcon = new() { Width = 17, Height = 17, Stretch = Avalonia.Media.Stretch.Uniform, StrokeThickness = 2.2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
    /// <summary>
    /// Assigned in the constructor rather than inline because CreateStatusCard places it in its
    /// grid, so it must exist before that call.
    /// </summary>
    private readonly Border statusIconHost;
    private readonly Border statusCard;
    private readonly Button openAdmin = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        MinWidth = 280, Padding = new Avalonia.Thickness(24, 14), CornerRadius = new Avalonia.CornerRadius(14),
        Background = Gradient("#2563EB", "#7C3AED"), Foreground = Avalonia.Media.Brushes.White, BorderBrush = Brush("#60A5FA"), BorderThickness = new Avalonia.Thickness(1), FontSize = 15, FontWeight = FontWeight.SemiBold
    };
    private readonly Button restart = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Center,
        MinWidth = 180, Padding = new Avalonia.Thickness(18, 12), CornerRadius = new Avalonia.CornerRadius(12),
        Background = Gradient("#352B0B", "#241E0C"), Foreground = Brush("#FACC15"), BorderBrush = Brush("#6B5616"), BorderThickness = new Avalonia.Thickness(1), FontSize = 15, IsVisible = false
    };
    private readonly TextBox password = new() { PasswordChar = '●' };
    private readonly TextBlock setupError = new() { IsVisible = false, Foreground = Brush("#FCA5A5"), FontSize = 12, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button completeSetup = new()
    {
        Content = "Complete setup", MinWidth = 160, Padding = new Avalonia.Thickness(18, 11), CornerRadius = new Avalonia.CornerRadius(11),
        Background = Gradient("#2563EB", "#0EA5E9"), Foreground = Avalonia.Media.Brushes.White, BorderBrush = Brush("#38BDF8"), BorderThickness = new Avalonia.Thickness(1), FontWeight = FontWeight.SemiBold,
        HorizontalContentAlignment = HorizontalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
    };
    /// <summary>
    /// Null until the first ShowSetupAsync fetch completes; after that it is reused for every later
    /// poll, and CompleteSetup does nothing while it is still null.
    /// </summary>
    private CoordinatorSetupStatus? setupStatus;
    /// <summary>
    /// Null while offline; otherwise it holds the service's reported URL, which is also null when a
    /// restart is required. OpenAdmin passes it through as it stands.
    /// </summary>
    private string? adminWebUrl;
    /// <summary>
    /// Caches the first capability probe so repeated offline refreshes await the same task instead
    /// of probing again.
    /// </summary>
    private Task<bool>? localAiCapability;
    /// <summary>
    /// Set for the whole of RefreshAsync so that a timer tick arriving during a slow request is
    /// dropped, not queued.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Set while a setup request is in flight; RefreshAsync returns at once during that time, so
    /// polling cannot swap panels mid-submission.
    /// </summary>
    private bool setupInProgress;

    public event EventHandler? RestartRequested;

    public CoordinatorWindow(LocalControlSettings settings)
    {
        this.settings = settings;
        client = new LocalServiceClient(settings);
        StyleInput(password);
        // The child panels receive the same client and lifetime token, so closing the window
        // cancels their requests as well.
        sharedFolders = new SharedFolderPanel(this, client, lifetime.Token);
        ai = new AiPanel(client, lifetime.Token);
        processing = new LocalProcessingPanel(client, lifetime.Token);
        statusIconHost = new Border { Width = 34, Height = 34, CornerRadius = new Avalonia.CornerRadius(9), Child = statusIcon, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The order of these three calls matters: the status card needs statusIconHost, and the
        // ready panel needs the processing, AI and shared-folder panels created above.
        statusCard = CreateStatusCard();
        setupPanel = CreateSetupPanel();
        readyPanel = CreateReadyPanel();
        openAdmin.Content = ActionContent("M3 4 L21 4 L21 20 L3 20 Z M3 8 L21 8 M7 6 L7.1 6 M10 6 L10.1 6", "Open Admin Panel");
        restart.Content = ActionContent("M19 8 A8 8 0 1 0 19 16 M19 8 L19 3 M19 8 L14 8", "Restart Nexus");
        ClientButtonInteraction.Apply(openAdmin, ClientButtonTone.Accent);
        ClientButtonInteraction.Apply(restart, ClientButtonTone.Danger);
        ClientButtonInteraction.Apply(completeSetup, ClientButtonTone.Secondary);
        completeSetup.Click += CompleteSetup;
        openAdmin.Click += OpenAdmin;
        restart.Click += RestartService;
        Title = "Nexus Coordinator"; Width = 680; Height = 620; MinWidth = 560; MaxWidth = 820; MinHeight = 360; CanResize = true;
        Background = Gradient("#050A12", "#091321"); Foreground = Brush("#E8EEF8"); FontFamily = new FontFamily("Segoe UI"); RequestedThemeVariant = ThemeVariant.Dark; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = CreateContent();
        // Gives an initial "Connecting" state until the first refresh replaces it; it must run
        // after statusIconHost exists because SetStatus writes to it.
        SetStatus("Connecting", "Checking service", "#38BDF8", "#0B2A3A", "M12 2 A10 10 0 1 1 5 5 M5 2 L5 6 L9 6");
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += Refresh;
        Opened += Start;
        Closed += OnClosed;
    }

    private Control CreateContent()
    {
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var stack = new StackPanel { Margin = new Avalonia.Thickness(28, 26), Spacing = 24 };
        stack.Children.Add(CreateHeader()); stack.Children.Add(setupPanel); stack.Children.Add(readyPanel);
        scroll.Content = stack; return scroll;
    }

    private Control CreateHeader()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 18 };
        grid.Children.Add(new Border { Width = 62, Height = 62, CornerRadius = new Avalonia.CornerRadius(18), Background = Gradient("#1D2148", "#101A2C"), BorderBrush = Brush("#293957"), BorderThickness = new Avalonia.Thickness(1), Child = new Image { Source = brandIcon, Width = 43, Height = 43 } });
        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "Nexus Coordinator", FontSize = 28, FontWeight = FontWeight.SemiBold });
        text.Children.Add(new TextBlock { Text = "Your media, intelligently organized.", FontSize = 12, Foreground = Brush("#8B9AB0") });
        Grid.SetColumn(text, 1); grid.Children.Add(text);
        Grid.SetColumn(statusCard, 2); grid.Children.Add(statusCard);
        return grid;
    }

    private Border CreateStatusCard()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        grid.Children.Add(statusIconHost);
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(statusTitle); text.Children.Add(statusDetail);
        Grid.SetColumn(text, 1); grid.Children.Add(text);
        return new Border { Padding = new Avalonia.Thickness(13, 11), CornerRadius = new Avalonia.CornerRadius(14), Background = Gradient("#131D2B", "#0D1522"), BorderBrush = Brush("#2A3A50"), BorderThickness = new Avalonia.Thickness(1), Child = grid };
    }

    private StackPanel CreateSetupPanel()
    {
        // Hidden at first, like the ready panel; the first refresh result decides which of the two
        // becomes visible.
        var panel = new StackPanel { IsVisible = false };
        var card = new Border { Padding = new Avalonia.Thickness(22), CornerRadius = new Avalonia.CornerRadius(18), Background = Gradient("#111B29", "#0D1521"), BorderBrush = Brush("#263548"), BorderThickness = new Avalonia.Thickness(1) };
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(new TextBlock { Text = "Complete Coordinator Setup", FontSize = 19, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(new TextBlock { Text = "Create the initial administrator account.", FontSize = 12, Foreground = Brush("#8B9AB0") });
        stack.Children.Add(Field("Initial Admin password", password));
        stack.Children.Add(setupError);
        stack.Children.Add(completeSetup);
        card.Child = stack;
        panel.Children.Add(card);
        return panel;
    }

    private StackPanel CreateReadyPanel()
    {
        var panel = new StackPanel { IsVisible = false, Spacing = 18, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(CreateReadyActions());
        panel.Children.Add(processing);
        panel.Children.Add(ai);
        panel.Children.Add(sharedFolders);
        return panel;
    }

    private StackPanel CreateReadyActions()
    {
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 12 };
        actions.Children.Add(openAdmin);
        actions.Children.Add(restart);
        return actions;
    }

    private static StackPanel Field(string label, Control input)
    {
        var stack = new StackPanel { Spacing = 5 };
        stack.Children.Add(new TextBlock { Text = label });
        stack.Children.Add(input);
        return stack;
    }

    /// <summary>
    /// Starts the timer and then refreshes at once, so the first status appears without waiting for
    /// the first three-second interval.
    /// </summary>
    private async void Start(object? sender, EventArgs eventArgs) { timer.Start(); await RefreshAsync(); }
    private async void Refresh(object? sender, EventArgs eventArgs) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        // Also skips work after close, because ticks or awaits can still complete once the token
        // has been cancelled.
        if (refreshing || setupInProgress || lifetime.IsCancellationRequested) return;
        refreshing = true;
        try
        {
            var status = await client.GetStatusAsync(lifetime.Token);
            // Setup mode returns before the child panels refresh, since they belong to the hidden
            // ready view.
            if (status.SetupRequired) { await ShowSetupAsync(); return; }
            ShowReady(status);
            // The three panels refresh concurrently; an exception from any of them falls into the
            // offline handler below, just like a failed status call.
            await Task.WhenAll(processing.RefreshAsync(), ai.RefreshAsync(), sharedFolders.RefreshAsync());
        }
        catch (Exception) when (!lifetime.IsCancellationRequested)
        {
            // Any failure while the window is still open, including one from a child panel,
            // switches to the offline view. A cancellation during shutdown is filtered out here
            // and swallowed by the later catch instead.
            SetStatus("Offline", "Service unavailable", "#F87171", "#3A151B", "M7 7 L17 17 M17 7 L7 17");
            adminWebUrl = null; openAdmin.IsEnabled = false; restart.IsVisible = true; restart.IsEnabled = true;
            processing.IsVisible = false; sharedFolders.IsEnabled = false;
            // Awaited inside the handler; the cached task means only the first offline refresh
            // actually probes local AI support.
            var localAiAvailable = await DetectLocalAiCapabilityAsync();
            ai.ShowOffline(localAiAvailable);
            // The offline state reuses the ready panel, with processing hidden, shared folders
            // disabled and the Restart button shown.
            setupPanel.IsVisible = false; readyPanel.IsVisible = true;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { refreshing = false; }
    }

    private async Task ShowSetupAsync()
    {
        SetStatus("Setup required", "Create an admin account", "#FACC15", "#352B0B", "M12 3 L12 13 M12 18 L12 19");
        setupPanel.IsVisible = true; readyPanel.IsVisible = false;
        // The ??= fetches setup details only once; while setup stays required, later polls just
        // re-show the panel.
        setupStatus ??= await client.GetCoordinatorSetupAsync(lifetime.Token);
    }

    private void ShowReady(LocalServiceStatus status)
    {
        adminWebUrl = status.AdminWebUrl;
        // A status with no admin URL is treated as needing a restart: the admin and feature
        // controls are disabled and Restart is offered. When a URL is present the status shows
        // Online with the version instead.
        var restartRequired = status.AdminWebUrl is null;
        if (restartRequired)
            SetStatus("Restart required", $"Version {status.Version}", "#FACC15", "#352B0B", "M12 2 A10 10 0 1 1 5 5 M5 2 L5 6 L9 6");
        else
            SetStatus("Online", $"Version {status.Version}", "#4ADE80", "#123322", "M6 12 L10 16 L18 8");
        openAdmin.IsEnabled = !restartRequired;
        // IsEnabled is reset here as well as visibility, so the button is usable whenever it is
        // shown.
        restart.IsVisible = restartRequired; restart.IsEnabled = true;
        sharedFolders.IsEnabled = !restartRequired;
        ai.IsEnabled = !restartRequired;
        setupPanel.IsVisible = false; readyPanel.IsVisible = true;
    }

    private async void CompleteSetup(object? sender, EventArgs eventArgs)
    {
        // Ignores clicks until setup details have loaded, and while a refresh or an earlier
        // submission is still running.
        if (setupStatus is null || refreshing || setupInProgress) return;
        // When the password is blank, the check highlights the field for 900 ms and the click ends
        // with nothing sent.
        if (!await ValidateRequiredAsync(password)) return;
        // Checked again because the window may have closed during the validation delay.
        if (lifetime.IsCancellationRequested) return;
        setupError.Text = string.Empty; setupError.IsVisible = false;
        setupInProgress = true; completeSetup.IsEnabled = false;
        try
        {
            SetStatus("Saving setup", "Please wait", "#38BDF8", "#0B2A3A", "M12 2 A10 10 0 1 1 5 5 M5 2 L5 6 L9 6");
            var networkAddress = setupStatus.NetworkAddresses
                .FirstOrDefault(address => !IPAddress.IsLoopback(IPAddress.Parse(address)))
                ?? setupStatus.NetworkAddress;
            // Sends the typed password with the ports and storage root exactly as fetched from the
            // service, and always with AI disabled.
            var setup = await client.CompleteCoordinatorSetupAsync(
                new CompleteCoordinatorSetupRequest(
                    password.Text!,
                    networkAddress,
                    setupStatus.WorkerPort,
                    setupStatus.AdminWebPort,
                    setupStatus.LocalControlPort,
                    setupStatus.StorageRoot,
                    EnableAi: false),
                lifetime.Token);
            adminWebUrl = setup.AdminWebUrl;
            settings.SaveAddress($"http://127.0.0.1:{setupStatus.LocalControlPort}");
            // Cleared only on success; after a failure the typed password stays, so the user can
            // retry.
            password.Clear();
            setupPanel.IsVisible = false; readyPanel.IsVisible = true;
            // When the service reports that a restart is needed, the same controls as in
            // ShowReady's restart case are disabled and the Restart button is offered.
            if (setup.RestartRequired)
            {
                SetStatus("Setup complete", "Restart from here",
                    "#FACC15", "#352B0B", "M12 2 A10 10 0 1 1 5 5 M5 2 L5 6 L9 6");
                openAdmin.IsEnabled = false;
                restart.IsVisible = true;
                restart.IsEnabled = true;
                sharedFolders.IsEnabled = false;
                ai.IsEnabled = false;
            }
            else
            {
                SetStatus("Online", "Ready", "#4ADE80", "#123322", "M6 12 L10 16 L18 8");
                restart.IsVisible = false;
            }
        }
        catch (Exception ex) when (!lifetime.IsCancellationRequested)
        {
            // The raw exception message is shown under the form, and the Complete setup button is
            // re-enabled in finally so the user can retry.
            setupError.Text = ex.Message; setupError.IsVisible = true;
            SetStatus("Setup failed", "See the error below", "#F87171", "#3A151B", "M7 7 L17 17 M17 7 L7 17");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { setupInProgress = false; completeSetup.IsEnabled = true; }
    }

    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        // The timer stops first so no new tick starts; cancelling before disposing lets pending
        // requests end through the cancellation catches.
        timer.Stop(); lifetime.Cancel(); client.Dispose(); lifetime.Dispose(); brandIcon.Dispose();
    }

    /// <summary>
    /// Only raises the event; with no subscriber, clicking Restart does nothing.
    /// </summary>
    private void RestartService(object? sender, EventArgs eventArgs) =>
        RestartRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The token from the first call is captured for the cached probe and used for the life of the
    /// window.
    /// </summary>
    private Task<bool> DetectLocalAiCapabilityAsync() => localAiCapability ??=
        ClientAiCapability.IsSupportedAsync(lifetime.Token);

    private void OpenAdmin(object? sender, EventArgs eventArgs) => ClientBrowser.Open(adminWebUrl);

    /// <summary>
    /// Marks every blank field red, focuses the first one, and waits 900 ms before restoring the
    /// colours that StyleInput applies. It returns true at once when no field is blank.
    /// </summary>
    private static async Task<bool> ValidateRequiredAsync(params TextBox[] fields)
    {
        var missing = fields.Where(field => string.IsNullOrWhiteSpace(field.Text)).ToList();
        if (missing.Count == 0) return true;
        foreach (var field in missing)
        {
            field.BorderBrush = Brush("#EF4444"); field.BorderThickness = new Avalonia.Thickness(2); field.Background = Brush("#241217");
        }
        missing[0].Focus();
        await Task.Delay(900);
        foreach (var field in missing)
        {
            field.BorderBrush = Brush("#2B3A50"); field.BorderThickness = new Avalonia.Thickness(1); field.Background = Brush("#0A111D");
        }
        return false;
    }

    private static void StyleInput(TextBox field) { field.Padding = new Avalonia.Thickness(12, 9); field.CornerRadius = new Avalonia.CornerRadius(8); field.Background = Brush("#0A111D"); field.BorderBrush = Brush("#2B3A50"); field.BorderThickness = new Avalonia.Thickness(1); }

    /// <summary>
    /// A single colour drives the title text, the icon stroke and the icon border, while the second
    /// colour fills the icon background. The geometry string is parsed into the icon path each
    /// time.
    /// </summary>
    private void SetStatus(string title, string detail, string color, string background, string geometry)
    {
        var brush = Brush(color); statusTitle.Text = title; statusTitle.Foreground = brush; statusDetail.Text = detail;
        statusIcon.Data = Avalonia.Media.Geometry.Parse(geometry); statusIcon.Stroke = brush;
        // Only the exact title "Online", the checkmark state, gets the 2-pixel top nudge; every
        // other state resets the margin.
        statusIcon.Margin = title == "Online" ? new Avalonia.Thickness(0, 2, 0, 0) : default;
        statusIconHost.Background = Brush(background); statusIconHost.BorderBrush = brush; statusIconHost.BorderThickness = new Avalonia.Thickness(1);
    }

    /// <summary>
    /// Builds button content as a 17-pixel white stroked icon next to a semibold label.
    /// </summary>
    private static StackPanel ActionContent(string geometry, string label)
    {
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new Path { Data = Avalonia.Media.Geometry.Parse(geometry), Width = 17, Height = 17, Stretch = Avalonia.Media.Stretch.Uniform, Stroke = Avalonia.Media.Brushes.White, StrokeThickness = 1.8, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round });
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold });
        return panel;
    }

    /// <summary>
    /// Parses a colour string such as "#94A3B8" into a new brush on every call; an unparseable
    /// string throws.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new(Avalonia.Media.Color.Parse(color));
    /// <summary>
    /// Runs diagonally from the top-left to the bottom-right of the element, with the start and end
    /// colours at offsets 0 and 1.
    /// </summary>
    private static LinearGradientBrush Gradient(string start, string end)
    {
        var brush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        brush.GradientStops.Add(new GradientStop(Avalonia.Media.Color.Parse(start), 0));
        brush.GradientStops.Add(new GradientStop(Avalonia.Media.Color.Parse(end), 1));
        return brush;
    }
}
