/*
 * Builds a modal dialog that lets the user either import models from a folder on this computer or
 * download them, and closes with an AiSetupChoice. Import carries the chosen folder path, Download
 * carries null, and Cancel closes with no result at all. The Import button stays disabled until
 * Browse has produced a local path, and any picker failure is shown in a hidden error line under
 * the folder box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Nexus.Clients.Desktop;

namespace Nexus.Clients.Ai;

internal sealed class AiSetupDialog : Window {
    public AiSetupDialog() {
        Title = "Set up AI";
        Width = 540;
        // The width is fixed but the height follows the content, so the window grows when the
        // wrapping error text becomes visible.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("#0D1522");
        Foreground = Brush("#E8EEF8");
        RequestedThemeVariant = ThemeVariant.Dark;

        // The box is read-only, so its text can only come from the picker, which is what makes
        // enabling Import there enough.
        var folder = new TextBox {
            PlaceholderText = "Select an existing ai-models folder", IsReadOnly = true,
            MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center
        };
        // Starts empty and hidden; each failed browse overwrites the text and shows it again.
        var error = Copy(string.Empty);
        error.Foreground = Brush("#FCA5A5");
        error.IsVisible = false;

        var browse = Action("Browse", ClientButtonTone.Ice);
        var import = Action("Import models", ClientButtonTone.Purple);
        import.IsEnabled = false;
        browse.Click += async (_, _) => {
            // Disabled so a second picker cannot open while one is pending; the finally block
            // re-enables it on success, cancel or error.
            browse.IsEnabled = false;
            error.IsVisible = false;
            try {
                var folders = await StorageProvider.OpenFolderPickerAsync(
                    new FolderPickerOpenOptions { Title = "Select Nexus AI models", AllowMultiple = false });
                // An empty result means the picker was dismissed: the previous path and Import
                // state are kept, and the finally block still runs.
                if (folders.Count == 0) return;
                var path = folders[0].TryGetLocalPath();
                // TryGetLocalPath gives null for items that are not local files, and throwing
                // sends this message through the catch into the error line.
                if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Choose a folder on this computer that the Nexus service can read.");
                folder.Text = path;
                ToolTip.SetTip(folder, path);
                import.IsEnabled = true;
            } catch (Exception exception) {
                error.Text = exception.Message;
                error.IsVisible = true;
            } finally {
                browse.IsEnabled = true;
            }
        };
        import.Click += (_, _) => Close(new AiSetupChoice(folder.Text));

        var download = Action("Download models", ClientButtonTone.Purple);
        // A null path is what separates a download choice from an import choice.
        download.Click += (_, _) => Close(new AiSetupChoice(null));
        var cancel = Action("Cancel", ClientButtonTone.Ice);
        cancel.Click += (_, _) => Close();

        // The star column gives the folder box all remaining width, while Browse takes only what
        // it needs.
        var selection = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        selection.Children.Add(folder);
        Grid.SetColumn(browse, 1);
        selection.Children.Add(browse);
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = "Choose how to set up AI", FontSize = 21, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        panel.Children.Add(Copy("Reuse compatible Nexus models already on this computer, or download the required files."));
        panel.Children.Add(Card("Import existing models", selection, error, import));
        panel.Children.Add(Card("Download models", Copy("Download only missing or incompatible files. Models already prepared by Nexus are reused."), download));
        panel.Children.Add(cancel);
        Content = panel;
    }

    /// <summary>
    /// Controls are stacked under the title in the order they are passed.
    /// </summary>
    private static Border Card(string title, params Control[] controls) {
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        foreach (var control in controls) body.Children.Add(control);
        return new Border {
            Padding = new Thickness(14), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1), BorderBrush = Brush("#34445E"),
            Background = Brush("#141F30"), Child = body
        };
    }
    private static TextBlock Copy(string text) => new() {
        Text = text, FontSize = 12, Foreground = Brush("#A8B5C9"), TextWrapping = Avalonia.Media.TextWrapping.Wrap
    };
    /// <summary>
    /// Filled tone styling is applied after the shared size, padding and stretch settings.
    /// </summary>
    private static Button Action(string text, ClientButtonTone tone) {
        var button = new Button { Content = text, MinHeight = 38, Padding = new Thickness(14, 8), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        ClientButtonInteraction.ApplyFilled(button, tone);
        return button;
    }
    /// <summary>
    /// Color.Parse throws on a malformed string; every caller here passes a fixed hex literal.
    /// </summary>
    private static Avalonia.Media.SolidColorBrush Brush(string color) => new(Avalonia.Media.Color.Parse(color));
}
