using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Nexus.Clients.Desktop;
using Nexus.Clients.LocalControl;
using Nexus.Contracts.SharedFolders;

namespace Nexus.Clients.SharedFolders;

/// <summary>
/// Card listing the folders this machine shares (name, path, approval, access, file count and
/// size), with Add through the window's folder picker and Remove after a confirmation.
/// </summary>
public sealed class SharedFolderPanel : Border
{
    private readonly Window owner;
    private readonly LocalServiceClient client;
    private readonly CancellationToken cancellationToken;
    private readonly StackPanel rows = new() { Spacing = 8 };
    private readonly TextBlock summary = new() { FontSize = 12, Foreground = Brush("#64748B") };
    private readonly TextBlock message = new() { FontSize = 12, Foreground = Brush("#FCA5A5"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly Button add;
    /// <summary>
    /// The last rendered list, compared element by element with each new one.
    /// </summary>
    private IReadOnlyList<LocalSharedFolder>? shown;
    /// <summary>
    /// Shared by Add and Remove, so only one of them runs at a time.
    /// </summary>
    private bool busy;
    private bool refreshFailed;

    public SharedFolderPanel(Window owner, LocalServiceClient client, CancellationToken cancellationToken)
    {
        this.owner = owner;
        this.client = client;
        this.cancellationToken = cancellationToken;
        Background = Brush("#0D1522");
        BorderBrush = Brush("#1E2B3D");
        BorderThickness = new Avalonia.Thickness(1);
        CornerRadius = new Avalonia.CornerRadius(14);
        Padding = new Avalonia.Thickness(18);

        add = new Button
        {
            Content = "Add folder",
            Width = ClientButtonMetrics.CardActionWidth,
            Padding = ClientButtonMetrics.CardActionPadding,
            CornerRadius = new Avalonia.CornerRadius(10),
            FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        ClientButtonInteraction.ApplyFilled(add, ClientButtonTone.Cyan);
        add.Click += AddFolder;

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        top.Children.Add(ClientIcon.CardIcon("M3 6 L9 6 L11 8 L21 8 L21 19 L3 19 Z", "#0C2B3B", "#38BDF8"));
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = "Shared Folders", FontSize = 17, FontWeight = FontWeight.SemiBold });
        labels.Children.Add(summary);
        Grid.SetColumn(labels, 1);
        top.Children.Add(labels);
        Grid.SetColumn(add, 2);
        top.Children.Add(add);

        // Stays until the first refresh succeeds.
        summary.Text = "Loading";
        Child = new StackPanel { Spacing = 12, Children = { top, message, rows } };
    }

    /// <summary>
    /// Rows are rebuilt only when the list changed, so a refresh every few seconds does not reset
    /// a button under the pointer. A failure other than cancellation is shown in the card.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            var folders = await client.GetSharedFoldersAsync(cancellationToken);
            // The first load always renders. After that, rows change only when the list differs.
            if (shown is null || !shown.SequenceEqual(folders))
            {
                Render(folders);
            }
            // A refresh error clears once the list loads again; an Add or Remove error stays until
            // the next action.
            if (refreshFailed) message.IsVisible = refreshFailed = false;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            ShowMessage(exception.Message);
            refreshFailed = true;
        }
    }

    private void Render(IReadOnlyList<LocalSharedFolder> folders)
    {
        shown = folders;
        // Singular for exactly one folder; otherwise the count uses the current culture's digit
        // grouping.
        summary.Text = folders.Count == 1 ? "1 folder" : $"{folders.Count:N0} folders";
        rows.Children.Clear();
        // An empty list shows a hint instead of rows.
        if (folders.Count == 0)
        {
            rows.Children.Add(new TextBlock { Text = "No folders shared yet. Add one to start cataloguing it.", FontSize = 12, Foreground = Brush("#94A3B8") });
            return;
        }

        foreach (var folder in folders)
        {
            rows.Children.Add(Row(folder));
        }
    }

    private Border Row(LocalSharedFolder folder)
    {
        var remove = new Button
        {
            Content = "Remove",
            Padding = new Avalonia.Thickness(12, 6),
            CornerRadius = new Avalonia.CornerRadius(8),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        ClientButtonInteraction.ApplyFilled(remove, ClientButtonTone.Danger);
        // Each button captures its own row's folder.
        remove.Click += async (_, _) => await RemoveFolderAsync(folder);

        // Any other approval state reads as waiting.
        var (approval, approvalColor) = folder.ApprovalState switch
        {
            SharedFolderApprovalState.Approved => ("Approved", "#4ADE80"),
            SharedFolderApprovalState.Rejected => ("Rejected", "#F87171"),
            SharedFolderApprovalState.Removed => ("Removed", "#F87171"),
            _ => ("Waiting for approval", "#FACC15")
        };
        var (access, accessColor) = folder.AccessState switch
        {
            SharedFolderAccessState.Ok => ("Accessible", "#4ADE80"),
            SharedFolderAccessState.Missing => ("Missing", "#F87171"),
            SharedFolderAccessState.Denied => ("Access denied", "#F87171"),
            _ => ("Not checked", "#94A3B8")
        };
        // A null file count means not scanned yet. A missing total size shows as 0 B.
        var counts = folder.FileCount is null
            ? "Not scanned"
            : $"{folder.FileCount:N0} files · {FormatSize(folder.TotalSizeBytes ?? 0)}";

        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        badges.Children.Add(new TextBlock { Text = approval, FontSize = 11, Foreground = Brush(approvalColor) });
        badges.Children.Add(new TextBlock { Text = access, FontSize = 11, Foreground = Brush(accessColor) });
        badges.Children.Add(new TextBlock { Text = counts, FontSize = 11, Foreground = Brush("#94A3B8") });

        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(new TextBlock { Text = folder.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = folder.Path, FontSize = 12, Foreground = Brush("#94A3B8"), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(badges);
        // The path text is trimmed, so the tooltip carries it in full.
        ToolTip.SetTip(text, folder.Path);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(text);
        Grid.SetColumn(remove, 1);
        grid.Children.Add(remove);
        return new Border
        {
            Padding = new Avalonia.Thickness(12, 10),
            CornerRadius = new Avalonia.CornerRadius(10),
            Background = Brush("#111B29"),
            BorderBrush = Brush("#1E2B3D"),
            BorderThickness = new Avalonia.Thickness(1),
            Child = grid
        };
    }

    private async void AddFolder(object? sender, EventArgs eventArgs)
    {
        if (busy || cancellationToken.IsCancellationRequested) return;
        busy = true;
        add.IsEnabled = false;
        message.IsVisible = false;
        try
        {
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Select a folder to share", AllowMultiple = false });
            // A cancelled picker returns no folders. The finally block still resets busy and the
            // button.
            if (folders.Count == 0) return;
            var path = folders[0].TryGetLocalPath();
            // Storage items without a local path are refused, because the service needs a path on
            // this computer.
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Choose a folder on this computer that the Nexus service can read.");
            await client.AddSharedFolderAsync(path, cancellationToken);
            // RefreshAsync catches its own errors, so a failed reload after a successful add shows
            // as a refresh error.
            await RefreshAsync();
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            ShowMessage(exception.Message);
        }
        finally
        {
            busy = false;
            add.IsEnabled = true;
        }
    }

    private async Task RemoveFolderAsync(LocalSharedFolder folder)
    {
        // Checked again after the dialog, since the window may close while it is open.
        if (busy || cancellationToken.IsCancellationRequested) return;
        if (!await ConfirmationDialog.ShowAsync(owner,
                "Remove shared folder?",
                $"Stop sharing {folder.Name}? The files on disk are kept.",
                "Remove",
                ConfirmationAction.Remove)
            || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        busy = true;
        message.IsVisible = false;
        try
        {
            // Removal goes by Id; the captured name is used only for the prompt.
            await client.RemoveSharedFolderAsync(folder.Id, cancellationToken);
            await RefreshAsync();
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            ShowMessage(exception.Message);
        }
        finally
        {
            busy = false;
        }
    }

    private void ShowMessage(string text)
    {
        message.Text = text;
        message.IsVisible = true;
    }

    /// <summary>
    /// Bytes in binary units with one decimal from KB up, e.g. 1536 gives "1.5 KB".
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // The value is divided by 1024 until it drops below 1024 or reaches TB. 1048576 gives "1.0
        // MB", and anything past that stays in TB, e.g. 2^50 gives "1024.0 TB".
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Below 1024 the exact byte count is shown, e.g. "512 B". Larger sizes get one decimal in
        // the current culture.
        return unit == 0 ? $"{bytes:N0} B" : $"{value:0.0} {units[unit]}";
    }

    private static SolidColorBrush Brush(string color) => new(Color.Parse(color));
}
