/*
 * Runs the desktop window for a local Worker service. It polls the service through
 * LocalServiceClient every three seconds and switches between a pairing form and a ready view,
 * which holds the coordinator card and the processing, AI and shared-folder panels. The refresh
 * loop, the button handlers and the panels share one CancellationTokenSource, and that token ends
 * all of their work when the window closes. The constructor must create the child controls before
 * the layout methods put them into the visual tree. The first refresh runs only after the window
 * has opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Nexus.Clients.LocalControl;
using Nexus.Clients.Desktop;
using Nexus.Clients.Processing;
using Nexus.Clients.SharedFolders;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Workers;
using Path = Avalonia.Controls.Shapes.Path;
namespace Nexus.Worker.Client;

/// <summary>
/// Also implements IClientRestartSource, so a host can listen to RestartRequested and restart the
/// service when the user asks for it.
/// </summary>
internal sealed class WorkerWindow : Window, IClientRestartSource
{
    /// <summary>
    /// Created from the settings in the constructor and disposed in OnClosed, after the token has
    /// been cancelled.
    /// </summary>
    private readonly LocalServiceClient client;
    /// <summary>
    /// Its token goes to every service call and every child panel. Once it is cancelled, each
    /// handler returns early or swallows the resulting OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer timer;
    private readonly Avalonia.Controls.Control setupPanel;
    private readonly StackPanel readyPanel;
    private readonly SharedFolderPanel sharedFolders;
    private readonly Nexus.Clients.Ai.AiPanel ai;
    private readonly LocalProcessingPanel processing;
    private readonly Bitmap brandIcon = ClientIcon.CreateBitmap();
    private readonly TextBlock statusTitle = new() { FontSize = 14, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock statusDetail = new() { FontSize = 11, Foreground = Brush("#94A3B8") };
    private readonly TextBlock coordinatorAddress = new()
    {
        FontSize = 14,
        FontWeight = FontWeight.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly TextBlock coordinatorState = new() { FontSize = 12, Foreground = Brush("#94A3B8") };
    private readonly Path statusIcon = new() { Width = 17, Height = 17, Stretch = Stretch.Uniform, StrokeThickness = 2.2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
    private readonly Border statusIconHost;
    private readonly Border statusCard;
    private readonly TextBox address = new() { PlaceholderText = "192.168.1.10 or https://nexus.example.com" };
    private readonly TextBox pairingCode = new() { PlaceholderText = "Pair code", PasswordChar = '●' };
    private readonly ComboBox discovered = new() { IsVisible = false };
    private readonly TextBlock setupTitle = new() { Text = "Connect to Coordinator", FontSize = 18, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock setupDescription = new() { Text = "Use a Pair Code created in the Admin Panel.", FontSize = 12, Foreground = Brush("#94A3B8"), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock setupMessage = new() { IsVisible = false, Foreground = Brush("#F87171"), TextWrapping = TextWrapping.Wrap };
    private readonly Button discover = SecondaryButton("Find Coordinator");
    private readonly Button pair = PrimaryButton("Pair Worker");
    private readonly Button openAdmin = AdminButton("Open Admin Panel");
    private readonly Button restart = WarningButton("Restart Nexus");
    private readonly Button logout = LogoutButton("Log out");
    /// <summary>
    /// Set from the setup status in ShowReady and cleared in the offline and logout paths. The Open
    /// Admin Panel button is enabled only while this is non-blank.
    /// </summary>
    private string? adminWebUrl;
    /// <summary>
    /// The normalized coordinator address last shown in the ready view. Logout reuses it to fill
    /// the address box and to word its dialog.
    /// </summary>
    private string? currentCoordinatorAddress;
    /// <summary>
    /// Caches the task from the first AI capability check, so the offline path never starts that
    /// check twice.
    /// </summary>
    private Task<bool>? localAiCapability;
    /// <summary>
    /// Re-entrancy guard: timer ticks and Pair both call RefreshAsync, and this flag keeps only one
    /// run going at a time.
    /// </summary>
    private bool refreshing;
    public event EventHandler? RestartRequested;

    /// <summary>
    /// Order matters here. The panels need the client and the lifetime token. statusIconHost must
    /// exist before CreateStatusCard embeds it. The status card and both panels must exist before
    /// CreateContent places them.
    /// </summary>
    public WorkerWindow(LocalControlSettings settings)
    {
        client = new LocalServiceClient(settings);
        StyleInput(address);
        StyleInput(pairingCode);
        sharedFolders = new SharedFolderPanel(this, client, lifetime.Token);
        ai = new Nexus.Clients.Ai.AiPanel(client, lifetime.Token);
        processing = new LocalProcessingPanel(client, lifetime.Token);
        statusIconHost = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Child = statusIcon, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        statusCard = CreateStatusCard();
        setupPanel = CreateSetupPanel();
        readyPanel = CreateReadyPanel();
        // Replaces the plain text content given by the button factories with an icon and label
        // pair. The labels stay the same, and only the stroke colour differs per button.
        discover.Content = ActionContent("M11 4 A7 7 0 1 0 11 18 A7 7 0 1 0 11 4 M16 16 L21 21", "Find Coordinator", "#CBD5E1");
        pair.Content = ActionContent("M8 12 L11 15 L17 8 M4 4 L20 4 L20 20 L4 20 Z", "Pair Worker", "#FFFFFF");
        openAdmin.Content = ActionContent("M3 4 L21 4 L21 20 L3 20 Z M3 8 L21 8 M7 6 L7.1 6 M10 6 L10.1 6", "Open Admin Panel", "#FFFFFF");
        restart.Content = ActionContent("M19 8 A8 8 0 1 0 19 16 M19 8 L19 3 M19 8 L14 8", "Restart Nexus", "#FFFFFF");
        logout.Content = ActionContent("M10 5 L5 5 L5 19 L10 19 M14 8 L18 12 L14 16 M8 12 L18 12", "Log out", "#FCA5A5");
        discover.Click += Discover; pair.Click += Pair; openAdmin.Click += OpenAdmin; restart.Click += RestartService; logout.Click += LogOut;
        discovered.SelectionChanged += SelectCoordinator;

        Title = "Nexus Worker"; Width = 680; Height = 620; MinWidth = 560; MaxWidth = 820; MinHeight = 360; CanResize = true;
        Background = Gradient("#050A12", "#091321"); Foreground = Brush("#E8EEF8"); FontFamily = new FontFamily("Segoe UI");
        RequestedThemeVariant = ThemeVariant.Dark; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = CreateContent();
        // Shows a "Connecting" state until the first refresh decides between the setup view and
        // the ready view.
        SetStatus("Connecting", "Checking service", "#38BDF8", "#0B2A3A", "M12 2 A10 10 0 1 1 5 5 M5 2 L5 6 L9 6");
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += Refresh;
        // Polling starts only when the window opens, not in the constructor.
        Opened += Start;
        Closed += OnClosed;
    }

    /// <summary>
    /// Both panels are created hidden. Each refresh makes exactly one of them visible, so until the
    /// first refresh finishes only the header is shown.
    /// </summary>
    private Control CreateContent() =>
        new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(28, 26),
                Spacing = 24,
                Children =
                {
                    CreateHeader(),
                    setupPanel,
                    readyPanel
                }
            }
        };

    /// <summary>
    /// Three columns: the brand icon, the title text that takes the remaining width, and the status
    /// card on the right.
    /// </summary>
    private Control CreateHeader() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        ColumnSpacing = 18,
        Children =
        {
            new Border
            {
                Width = 62, Height = 62, CornerRadius = new CornerRadius(18), Background = Gradient("#1D2148", "#101A2C"), BorderBrush = Brush("#293957"), BorderThickness = new Thickness(1),
                Child = new Image { Source = brandIcon, Width = 43, Height = 43 }
            },
            WithColumn(new StackPanel
            {
                Spacing = 4, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "Nexus Worker", FontSize = 28, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = "Local media processing, securely connected.", FontSize = 12, Foreground = Brush("#8B9AB0") }
                }
            }, 1),
            WithColumn(statusCard, 2)
        }
    };

    private Border CreateStatusCard() => new()
    {
        Padding = new Thickness(13, 11), CornerRadius = new CornerRadius(14), Background = Gradient("#131D2B", "#0D1522"), BorderBrush = Brush("#2A3A50"), BorderThickness = new Thickness(1),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12,
            Children =
            {
                statusIconHost,
                WithColumn(new StackPanel
                {
                    Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
                    Children = { statusTitle, statusDetail }
                }, 1)
            }
        }
    };

    /// <summary>
    /// The pairing form: an optional list of discovered coordinators, the address and pair code
    /// inputs, and the Find and Pair buttons. setupMessage above them shows errors, hints and the
    /// removed or logged-out notices.
    /// </summary>
    private Control CreateSetupPanel() => new Border
    {
        IsVisible = false, Padding = new Thickness(22), CornerRadius = new CornerRadius(18), Background = Gradient("#111B29", "#0D1521"), BorderBrush = Brush("#263548"), BorderThickness = new Thickness(1),
        Child = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14,
                    Children = { IconBox("M11 4 A7 7 0 1 0 11 18 A7 7 0 1 0 11 4 M16 16 L21 21", "#38BDF8", "#0B2A3A"), WithColumn(new StackPanel { Spacing = 3, Children = { setupTitle, setupDescription } }, 1) }
                },
                setupMessage,
                discovered,
                Field("Coordinator IP or URL", address),
                Field("Pair Code", pairingCode),
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 12, Children = { discover, pair } }
            }
        }
    };

    /// <summary>
    /// The ready view: admin and restart actions, the coordinator card with the logout button, then
    /// the processing, AI and shared-folder panels in that order.
    /// </summary>
    private StackPanel CreateReadyPanel() => new()
    {
        IsVisible = false, Spacing = 18, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Stretch,
        Children =
        {
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 12, Children = { openAdmin, restart } },
            new Border
            {
                Padding = new Thickness(18), CornerRadius = new CornerRadius(16), Background = Gradient("#111B29", "#0D1521"), BorderBrush = Brush("#263548"), BorderThickness = new Thickness(1),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14,
                    Children =
                    {
                        IconBox("M4 5 L10 5 L10 11 L4 11 Z M14 5 L20 5 L20 11 L14 11 Z M9 16 L15 16 M12 11 L12 16", "#38BDF8", "#0B2A3A"),
                        WithColumn(new StackPanel { Spacing = 3, Children = { coordinatorAddress, coordinatorState } }, 1),
                        WithColumn(logout, 2)
                    }
                }
            },
            processing,
            ai,
            sharedFolders
        }
    };

    private static StackPanel Field(string label, Control input) => new()
    {
        Spacing = 6,
        Children = { new TextBlock { Text = label, FontSize = 12, Foreground = Brush("#94A3B8") }, input }
    };

    /// <summary>
    /// Returns the same control it receives, so a column can be set inline inside a collection
    /// initializer.
    /// </summary>
    private static T WithColumn<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// The timer starts before the first refresh is awaited. If a tick arrives while that refresh
    /// is still running, the refreshing flag makes the tick return at once.
    /// </summary>
    private async void Start(object? sender, EventArgs eventArgs)
    {
        timer.Start();
        await RefreshAsync();
    }

    /// <summary>
    /// async void is needed to match the timer's event signature. RefreshAsync catches its own
    /// failures, so they do not escape here.
    /// </summary>
    private async void Refresh(object? sender, EventArgs eventArgs) => await RefreshAsync();

    /// <summary>
    /// Reads the service status first, then the worker setup. An incomplete or removed registration
    /// shows the setup form. Otherwise the ready view is shown and the three panels refresh in
    /// parallel. Any failure while the window is still open switches to an offline view.
    /// </summary>
    private async Task RefreshAsync()
    {
        // Skips the refresh when one is already in progress or the window has closed; it is not
        // queued.
        if (refreshing || lifetime.IsCancellationRequested) { return; }
        refreshing = true;
        try
        {
            LocalServiceStatus local = await client.GetStatusAsync(lifetime.Token);
            WorkerSetupStatus status = await client.GetWorkerSetupAsync(lifetime.Token);
            // A Removed registration goes to setup even when IsComplete is true, because the
            // worker has to pair again.
            if (!status.IsComplete || status.RegistrationState == WorkerRegistrationState.Removed) { ShowSetup(status); return; }
            ShowReady(local, status);
            // The child panels refresh only in the ready state. In the setup state their content
            // stays as it was.
            await Task.WhenAll(processing.RefreshAsync(), ai.RefreshAsync(), sharedFolders.RefreshAsync());
        }
        catch (Exception) when (!lifetime.IsCancellationRequested)
        {
            SetStatus("Offline", "Service unavailable", "#F87171", "#3A151B", "M7 7 L17 17 M17 7 L7 17");
            adminWebUrl = null;
            openAdmin.IsEnabled = false;
            logout.IsEnabled = false;
            // The restart button is made visible only here; ShowReady hides it again on the next
            // successful refresh.
            restart.IsVisible = true;
            restart.IsEnabled = true;
            processing.IsVisible = false;
            sharedFolders.IsEnabled = false;
            // Awaits the cached capability task, so after the first offline refresh this returns
            // at once.
            ai.ShowOffline(await DetectLocalAiCapabilityAsync());
            coordinatorAddress.Text = "Coordinator"; coordinatorState.Text = "Unavailable";
            // The offline state uses the ready view even though the setup status is unknown. The
            // coordinator card then reads "Coordinator / Unavailable".
            setupPanel.IsVisible = false; readyPanel.IsVisible = true;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { refreshing = false; }
    }

    /// <summary>
    /// Called on every tick while setup is incomplete. It never hides setupMessage, so a discovery
    /// or logout message stays until something else replaces it.
    /// </summary>
    private void ShowSetup(WorkerSetupStatus status)
    {
        SetStatus("Setup required", "Pair this Worker", "#FACC15", "#352B0B", "M12 3 L12 13 M12 18 L12 19");
        if (status.RegistrationState == WorkerRegistrationState.Removed)
        {
            setupMessage.Text = "This Worker was removed. Pair it again with a new code.";
            setupMessage.Foreground = Brush("#F87171");
            setupMessage.IsVisible = true;
        }
        // Fills the address only when the box is blank. This keeps a polling tick from overwriting
        // what the user is typing.
        if (string.IsNullOrWhiteSpace(address.Text) && !string.IsNullOrWhiteSpace(status.CoordinatorAddress))
        {
            address.Text = CoordinatorInputText(status.CoordinatorAddress);
        }
        setupPanel.IsVisible = true; readyPanel.IsVisible = false;
    }

    /// <summary>
    /// Chooses the status by priority: pending approval first, then online, then offline. For
    /// example, a Pending registration whose ConnectionState is "online" still shows "Pending /
    /// Waiting for approval".
    /// </summary>
    private void ShowReady(LocalServiceStatus local, WorkerSetupStatus status)
    {
        adminWebUrl = status.CoordinatorAdminWebAddress;
        currentCoordinatorAddress = CoordinatorInputText(status.CoordinatorAddress);
        bool pending = status.RegistrationState == WorkerRegistrationState.Pending;
        // A case-insensitive match, so "online" and "ONLINE" both count as connected.
        bool connected = string.Equals(status.ConnectionState, "Online", StringComparison.OrdinalIgnoreCase);
        if (pending)
        {
            SetStatus("Pending", "Waiting for approval", "#FACC15", "#352B0B", "M12 3 L12 13 M12 18 L12 19");
        }
        else if (connected)
        {
            SetStatus("Online", $"Version {local.Version}", "#4ADE80", "#123322", "M6 12 L10 16 L18 8");
        }
        else
        {
            SetStatus("Offline", "Coordinator unavailable", "#F87171", "#3A151B", "M7 7 L17 17 M17 7 L7 17");
        }
        coordinatorAddress.Text = currentCoordinatorAddress ?? "Coordinator";
        coordinatorState.Text = pending ? "Waiting for approval" : connected ? "Connected" : "Not connected";
        // Enables Open Admin Panel only when the coordinator reported an admin web address.
        openAdmin.IsEnabled = !string.IsNullOrWhiteSpace(adminWebUrl);
        logout.IsEnabled = true;
        restart.IsVisible = false;
        processing.IsVisible = false;
        sharedFolders.IsEnabled = true;
        setupPanel.IsVisible = false; readyPanel.IsVisible = true;
    }

    /// <summary>
    /// Asks for confirmation, calls the service and then returns the window to the setup form. The
    /// address box is prefilled with the previous coordinator, and the pair code and discovery list
    /// are cleared.
    /// </summary>
    private async void LogOut(object? sender, EventArgs eventArgs)
    {
        if (lifetime.IsCancellationRequested) { return; }
        if (!await ConfirmationDialog.ShowAsync(this,
                "Log out Worker?",
                $"Disconnect from {currentCoordinatorAddress ?? "the current Coordinator"}? Local folders and data will be kept.",
                "Log out",
                ConfirmationAction.General)
            || lifetime.IsCancellationRequested)
        {
            return;
        }
        // Disabled during the call to block a second logout, and re-enabled in finally whatever
        // the outcome.
        logout.IsEnabled = false;
        try
        {
            await client.LogOutWorkerAsync(lifetime.Token);
            adminWebUrl = null;
            address.Text = currentCoordinatorAddress ?? string.Empty;
            pairingCode.Clear();
            discovered.ItemsSource = null;
            discovered.IsVisible = false;
            setupMessage.Text = "Logged out. Enter a Coordinator address and Pair Code to connect again.";
            setupMessage.Foreground = Brush("#94A3B8");
            setupMessage.IsVisible = true;
            SetStatus("Setup required", "Pair this Worker", "#FACC15", "#352B0B", "M12 3 L12 13 M12 18 L12 19");
            readyPanel.IsVisible = false; setupPanel.IsVisible = true;
        }
        catch (Exception error) when (!lifetime.IsCancellationRequested)
        {
            SetStatus("Log out failed", error.Message, "#F87171", "#3A151B", "M7 7 L17 17 M17 7 L7 17");
            // The service's error message is already shown in the status card. This dialog adds
            // guidance for the user.
            await ConfirmationDialog.ShowInfoAsync(this,
                "Log out failed",
                "The Worker service is unavailable or does not include the Logout update. Restart the Worker service and try again.",
                "Close");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { logout.IsEnabled = true; }
    }

    /// <summary>
    /// The address is optional here. When it is non-blank it must pass format validation first, and
    /// the raw text, blank or not, is passed to discovery as a hint.
    /// </summary>
    private async void Discover(object? sender, EventArgs eventArgs)
    {
        if (lifetime.IsCancellationRequested) { return; }
        if (!string.IsNullOrWhiteSpace(address.Text) && !ValidateCoordinatorInput(address.Text)) { return; }
        discover.IsEnabled = false; setupMessage.IsVisible = false;
        try
        {
            IReadOnlyList<DiscoveredCoordinator> found = await client.DiscoverCoordinatorsAsync(address.Text, lifetime.Token);
            // Items are shown by their Name property, while SelectCoordinator copies the Address
            // into the input.
            discovered.ItemsSource = found; discovered.DisplayMemberBinding = new Binding("Name");
            // Selecting index 0 raises SelectionChanged, so the first coordinator found
            // immediately replaces the typed address. With no results the list stays hidden and
            // nothing is selected.
            discovered.IsVisible = found.Count > 0; discovered.SelectedIndex = found.Count > 0 ? 0 : -1;
            setupMessage.Text = found.Count == 0 ? "No Coordinator found. Enter its address manually." : "Coordinator found. Review the address before pairing.";
            setupMessage.Foreground = found.Count == 0 ? Brush("#FACC15") : Brush("#4ADE80"); setupMessage.IsVisible = true;
        }
        catch (Exception error) when (!lifetime.IsCancellationRequested)
        {
            ShowSetupError(error.Message);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { discover.IsEnabled = true; }
    }

    /// <summary>
    /// Ignores selections that are not a DiscoveredCoordinator, such as a null selection after the
    /// list is cleared. A chosen address is normalized the same way as the service's stored
    /// address.
    /// </summary>
    private void SelectCoordinator(object? sender, SelectionChangedEventArgs eventArgs)
    {
        if (discovered.SelectedItem is DiscoveredCoordinator coordinator) { address.Text = CoordinatorInputText(coordinator.Address); }
    }

    /// <summary>
    /// Checks run in order: both fields non-blank, then the address format, then the user's
    /// confirmation. Only then is the setup request sent with this machine's name.
    /// </summary>
    private async void Pair(object? sender, EventArgs eventArgs)
    {
        if (!await ValidateRequiredAsync(address, pairingCode)) { return; }
        if (!ValidateCoordinatorInput(address.Text)) { return; }
        // The trimmed address is used only in the dialog text. The request itself carries the text
        // as typed.
        string coordinator = address.Text!.Trim();
        if (!await ConfirmationDialog.ShowAsync(this, "Pair this Worker?", $"This Worker will connect to {coordinator} and wait for approval.", "Pair", ConfirmationAction.Pair)
            || lifetime.IsCancellationRequested)
        {
            return;
        }
        pair.IsEnabled = false; setupMessage.IsVisible = false;
        try
        {
            CompleteWorkerSetupRequest request = new(address.Text ?? string.Empty, pairingCode.Text ?? string.Empty, Environment.MachineName);
            await client.CompleteWorkerSetupAsync(request, lifetime.Token);
            pairingCode.Clear();
            // Refreshes at once so the view moves to Pending without waiting for the timer. If a
            // timer refresh is already running, this call returns immediately and the next tick
            // shows the new state.
            await RefreshAsync();
        }
        catch (Exception error) when (!lifetime.IsCancellationRequested)
        {
            ShowSetupError(error.Message);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { pair.IsEnabled = true; }
    }

    /// <summary>
    /// Only reachable while adminWebUrl is non-blank, since ShowReady enables the button only then.
    /// </summary>
    private void OpenAdmin(object? sender, EventArgs eventArgs) => ClientBrowser.Open(adminWebUrl);

    /// <summary>
    /// Does nothing itself; it only raises RestartRequested for whichever host subscribed.
    /// </summary>
    private void RestartService(object? sender, EventArgs eventArgs) => RestartRequested?.Invoke(this, EventArgs.Empty);

    private void ShowSetupError(string value)
    {
        setupMessage.Text = value;
        setupMessage.Foreground = Brush("#F87171");
        setupMessage.IsVisible = true;
    }

    /// <summary>
    /// Calls Normalize only for its validation side effect and discards the result. Only
    /// InvalidOperationException becomes a setup error with focus on the address box; any other
    /// exception type propagates.
    /// </summary>
    private bool ValidateCoordinatorInput(string value)
    {
        try
        {
            Nexus.Contracts.Discovery.CoordinatorWorkerAddress.Normalize(value);
            return true;
        }
        catch (InvalidOperationException error)
        {
            ShowSetupError(error.Message);
            address.Focus();
            return false;
        }
    }

    private static string CoordinatorInputText(string? value)
    {
        string? trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) { return string.Empty; }

        // Brackets are stripped so a bracketed IPv6 literal parses, and IPAddress.ToString gives
        // its canonical form.
        if (System.Net.IPAddress.TryParse(trimmed.Trim('[', ']'), out System.Net.IPAddress? parsedIp))
        {
            return parsedIp.ToString();
        }
        // An https address that is an IP on the default worker port collapses to the bare IP. An
        // https IP on another port falls through to the later cases.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && System.Net.IPAddress.TryParse(uri.Host.Trim('[', ']'), out System.Net.IPAddress? parsedUriIp)
            && uri.Port == Nexus.Contracts.Discovery.CoordinatorWorkerAddress.DefaultWorkerPort)
        {
            return parsedUriIp.ToString();
        }
        // For https on port 443, the host is rebuilt with an explicit ":443", so any path or query
        // is dropped.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort)
        {
            return $"https://{uri.Host}:443";
        }
        return trimmed.TrimEnd('/');
    }

    /// <summary>
    /// Whitespace-only text counts as missing. Missing fields flash red for 900 ms with focus on
    /// the first one, then take back the StyleInput colours. The caller receives false only after
    /// that delay.
    /// </summary>
    private static async Task<bool> ValidateRequiredAsync(params TextBox[] fields)
    {
        var missing = fields.Where(field => string.IsNullOrWhiteSpace(field.Text)).ToList();
        if (missing.Count == 0) { return true; }
        foreach (TextBox field in missing)
        {
            field.BorderBrush = Brush("#EF4444");
            field.BorderThickness = new Thickness(2);
            field.Background = Brush("#241217");
        }
        missing[0].Focus();
        await Task.Delay(900);
        // These reset values must match StyleInput, or a field would keep a different look after
        // the flash.
        foreach (TextBox field in missing)
        {
            field.BorderBrush = Brush("#2B3A50");
            field.BorderThickness = new Thickness(1);
            field.Background = Brush("#0A111D");
        }
        return false;
    }

    /// <summary>
    /// Sets the base input look; ValidateRequiredAsync restores these same values after
    /// highlighting.
    /// </summary>
    private static void StyleInput(TextBox field)
    {
        field.Padding = new Thickness(12, 9); field.CornerRadius = new CornerRadius(8);
        field.Background = Brush("#0A111D"); field.BorderBrush = Brush("#2B3A50"); field.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// Thanks to ??=, only the first call starts the check. Later calls, even after a faulted or
    /// cancelled result, get that same task.
    /// </summary>
    private Task<bool> DetectLocalAiCapabilityAsync() =>
        localAiCapability ??= ClientAiCapability.IsSupportedAsync(lifetime.Token);

    /// <summary>
    /// Drives the status card: the title and icon stroke use the accent colour, the icon box gets
    /// the tinted background, and the icon geometry is parsed on each call.
    /// </summary>
    private void SetStatus(string title, string detail, string color, string background, string geometry)
    {
        SolidColorBrush foreground = Brush(color);
        statusTitle.Text = title;
        statusTitle.Foreground = foreground;
        statusDetail.Text = detail;
        statusIcon.Data = Geometry.Parse(geometry);
        statusIcon.Stroke = foreground;
        // The check-mark icon is nudged 2 px down. This depends on the title text being exactly
        // "Online".
        statusIcon.Margin = title == "Online" ? new Thickness(0, 2, 0, 0) : default;
        statusIconHost.Background = Brush(background);
        statusIconHost.BorderBrush = foreground;
        statusIconHost.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// Order matters. The timer stops first so no new tick starts, then cancellation ends requests
    /// in flight before the client and token source are disposed, and the brand bitmap is released
    /// last.
    /// </summary>
    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        timer.Stop();
        lifetime.Cancel();
        client.Dispose();
        lifetime.Dispose();
        brandIcon.Dispose();
    }

    /// <summary>
    /// Each button factory sets the base look and passes the button to
    /// ClientButtonInteraction.Apply with a tone. The text content is replaced later in the
    /// constructor.
    /// </summary>
    private static Button PrimaryButton(string text) => ClientButtonInteraction.Apply(new Button
    {
        Content = text, MinWidth = 150, Padding = new Thickness(18, 11), CornerRadius = new CornerRadius(11), Background = Gradient("#7C5CFF", "#5B45F5"), Foreground = Brushes.White,
        BorderBrush = Brush("#A78BFA"), BorderThickness = new Thickness(1), FontWeight = FontWeight.SemiBold, HorizontalContentAlignment = HorizontalAlignment.Center
    }, ClientButtonTone.Accent);
    private static Button SecondaryButton(string text) => ClientButtonInteraction.Apply(new Button
    {
        Content = text, MinWidth = 170, Padding = new Thickness(18, 11), CornerRadius = new CornerRadius(11), Background = Gradient("#182332", "#111A27"), Foreground = Brush("#CBD5E1"),
        BorderBrush = Brush("#2B3A50"), BorderThickness = new Thickness(1), FontWeight = FontWeight.SemiBold, HorizontalContentAlignment = HorizontalAlignment.Center
    }, ClientButtonTone.Secondary);

    private static Button AdminButton(string text) => ClientButtonInteraction.Apply(new Button
    {
        Content = text, MinWidth = 280, Padding = new Thickness(24, 14), CornerRadius = new CornerRadius(14),
        Background = Gradient("#2563EB", "#7C3AED"), Foreground = Brushes.White, BorderBrush = Brush("#60A5FA"), BorderThickness = new Thickness(1),
        FontSize = 15, FontWeight = FontWeight.SemiBold, HorizontalContentAlignment = HorizontalAlignment.Center
    }, ClientButtonTone.Accent);

    /// <summary>
    /// Starts hidden. Only the offline branch of RefreshAsync shows it.
    /// </summary>
    private static Button WarningButton(string text) => ClientButtonInteraction.Apply(new Button
    {
        Content = text, MinWidth = 180, Padding = new Thickness(18, 11), CornerRadius = new CornerRadius(11),
        Background = Gradient("#352B0B", "#241E0C"), Foreground = Brush("#FACC15"), BorderBrush = Brush("#6B5616"), BorderThickness = new Thickness(1),
        FontWeight = FontWeight.SemiBold, HorizontalContentAlignment = HorizontalAlignment.Center, IsVisible = false
    }, ClientButtonTone.Warning);

    /// <summary>
    /// Uses the shared card-action width and padding, so it lines up with card buttons elsewhere in
    /// the client.
    /// </summary>
    private static Button LogoutButton(string text) => ClientButtonInteraction.Apply(new Button
    {
        Content = text, Width = ClientButtonMetrics.CardActionWidth, Padding = ClientButtonMetrics.CardActionPadding, CornerRadius = new CornerRadius(10),
        Background = Gradient("#3F161D", "#2F1117"), Foreground = Brush("#FEE2E2"), BorderBrush = Brush("#9F3041"), BorderThickness = new Thickness(1),
        FontWeight = FontWeight.SemiBold, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
    }, ClientButtonTone.Danger);
    /// <summary>
    /// The background fades from the given tint into a fixed dark colour, with a stroked icon in
    /// the centre.
    /// </summary>
    private static Border IconBox(string geometry, string color, string background) => new()
    {
        Width = 46, Height = 46, CornerRadius = new CornerRadius(13), Background = Gradient(background, "#101927"),
        Child = new Path { Data = Geometry.Parse(geometry), Width = 22, Height = 22, Stretch = Stretch.Uniform, Stroke = Brush(color), StrokeThickness = 1.9, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round }
    };
    /// <summary>
    /// A horizontal icon and label pair used as button content. The colour applies only to the icon
    /// stroke.
    /// </summary>
    private static StackPanel ActionContent(string geometry, string label, string color = "#FFFFFF") => new()
    {
        Orientation = Orientation.Horizontal, Spacing = 8,
        Children =
        {
            new Path { Data = Geometry.Parse(geometry), Width = 17, Height = 17, Stretch = Stretch.Uniform, Stroke = Brush(color), StrokeThickness = 1.8, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round },
            new TextBlock { Text = label, FontWeight = FontWeight.SemiBold }
        }
    };
    /// <summary>
    /// Every call creates a new brush from a hex colour string, so brushes are never shared between
    /// controls.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new(Color.Parse(color));
    /// <summary>
    /// A diagonal gradient from the top-left to the bottom-right corner of whatever it fills.
    /// </summary>
    private static LinearGradientBrush Gradient(string start, string end) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.Parse(start), 0), new GradientStop(Color.Parse(end), 1) }
    };
}
