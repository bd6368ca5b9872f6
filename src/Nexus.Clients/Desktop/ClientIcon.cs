using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Nexus.Clients.Desktop;

/// <summary>
/// The Nexus mark drawn in code (no image files ship with the clients): a rounded blue-violet tile
/// with a white node path, and for the tray and window icons a dot in the status colour.
/// </summary>
public static class ClientIcon
{
    private const int IconSize = 64;

    /// <summary>
    /// The tray and window icon for a status: the mark with a green (online), red (offline) or
    /// yellow (setup required) dot in the lower right corner.
    /// </summary>
    public static WindowIcon Create(ClientIconStatus status)
    {
        var color = status switch
        {
            ClientIconStatus.Online => "#4ADE80",
            ClientIconStatus.Offline => "#F87171",
            _ => "#FACC15"
        };
        return new WindowIcon(Render(IconSize, context =>
        {
            DrawMark(context);
            context.DrawEllipse(Brush(color), new Pen(Brush("#050A12"), 1.2), new Point(19, 19), 4.2, 4.2);
        }));
    }

    /// <summary>
    /// The plain mark for the window headers; the caller disposes it.
    /// </summary>
    public static Bitmap CreateBitmap() => Render(IconSize, DrawMark);

    /// <summary>
    /// Draws on a 24 × 24 grid scaled to <paramref name="size" /> pixels.
    /// </summary>
    internal static Bitmap Render(int size, Action<DrawingContext> draw)
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(size, size), new Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
        using (context.PushTransform(Matrix.CreateScale(size / 24.0, size / 24.0)))
        {
            draw(context);
        }

        return bitmap;
    }

    internal static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));

    /// <summary>
    /// The tile at the head of a card: a stroked glyph on a tinted rounded square.
    /// </summary>
    internal static Border CardIcon(string geometry, string background, string stroke) => new()
    {
        Width = 42,
        Height = 42,
        CornerRadius = new CornerRadius(11),
        Background = Brush(background),
        Child = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(geometry),
            Width = 22,
            Height = 22,
            Stretch = Stretch.Uniform,
            Stroke = Brush(stroke),
            StrokeThickness = 2,
            StrokeJoin = PenLineJoin.Round
        }
    };

    private static void DrawMark(DrawingContext context)
    {
        var tile = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#2563EB"), 0), new GradientStop(Color.Parse("#7C3AED"), 1) }
        };
        context.DrawRectangle(tile, null, new RoundedRect(new Rect(1, 1, 22, 22), 6));
        var line = new Pen(Brushes.White, 2.2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        context.DrawGeometry(null, line, Geometry.Parse("M7 17 L7 7 L17 17 L17 7"));
        foreach (var node in new[] { new Point(7, 7), new Point(7, 17), new Point(17, 7), new Point(17, 17) })
        {
            context.DrawEllipse(Brushes.White, null, node, 1.9, 1.9);
        }
    }
}
