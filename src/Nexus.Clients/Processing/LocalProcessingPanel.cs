/*
 * Builds a card, hidden at first, that shows the local service's current processing stage, file
 * name and an indeterminate progress bar. RefreshAsync fetches the status with the token given at
 * construction and passes it to Render. Render shows the card only while a stage is reported. The
 * caller decides when and how often to refresh.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Nexus.Clients.LocalControl;
using System.Threading;

namespace Nexus.Clients.Processing;

public sealed class LocalProcessingPanel : Border
{
    private readonly LocalServiceClient client;
    private readonly CancellationToken cancellationToken;
    private readonly TextBlock stage;
    private readonly TextBlock file;
    private readonly ProgressBar progress;

    public LocalProcessingPanel(LocalServiceClient client, CancellationToken cancellationToken)
    {
        this.client = client;
        this.cancellationToken = cancellationToken;
        Background = Brush("#0D1522");
        BorderBrush = Brush("#1E2B3D");
        BorderThickness = new Avalonia.Thickness(1);
        CornerRadius = new Avalonia.CornerRadius(14);
        Padding = new Avalonia.Thickness(18);
        IsVisible = false;

        stage = new TextBlock { FontWeight = FontWeight.SemiBold };
        file = new TextBlock { FontSize = 12, Foreground = Brush("#94A3B8"), TextTrimming = TextTrimming.CharacterEllipsis, IsVisible = false };
        progress = new ProgressBar { Height = 5, IsVisible = false };

        // Three columns: the icon at its own width, the title labels filling the middle, and the
        // stage text sized to its content on the right.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        top.Children.Add(IconBox());
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = "Processing", FontSize = 17, FontWeight = FontWeight.SemiBold });
        labels.Children.Add(new TextBlock { Text = "One media at a time", FontSize = 12, Foreground = Brush("#64748B") });
        Grid.SetColumn(labels, 1);
        top.Children.Add(labels);
        stage.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(stage, 2);
        top.Children.Add(stage);

        Child = new StackPanel
        {
            Spacing = 10,
            Children = { top, file, progress }
        };
    }

    public async Task RefreshAsync()
    {
        // While the token is not cancelled, any failure hides the panel; once cancellation is
        // requested, the exception propagates to the caller.
        try
        {
            Render(await client.GetProcessingStatusAsync(cancellationToken));
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            IsVisible = false;
        }
    }

    private void Render(Nexus.Contracts.LocalControl.LocalProcessingStatus status)
    {
        // A null, empty or whitespace stage means idle and hides the whole panel, so the Idle text
        // and its colour are set but not seen until the card is shown again.
        var active = !string.IsNullOrWhiteSpace(status.Stage);
        IsVisible = active;
        stage.Text = active ? status.Stage : "Idle";
        stage.Foreground = Brush(active ? "#38BDF8" : "#4ADE80");
        file.Text = status.FileName ?? string.Empty;
        // The file line needs both an active stage and a non-blank file name; a null FileName
        // becomes empty text.
        file.IsVisible = active && !string.IsNullOrWhiteSpace(file.Text);
        progress.IsVisible = active;
        progress.IsIndeterminate = active;
    }

    private static Border IconBox()
    {
        return new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new Avalonia.CornerRadius(11),
            Background = Brush("#0C2B3B"),
            Child = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M4 7 L20 7 M4 12 L16 12 M4 17 L12 17"),
                Width = 22,
                Height = 22,
                Stretch = Stretch.Uniform,
                Stroke = Brush("#38BDF8"),
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round
            }
        };
    }

    /// <summary>
    /// Creates a new brush from a hex colour string on each call; Color.Parse throws on a string it
    /// cannot read.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new(Color.Parse(color));
}
