using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Nexus.Clients.Desktop;

/// <summary>
/// The small bitmaps beside the tray menu items, stroked in the colours the windows use for the
/// same meanings.
/// </summary>
public sealed class ClientMenuIcons : IDisposable
{
    /// <summary>
    /// Bitmap width and height in pixels.
    /// </summary>
    private const int MenuIconSize = 32;
    /// <summary>
    /// Every bitmap created here, so Dispose releases them all together.
    /// </summary>
    private readonly List<Bitmap> all = [];

    public ClientMenuIcons()
    {
        Online = Icon("M6 12 L10 16 L18 8", "#4ADE80");
        Offline = Icon("M7 7 L17 17 M17 7 L7 17", "#F87171");
        NotConfigured = Icon("M12 3 L12 13 M12 18 L12 19", "#FACC15");
        // One spark shape in four colours for the AI states; only the colour tells them apart.
        AiIdle = Icon(Spark, "#94A3B8");
        AiBusy = Icon(Spark, "#38BDF8");
        AiActive = Icon(Spark, "#A78BFA");
        AiError = Icon(Spark, "#F87171");
        Admin = Icon("M3 4 L21 4 L21 20 L3 20 Z M3 8 L21 8 M7 6 L7.1 6 M10 6 L10.1 6", "#60A5FA");
        Folders = Icon("M3 6 L9 6 L11 8 L21 8 L21 19 L3 19 Z", "#38BDF8");
        Restart = Icon("M19 8 A8 8 0 1 0 19 16 M19 8 L19 3 M19 8 L14 8", "#FB923C");
        About = Icon("M12 4 A8 8 0 1 1 12 20 A8 8 0 1 1 12 4 M12 11 L12 17 M12 8 L12.1 8", "#818CF8");
        Exit = Icon("M10 5 L5 5 L5 19 L10 19 M14 8 L18 12 L14 16 M8 12 L18 12", "#CBD5E1");
    }

    private const string Spark = "M12 3 L14 9 L20 12 L14 15 L12 21 L10 15 L4 12 L10 9 Z";

    public Bitmap Online { get; }
    public Bitmap Offline { get; }
    public Bitmap NotConfigured { get; }
    public Bitmap AiIdle { get; }
    public Bitmap AiBusy { get; }
    public Bitmap AiActive { get; }
    public Bitmap AiError { get; }
    public Bitmap Admin { get; }
    public Bitmap Folders { get; }
    public Bitmap Restart { get; }
    public Bitmap About { get; }
    public Bitmap Exit { get; }

    private Bitmap Icon(string geometry, string color)
    {
        // Strokes are 2 px wide with round caps and joins; shapes are outlined, never filled.
        var pen = new Pen(ClientIcon.Brush(color), 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        var bitmap = ClientIcon.Render(MenuIconSize, context => context.DrawGeometry(null, pen, Geometry.Parse(geometry)));
        all.Add(bitmap);
        return bitmap;
    }

    /// <summary>
    /// The icon properties must not be used after this.
    /// </summary>
    public void Dispose()
    {
        foreach (var bitmap in all)
        {
            bitmap.Dispose();
        }
    }
}
