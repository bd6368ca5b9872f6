using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

namespace Nexus.Clients.Desktop;

/// <summary>
/// Gives card buttons their hover, press and disabled looks. The Fluent theme swaps its own
/// background, border and text brushes into the button template on hover and press, which would
/// hide the colours the windows set; these styles keep the button's own brushes and only tint the
/// border with the tone's highlight.
/// </summary>
public static class ClientButtonInteraction
{
    /// <summary>
    /// Keeps the brushes the caller already set on the button and adds the tone's hover border.
    /// Returns the same button so it can wrap an initializer.
    /// </summary>
    public static Button Apply(Button button, ClientButtonTone tone)
    {
        var palette = PaletteFor(tone);
        var background = button.Background ?? palette.Fill;
        var foreground = button.Foreground ?? palette.Text;
        var border = button.BorderBrush ?? palette.Border;
        button.Cursor = new Cursor(StandardCursorType.Hand);
        button.Styles.Add(Presenter(":pointerover", background, foreground, palette.Highlight));
        button.Styles.Add(Presenter(":pressed", background, foreground, palette.Highlight));
        button.Styles.Add(Presenter(":disabled", background, foreground, border));
        // Pressing dims the whole button a little; a disabled button is dimmed further instead of
        // turning the theme's grey.
        button.Styles.Add(new Style(selector => selector.OfType<Button>().Class(":pressed"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.85) }
        });
        button.Styles.Add(new Style(selector => selector.OfType<Button>().Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.5) }
        });
        return button;
    }

    /// <summary>
    /// Fills the button with the tone's own colours, then applies the same interaction as
    /// <see cref="Apply" />.
    /// </summary>
    public static Button ApplyFilled(Button button, ClientButtonTone tone)
    {
        var palette = PaletteFor(tone);
        button.Background = palette.Fill;
        button.Foreground = palette.Text;
        button.BorderBrush = palette.Border;
        return Apply(button, tone);
    }

    private static Style Presenter(string pseudoClass, IBrush background, IBrush foreground, IBrush border) =>
        new(selector => selector.OfType<Button>().Class(pseudoClass).Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, background),
                new Setter(ContentPresenter.ForegroundProperty, foreground),
                new Setter(ContentPresenter.BorderBrushProperty, border)
            }
        };

    private static TonePalette PaletteFor(ClientButtonTone tone) => tone switch
    {
        ClientButtonTone.Accent => new("#2563EB", "#60A5FA", "#FFFFFF", "#93C5FD"),
        ClientButtonTone.Cyan => new("#0E7490", "#22D3EE", "#FFFFFF", "#67E8F9"),
        ClientButtonTone.Purple => new("#6D28D9", "#A78BFA", "#FFFFFF", "#C4B5FD"),
        ClientButtonTone.Ice => new("#1E293B", "#334155", "#E2E8F0", "#64748B"),
        ClientButtonTone.Warning => new("#352B0B", "#6B5616", "#FACC15", "#FACC15"),
        ClientButtonTone.Danger => new("#3F161D", "#9F3041", "#FEE2E2", "#F87171"),
        ClientButtonTone.Success => new("#123322", "#166534", "#4ADE80", "#4ADE80"),
        _ => new("#182332", "#2B3A50", "#CBD5E1", "#475569")
    };

    private sealed record TonePalette(IBrush Fill, IBrush Border, IBrush Text, IBrush Highlight)
    {
        public TonePalette(string fill, string border, string text, string highlight)
            : this(Brush(fill), Brush(border), Brush(text), Brush(highlight))
        {
        }

        private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
    }
}
