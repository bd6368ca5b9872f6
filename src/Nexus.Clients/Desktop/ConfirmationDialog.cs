/*
 * Builds a borderless, dark, fixed-size window that either asks the user to confirm an action or
 * shows a message with a single close button, with an icon and colours chosen by the kind of
 * action. The private constructor lays out an icon badge beside the title and message text, above
 * a centred row of buttons. Clicking a button closes the window with true or false. ShowAsync and
 * ShowInfoAsync open it as a dialog over an owner window and hand back that result as a task,
 * while ShowInfo opens it on its own without waiting. VisualFor, VectorIcon and Brush turn path
 * and colour strings into the badge.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Nexus.Clients.Desktop;

public sealed class ConfirmationDialog : Window
{
  private ConfirmationDialog(string title, string message, string confirmText, ConfirmationAction action, bool showCancel)
  {
    // Resolved first because the badge built below needs its geometry, stroke colour and fill.
    var visual = VisualFor(action);
    Title = title;
    Width = 430;
    Height = 190;
    CanResize = false;
    ShowInTaskbar = false;
    // With no system frame and a transparent window background, the visible edge of the dialog is
    // the root border's rounded 14-pixel corners.
    WindowDecorations = WindowDecorations.None;
    TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    Background = Brushes.Transparent;
    Foreground = Brush("#E8EEF8");
    FontFamily = new FontFamily("Segoe UI");
    RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    // In confirm mode the label is always "Yes" and confirmText is ignored; only the single-button
    // info mode shows confirmText.
    var confirm = new Button
    {
      Content = showCancel ? "Yes" : confirmText,
      Width = 112,
      MinHeight = 42,
      Padding = new Avalonia.Thickness(14, 9),
      CornerRadius = new Avalonia.CornerRadius(9),
      BorderThickness = new Avalonia.Thickness(1),
      FontWeight = Avalonia.Media.FontWeight.SemiBold,
      HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
      VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
    };
    var cancel = new Button
    {
      Content = "No",
      Width = 112,
      MinHeight = 42,
      Padding = new Avalonia.Thickness(14, 9),
      CornerRadius = new Avalonia.CornerRadius(9),
      BorderThickness = new Avalonia.Thickness(1),
      HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
      VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
    };
    ClientButtonInteraction.ApplyFilled(confirm, ClientButtonTone.Purple);
    ClientButtonInteraction.ApplyFilled(cancel, ClientButtonTone.Ice);
    // Close(true) or Close(false) becomes the result of the ShowDialog<bool> task returned by
    // ShowAsync and ShowInfoAsync.
    confirm.Click += (_, _) => Close(true);
    cancel.Click += (_, _) => Close(false);
    var iconBadge = new Border
    {
      Width = 44,
      Height = 44,
      CornerRadius = new Avalonia.CornerRadius(12),
      VerticalAlignment = VerticalAlignment.Top,
      HorizontalAlignment = HorizontalAlignment.Left,
      Background = Brush(visual.Background),
      BorderBrush = Brush(visual.Color),
      BorderThickness = new Avalonia.Thickness(1),
      Child = VectorIcon(visual.Geometry, visual.Color, 23, 2.1)
    };
    var texts = new StackPanel
    {
      Spacing = 6,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      Children =
      {
        new TextBlock
        {
          Text = title,
          FontSize = 19,
          FontWeight = Avalonia.Media.FontWeight.SemiBold,
          HorizontalAlignment = HorizontalAlignment.Left,
          TextAlignment = Avalonia.Media.TextAlignment.Left
        },
        new TextBlock
        {
          Text = message,
          FontSize = 13,
          Foreground = Brush("#94A3B8"),
          TextWrapping = Avalonia.Media.TextWrapping.Wrap,
          HorizontalAlignment = HorizontalAlignment.Left,
          TextAlignment = Avalonia.Media.TextAlignment.Left
        }
      }
    };
    var content = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,*"),
      ColumnSpacing = 14,
      VerticalAlignment = VerticalAlignment.Top,
      Children =
      {
        iconBadge,
        texts
      }
    };
    // The badge stays in the default column 0, which is Auto and so sized to its 44 pixels, while
    // the text fills the remaining star column.
    texts.SetValue(Grid.ColumnProperty, 1);

    // Two Auto rows: content sits in row 0, and Actions places the button row in row 1 itself.
    var root = new Border
    {
      Padding = new Avalonia.Thickness(20),
      CornerRadius = new Avalonia.CornerRadius(14),
      Background = Brush("#0D1522"),
      BorderBrush = Brush("#1E2B3D"),
      BorderThickness = new Avalonia.Thickness(1),
      Child = new Grid
      {
        RowDefinitions = new RowDefinitions("Auto,Auto"),
        RowSpacing = 18,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
          content,
          Actions(showCancel ? cancel : null, confirm)
        }
      }
    };
    Content = root;
  }

  public static Task<bool> ShowAsync(Window owner, string title, string message, string confirmText, ConfirmationAction action = ConfirmationAction.General)
  {
    // The dialog takes the owner's icon so both windows show the same one.
    var dialog = new ConfirmationDialog(title, message, confirmText, action, showCancel: true) { Icon = owner.Icon };
    return dialog.ShowDialog<bool>(owner);
  }

  public static Task<bool> ShowInfoAsync(Window owner, string title, string message, string closeText)
  {
    var dialog = new ConfirmationDialog(title, message, closeText, ConfirmationAction.About, showCancel: false) { Icon = owner.Icon };
    return dialog.ShowDialog<bool>(owner);
  }

  /// <summary>
  /// Without an owner there is nothing to centre on, so CenterScreen replaces the constructor's
  /// CenterOwner. Show returns at once, so the value passed to Close is never observed.
  /// </summary>
  public static void ShowInfo(Avalonia.Controls.WindowIcon icon, string title, string message, string closeText)
  {
    var dialog = new ConfirmationDialog(title, message, closeText, ConfirmationAction.About, showCancel: false)
    {
      Icon = icon,
      WindowStartupLocation = WindowStartupLocation.CenterScreen
    };
    dialog.Show();
    // Activate brings the new, ownerless window to the front and gives it focus.
    dialog.Activate();
  }

  /// <summary>
  /// A null cancel yields a row with only the confirm button; otherwise cancel is added first, so
  /// "No" sits left of "Yes".
  /// </summary>
  private static StackPanel Actions(Button? cancel, Button confirm)
  {
    var actions = new StackPanel
    {
      Orientation = Avalonia.Layout.Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Center,
      Spacing = 28
    };
    if (cancel is not null)
    {
      actions.Children.Add(cancel);
    }

    actions.Children.Add(confirm);
    // Set as an attached property here so the caller's grid puts the buttons below the content
    // without further work.
    actions.SetValue(Grid.RowProperty, 1);
    return actions;
  }

  /// <summary>
  /// The path is laid out in a fixed 24 by 24 box with Stretch.None, and the Viewbox scales that
  /// whole box uniformly to size. With size 23 the factor is 23/24, so a 2.1 stroke draws at about
  /// 2.01.
  /// </summary>
  private static Viewbox VectorIcon(string geometry, string color, double size, double strokeThickness)
  {
    var viewbox = new Viewbox
    {
      Width = size,
      Height = size,
      Stretch = Stretch.Uniform,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };

    var path = new Path
    {
      Data = Geometry.Parse(geometry),
      Width = 24,
      Height = 24,
      Stretch = Stretch.None,
      Stroke = Brush(color),
      StrokeThickness = strokeThickness,
      StrokeLineCap = Avalonia.Media.PenLineCap.Round,
      StrokeJoin = Avalonia.Media.PenLineJoin.Round
    };
    viewbox.Child = path;

    return viewbox;
  }

  /// <summary>
  /// Each named action maps to its own path data, stroke colour and badge fill. Any other value,
  /// including General, falls through to the default entry.
  /// </summary>
  private static ConfirmationVisual VisualFor(ConfirmationAction action)
  {
    return action switch
    {
      ConfirmationAction.Pair => new ConfirmationVisual("M9 17 L7 17 A5 5 0 0 1 7 7 L10 7 M15 7 L17 7 A5 5 0 0 1 17 17 L14 17 M8 12 L16 12", "#A78BFA", "#211A3A"),
      ConfirmationAction.Restart => new ConfirmationVisual("M19 8 A8 8 0 1 0 19 16 M19 8 L19 3 M19 8 L14 8", "#FB923C", "#321D0D"),
      ConfirmationAction.Ai => new ConfirmationVisual("M12 3 L14 9 L20 12 L14 15 L12 21 L10 15 L4 12 L10 9 Z", "#A78BFA", "#211A3A"),
      ConfirmationAction.Remove => new ConfirmationVisual("M5 7 L19 7 M9 7 L9 4 L15 4 L15 7 M8 10 L9 19 L15 19 L16 10", "#F87171", "#3A151B"),
      ConfirmationAction.Setup => new ConfirmationVisual("M4 4 L20 4 L20 20 L4 20 Z M8 12 L11 15 L17 8", "#4ADE80", "#123322"),
      ConfirmationAction.About => new ConfirmationVisual("M12 4 A8 8 0 1 1 12 20 A8 8 0 1 1 12 4 M12 11 L12 17 M12 8 L12.1 8", "#818CF8", "#211A3A"),
      _ => new ConfirmationVisual("M12 4 A8 8 0 1 1 12 20 A8 8 0 1 1 12 4 M12 9 L12 13 M12 16 L12.1 16", "#A78BFA", "#211A3A")
    };
  }

  /// <summary>
  /// Color.Parse throws on a malformed string instead of falling back to a default colour.
  /// </summary>
  private static SolidColorBrush Brush(string color) => new(Avalonia.Media.Color.Parse(color));

  /// <summary>
  /// Geometry is path markup for VectorIcon, Color is the stroke and badge border, and Background
  /// is the badge fill.
  /// </summary>
  private sealed record ConfirmationVisual(string Geometry, string Color, string Background);
}
