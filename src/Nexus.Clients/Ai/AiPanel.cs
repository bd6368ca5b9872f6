/*
 * Card that sends commands through the local service client and renders the LocalAiStatus each one
 * returns. Every button command goes through RunAsync, which sets busy and disables all buttons,
 * so RefreshAsync skips its polls until the command's own status has been rendered. Render maps
 * the state to a label and colour, and decides each button's visibility from capability, enabled,
 * downloading and failure. ShowOffline overrides all of that while the service is unreachable.
 * Errors appear in the message line, and refreshFailed records whether the error shown came from a
 * refresh.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nexus.Clients.Desktop;
using Nexus.Clients.LocalControl;
using Nexus.Clients.SharedFolders;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Workers;

namespace Nexus.Clients.Ai;

/// <summary>
/// Card for the local service's AI: shows its readiness and download progress, turns it on and
/// off, sets it up through AiSetupDialog (download or import), and retries or cancels setup.
/// </summary>
public sealed class AiPanel : Border
{
    private readonly LocalServiceClient client;
    /// <summary>
    /// Shared by every service call; once it is cancelled, commands no longer start and errors are
    /// no longer shown.
    /// </summary>
    private readonly CancellationToken cancellationToken;
    private readonly TextBlock state = new() { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock detail = new() { FontSize = 12, Foreground = Brush("#94A3B8"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly TextBlock message = new() { FontSize = 12, Foreground = Brush("#FCA5A5"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly ProgressBar progress = new() { Height = 5, Minimum = 0, Maximum = 100, IsVisible = false };
    private readonly Button turnOn = Action("Turn on", ClientButtonTone.Purple);
    private readonly Button setUp = Action("Set up", ClientButtonTone.Purple);
    private readonly Button retry = Action("Retry", ClientButtonTone.Warning);
    private readonly Button cancel = Action("Cancel", ClientButtonTone.Ice);
    private readonly Button turnOff = Action("Turn off", ClientButtonTone.Ice);
    /// <summary>
    /// True while a command runs; blocks refreshes and further commands.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Marks the visible message as a refresh error, so only that kind is cleared by a later
    /// successful refresh.
    /// </summary>
    private bool refreshFailed;

    public AiPanel(LocalServiceClient client, CancellationToken cancellationToken)
    {
        this.client = client;
        this.cancellationToken = cancellationToken;
        Background = Brush("#0D1522");
        BorderBrush = Brush("#1E2B3D");
        BorderThickness = new Avalonia.Thickness(1);
        CornerRadius = new Avalonia.CornerRadius(14);
        Padding = new Avalonia.Thickness(18);
        // Hidden until the service or the capability probe says this machine can run AI.
        IsVisible = false;

        // Commands return the new status, which RunAsync renders at once instead of waiting for
        // the next refresh.
        turnOn.Click += async (_, _) => await RunAsync(() => client.SetAiEnabledAsync(true, cancellationToken));
        retry.Click += async (_, _) => await RunAsync(() => client.RetryAiSetupAsync(cancellationToken));
        cancel.Click += async (_, _) => await RunAsync(() => client.CancelAiSetupAsync(cancellationToken));
        turnOff.Click += TurnOff;
        setUp.Click += SetUp;

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        top.Children.Add(ClientIcon.CardIcon("M12 3 L14 9 L20 12 L14 15 L12 21 L10 15 L4 12 L10 9 Z", "#211A3A", "#A78BFA"));
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = "AI", FontSize = 17, FontWeight = FontWeight.SemiBold });
        labels.Children.Add(new TextBlock { Text = "Tags and describes media on this computer", FontSize = 12, Foreground = Brush("#64748B") });
        Grid.SetColumn(labels, 1);
        top.Children.Add(labels);
        Grid.SetColumn(state, 2);
        top.Children.Add(state);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { turnOn, setUp, retry, cancel, turnOff } };
        Child = new StackPanel { Spacing = 10, Children = { top, detail, progress, message, actions } };
    }

    /// <summary>
    /// A failure other than cancellation is shown in the card; the last status stays.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Skipped during a command so a poll cannot render between the command's start and its
        // returned status.
        if (busy) return;
        try
        {
            Render(await client.GetAiStatusAsync(cancellationToken));
            // A refresh error clears once the status loads again; a command's error stays until the
            // next command.
            if (refreshFailed) message.IsVisible = refreshFailed = false;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            ShowMessage(exception.Message);
            refreshFailed = true;
        }
    }

    /// <summary>
    /// With the service unreachable the card stays only where this machine could run AI, and
    /// offers nothing until the service is back.
    /// </summary>
    public void ShowOffline(bool localAiCapable)
    {
        IsVisible = localAiCapable;
        SetState("Offline", "#F87171");
        detail.Text = "The Nexus service is not running.";
        detail.IsVisible = true;
        progress.IsVisible = false;
        message.IsVisible = false;
        turnOn.IsVisible = setUp.IsVisible = retry.IsVisible = cancel.IsVisible = turnOff.IsVisible = false;
    }

    private void Render(LocalAiStatus status)
    {
        // Any status, even NoCapableGpu, makes the card visible.
        IsVisible = true;
        var capable = status.State is not (AiReadiness.NoCapableGpu or AiReadiness.Checking);
        // A Downloading state with preparation already complete is not treated as downloading.
        var downloading = status.State == AiReadiness.Downloading && !status.PreparationComplete;
        var failed = status.State is AiReadiness.GpuRuntimeFailed or AiReadiness.Error;
        // Arm order matters: a disabled AI shows "Off" even when it is failed or awaiting models,
        // and a running setup outranks a failure.
        var (label, color) = status.State switch
        {
            AiReadiness.NoCapableGpu => ("No capable GPU", "#94A3B8"),
            AiReadiness.Checking => ("Checking", "#38BDF8"),
            _ when !status.Enabled => ("Off", "#94A3B8"),
            _ when downloading => ("Setting up", "#38BDF8"),
            _ when failed => ("Unavailable", "#F87171"),
            AiReadiness.Ready => ("On", "#4ADE80"),
            AiReadiness.AwaitingModels => ("Models needed", "#FACC15"),
            AiReadiness.PackageMissing => ("Runtime missing", "#FACC15"),
            AiReadiness.DriverTooOld => ("Driver too old", "#FACC15"),
            AiReadiness.GpuMemoryLow => ("Not enough GPU memory", "#FACC15"),
            _ => ("Starting", "#38BDF8")
        };
        SetState(label, color);

        // An error outranks the preparation message; the download branch below can replace either.
        detail.Text = status.State == AiReadiness.NoCapableGpu
            ? "AI needs an NVIDIA GPU with at least 4 GB of memory."
            : status.Error ?? status.PreparationMessage ?? string.Empty;
        detail.IsVisible = !string.IsNullOrWhiteSpace(detail.Text);

        progress.IsVisible = downloading;
        // With an unknown or zero total the bar runs indeterminate.
        progress.IsIndeterminate = downloading && !(status.TotalBytes > 0);
        if (downloading && status.TotalBytes > 0)
        {
            var downloaded = status.DownloadedBytes ?? 0;
            // Example: 45 MB of 90 MB → 50; the clamp keeps a count above the total at 100.
            progress.Value = Math.Clamp(downloaded * 100.0 / status.TotalBytes.Value, 0, 100);
            detail.Text = $"{SharedFolderPanel.FormatSize(downloaded)} of {SharedFolderPanel.FormatSize(status.TotalBytes.Value)}";
            detail.IsVisible = true;
        }

        // Turning on is offered only once preparation is complete; otherwise Set up takes its
        // place.
        turnOn.IsVisible = capable && !status.Enabled && status.PreparationComplete;
        // Set up appears when nothing is downloading and preparation is incomplete, either while
        // off or while on and awaiting models.
        setUp.IsVisible = capable && !downloading && !status.PreparationComplete && (!status.Enabled || status.State == AiReadiness.AwaitingModels);
        // Retry is offered only when AI is on and failed; a disabled, failed AI shows Set up
        // instead.
        retry.IsVisible = capable && status.Enabled && failed;
        cancel.IsVisible = capable && downloading;
        // While a download runs only Cancel is offered, so a setup cannot be turned off halfway.
        turnOff.IsVisible = capable && status.Enabled && !downloading;
    }

    private async void SetUp(object? sender, EventArgs eventArgs)
    {
        // The dialog needs a Window owner; without one nothing happens.
        if (busy || TopLevel.GetTopLevel(this) is not Window owner) return;
        var choice = await new AiSetupDialog { Icon = owner.Icon }.ShowDialog<AiSetupChoice?>(owner);
        // A null choice means the dialog was closed without choosing.
        if (choice is null || cancellationToken.IsCancellationRequested) return;
        // No folder means download through the service.
        if (choice.SourceDirectory is null)
        {
            await RunAsync(() => client.SetUpAiAsync(cancellationToken));
            return;
        }

        // Shown until the import's returned status is rendered; on failure RunAsync hides the bar
        // and shows the error.
        SetState("Importing", "#38BDF8");
        progress.IsVisible = true;
        progress.IsIndeterminate = true;
        await RunAsync(() => client.ImportAiAsync(choice.SourceDirectory, cancellationToken));
    }

    private async void TurnOff(object? sender, EventArgs eventArgs)
    {
        if (busy || TopLevel.GetTopLevel(this) is not Window owner) return;
        if (!await ConfirmationDialog.ShowAsync(owner,
                "Turn off AI?",
                "New media is no longer tagged on this computer until AI is turned on again.",
                "Turn off",
                ConfirmationAction.Ai))
        {
            return;
        }

        await RunAsync(() => client.SetAiEnabledAsync(false, cancellationToken));
    }

    /// <summary>
    /// Runs one AI command with the buttons disabled and shows the status it returns, or its error.
    /// </summary>
    private async Task RunAsync(Func<Task<LocalAiStatus>> command)
    {
        // Ignores a second command while one runs, and any command after shutdown.
        if (busy || cancellationToken.IsCancellationRequested) return;
        busy = true;
        SetActionsEnabled(false);
        // Clears the previous message, including a refresh error; refreshFailed stays set until
        // the next successful refresh.
        message.IsVisible = false;
        try
        {
            Render(await command());
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            progress.IsVisible = false;
            ShowMessage(exception.Message);
        }
        finally
        {
            // Reset in finally so a failed command does not leave the buttons disabled or
            // refreshes blocked.
            busy = false;
            SetActionsEnabled(true);
        }
    }

    private void SetActionsEnabled(bool enabled) =>
        turnOn.IsEnabled = setUp.IsEnabled = retry.IsEnabled = cancel.IsEnabled = turnOff.IsEnabled = enabled;

    private void SetState(string label, string color)
    {
        state.Text = label;
        state.Foreground = Brush(color);
    }

    private void ShowMessage(string text)
    {
        message.Text = text;
        message.IsVisible = true;
    }

    private static Button Action(string text, ClientButtonTone tone)
    {
        var button = new Button
        {
            Content = text,
            Width = ClientButtonMetrics.CardActionWidth,
            Padding = ClientButtonMetrics.CardActionPadding,
            CornerRadius = new Avalonia.CornerRadius(10),
            FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsVisible = false
        };
        return ClientButtonInteraction.ApplyFilled(button, tone);
    }

    private static SolidColorBrush Brush(string color) => new(Color.Parse(color));
}
