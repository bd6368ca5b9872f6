/*
 * Runs the Avalonia desktop windows headless through one HeadlessUnitTestSession. The session is
 * started once in a static field and is also used by LocalControlTests. Each test runs its body on
 * the session's UI thread through Session.Dispatch. The windows are given settings that point at
 * port 1 with a token file that does not exist, and the tests read the windows' state by searching
 * the logical tree for TextBlocks and Buttons. UntilAsync polls every 50 ms and fails the test
 * after 20 seconds.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Nexus.Clients.Desktop;
using Nexus.Clients.LocalControl;
using Nexus.Coordinator.Client;
using Nexus.Worker.Client;

namespace Nexus.Tests.Clients;

/// <summary>
/// Both windows started headless (Avalonia.Headless with Skia, one session for the class) against an
/// address where no service answers, and the button tones they are styled with.
/// </summary>
public sealed class ClientWindowTests
{
    internal static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(ClientWindowTests));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApplication>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [Fact]
    public Task TheCoordinatorWindowStartsAndShowsTheServiceOffline() => Session.Dispatch(async () =>
    {
        var window = new CoordinatorWindow(Unreachable());
        window.Show();
        // Nothing answers at port 1, so the status refresh fails and some TextBlock in the window
        // must come to read "Offline".
        await UntilAsync(() => Texts(window).Contains("Offline"));
        // Offline keeps Restart reachable and the admin panel closed.
        Assert.True(ButtonLabelled(window, "Restart Nexus").IsVisible);
        Assert.False(ButtonLabelled(window, "Open Admin Panel").IsEnabled);
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ClosingTheCoordinatorWindowWhileItWaitsOnTheServiceRaisesNothing() => Session.Dispatch(async () =>
    {
        // A listener that takes the status request and never answers keeps the first refresh waiting.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var settings = Unreachable() with { Address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}" };
        // Unlike the settings from Unreachable, this token file exists and holds a value.
        Directory.CreateDirectory(Path.GetDirectoryName(settings.TokenPath)!);
        await File.WriteAllTextAsync(settings.TokenPath, "token");
        Exception? escaped = null;
        // Any exception that reaches the UI dispatcher is recorded and marked handled, so it fails
        // the assertion below instead of ending the session.
        void Record(object? sender, DispatcherUnhandledExceptionEventArgs args) { escaped = args.Exception; args.Handled = true; }
        Dispatcher.UIThread.UnhandledException += Record;
        var window = new CoordinatorWindow(settings);
        window.Show();
        // AcceptTcpClientAsync returns once the window has connected. The connection is held open
        // without a reply while the window closes and for 500 ms afterwards, so an exception from
        // the abandoned request has time to surface.
        using (await listener.AcceptTcpClientAsync())
        {
            window.Close();
            await Task.Delay(500);
        }
        Dispatcher.UIThread.UnhandledException -= Record;
        listener.Stop();
        Assert.Null(escaped);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task TheWorkerWindowStartsAndRefusesABadAddressWithItsOwnMessage() => Session.Dispatch(async () =>
    {
        var window = new WorkerWindow(Unreachable());
        window.Show();
        await UntilAsync(() => Texts(window).Contains("Offline"));
        var boxes = window.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes.Single(box => box.PlaceholderText == "192.168.1.10 or https://nexus.example.com").Text = "ftp://nexus";
        boxes.Single(box => box.PlaceholderText == "Pair code").Text = "AAAA-BBBB";
        // The Click event is raised on the button directly, and the test then waits for the
        // window's own validation message.
        ButtonLabelled(window, "Pair Worker").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => Texts(window).Contains("Enter the coordinator as an IP address, host name or https:// address."));
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ButtonTonesKeepTheirColoursWhenHovered() => Session.Dispatch(() =>
    {
        var filled = ClientButtonInteraction.ApplyFilled(new Button(), ClientButtonTone.Danger);
        // ApplyFilled with the Danger tone sets these fixed background and foreground colours.
        Assert.Equal(Color.Parse("#3F161D"), ((ISolidColorBrush)filled.Background!).Color);
        Assert.Equal(Color.Parse("#FEE2E2"), ((ISolidColorBrush)filled.Foreground!).Color);

        // A button with its own background keeps it on hover instead of the theme's, and takes the
        // tone's highlight as its border.
        var own = new SolidColorBrush(Color.Parse("#2563EB"));
        var button = ClientButtonInteraction.Apply(new Button { Background = own }, ClientButtonTone.Warning);
        // Collects every setter from the button's own styles whose selector text contains
        // ":pointerover", paired with that selector text.
        var hover = button.Styles.OfType<Style>().SelectMany(style => style.Setters.OfType<Setter>()
            .Select(setter => (style.Selector!.ToString(), setter))).Where(item => item.Item1.Contains(":pointerover")).ToList();
        // Assert.Same requires the very brush instance the button was given, not just an equal
        // colour.
        Assert.Same(own, hover.Single(item => item.setter.Property == ContentPresenter.BackgroundProperty).setter.Value);
        Assert.Equal(Color.Parse("#FACC15"), ((ISolidColorBrush)hover.Single(item => item.setter.Property == ContentPresenter.BorderBrushProperty).setter.Value!).Color);
    }, CancellationToken.None);

    internal static LocalControlSettings Unreachable()
    {
        var root = Path.Combine(Path.GetTempPath(), "nexus-clients-window-" + Guid.NewGuid().ToString("N"));
        // Port 1 gets no answer here, and the token and settings paths point into a temporary
        // folder that is never created.
        return new LocalControlSettings("http://127.0.0.1:1", Path.Combine(root, "missing.token"), Path.Combine(root, "client-settings.json"));
    }

    internal static List<string?> Texts(Window window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();

    private static Button ButtonLabelled(Window window, string label) =>
        window.GetLogicalDescendants().OfType<Button>().Single(button =>
            button.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == label));

    internal static async Task UntilAsync(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            // Fails with this message once 20 seconds have passed without the condition holding.
            Assert.True(DateTime.UtcNow < until, "The window did not reach the expected state.");
            await Task.Delay(50);
        }
    }

    public sealed class TestApplication : Application
    {
        /// <summary>
        /// The Fluent theme is added so the controls have templates and styles under the headless
        /// platform.
        /// </summary>
        public override void Initialize() => Styles.Add(new FluentTheme());
    }
}
