/*
 * Tests the desktop clients' local-control code against the built worker service, which is
 * registered, started, restarted and stopped through the sc command found first on PATH. The
 * constructor puts the repository's stubs folder on the test process's PATH once and points
 * NEXUS_SC_DIR at a folder under this instance's root. The first test follows the service from
 * start to restart and checks the token change and the client's refusal message. The others check
 * the states that sc reports and the tray menu against a service that does not answer. Dispose
 * deletes the root folder.
 */
using System.Diagnostics;
using Nexus.Clients.Desktop;
using Nexus.Clients.LocalControl;
using Nexus.Contracts.LocalControl;

namespace Nexus.Tests.Clients;

/// <summary>
/// The desktop clients' local-control rules against the built worker service, started and
/// restarted through LocalServiceControl and the service-manager stand-in (stubs/sc).
/// </summary>
public sealed class LocalControlTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "nexus-clients-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A port from 56310 to 56349 for the worker's local control.
    /// </summary>
    private readonly int port = 56310 + Random.Shared.Next(0, 40);

    public LocalControlTests()
    {
        Directory.CreateDirectory(root);
        var stubs = Path.Combine(RepositoryRoot(), "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // PATH is changed for the whole test process and stays changed across instances, so stubs
        // is prepended only when it is not already there.
        if (!path.Split(Path.PathSeparator).Contains(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        // Each test instance gets its own folder under its root for NEXUS_SC_DIR.
        Environment.SetEnvironmentVariable("NEXUS_SC_DIR", Path.Combine(root, "sc"));
    }

    [Fact]
    public async Task RestartNexusStopsAndStartsTheServiceAndTheClientSeesItComeBack()
    {
        var token = Path.Combine(root, "worker.token");
        var service = Path.Combine(AppContext.BaseDirectory, "Nexus.Worker.Service.dll");
        // The registered command sets the working directory with env -C, sets LOCALAPPDATA to this
        // root, and passes the data root, token path and port, so the service's files stay under
        // root.
        Sc("create", "Nexus.Worker.Service", "binPath=",
            $"env -C '{AppContext.BaseDirectory}' LOCALAPPDATA='{root}' dotnet '{service}' --Nexus:Worker:DataRoot='{root}/data' " +
            $"--Nexus:Worker:LocalControlTokenPath='{token}' --Nexus:Worker:LocalControlPort={port}");
        var settings = new LocalControlSettings($"http://127.0.0.1:{port}", token, Path.Combine(root, "client-settings.json"));
        using var client = new LocalServiceClient(settings);
        try
        {
            await LocalServiceControl.EnsureRunningAsync(LocalServiceRole.Worker, CancellationToken.None);
            // UntilUpAsync keeps asking for the status until the service answers. A fresh data
            // root means the worker still needs setup.
            var status = await UntilUpAsync(client);
            Assert.Equal(LocalServiceRole.Worker, status.Role);
            Assert.True(status.SetupRequired);
            await ClientWindowTests.Session.Dispatch(async () =>
            {
                // forceShow: false is passed to the tray, and the first menu item is its state
                // line, which must come to read "Not configured" for a worker that needs setup.
                using var tray = new ClientTrayController("Nexus Worker", LocalServiceRole.Worker, new Avalonia.Controls.Window(), settings,
                    new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime(), forceShow: false);
                tray.Start();
                var state = tray.TrayIcon.Menu!.Items.OfType<Avalonia.Controls.NativeMenuItem>().First();
                await ClientWindowTests.UntilAsync(() => state.Header == "Not configured");
                return true;
            }, CancellationToken.None);

            // A service answering as the other role counts as unreachable.
            var monitor = new LocalServiceMonitor(client, LocalServiceRole.Coordinator);
            await monitor.RefreshAsync(CancellationToken.None);
            Assert.False(monitor.IsReachable);
            Assert.Null(monitor.LastConfirmed);

            // The service writes a new token at each start; the client reads it on every request.
            var before = await File.ReadAllTextAsync(token);
            await LocalServiceControl.RestartAsync(LocalServiceRole.Worker, CancellationToken.None);
            // After the restart, the service manager must report RUNNING and the client must reach
            // the worker again before the tokens are compared.
            Assert.Equal("RUNNING", await LocalServiceControl.QueryAsync("Nexus.Worker.Service", CancellationToken.None));
            Assert.Equal(LocalServiceRole.Worker, (await UntilUpAsync(client)).Role);
            Assert.NotEqual(before, await File.ReadAllTextAsync(token));

            // A wrong token is refused with the client's own message.
            await File.WriteAllTextAsync(token, "not-the-token");
            // The overwritten token is sent on the next request because the client reads the file
            // every time.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetStatusAsync(CancellationToken.None));
            Assert.Equal("The local service rejected the request.", refused.Message);
        }
        finally
        {
            // The service is stopped even when an assertion fails, so it does not keep running
            // after the test.
            Sc("stop", "Nexus.Worker.Service");
        }
    }

    [Fact]
    public async Task AStoppedOrUninstalledServiceIsReportedNotHidden()
    {
        // A coordinator is registered with a placeholder command, "sleep 30". It reports STOPPED
        // until EnsureRunningAsync starts it and RUNNING afterwards.
        Sc("create", "Nexus.Coordinator.Service", "binPath=", "sleep 30");
        Assert.Equal("STOPPED", await LocalServiceControl.QueryAsync("Nexus.Coordinator.Service", CancellationToken.None));
        await LocalServiceControl.EnsureRunningAsync(LocalServiceRole.Coordinator, CancellationToken.None);
        Assert.Equal("RUNNING", await LocalServiceControl.QueryAsync("Nexus.Coordinator.Service", CancellationToken.None));
        Sc("stop", "Nexus.Coordinator.Service");
        // Nothing is registered for the worker here, so the service manager's error comes through.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => LocalServiceControl.EnsureRunningAsync(LocalServiceRole.Worker, CancellationToken.None));
        Assert.Contains("does not exist", missing.Message);
    }

    /// <summary>
    /// Serialized with the tests above: the tray reaches the service manager through the same sc.
    /// </summary>
    [Fact]
    public Task TheTrayMenuFollowsTheServiceAndReportsAFailedRestart() => ClientWindowTests.Session.Dispatch(async () =>
    {
        var window = new Avalonia.Controls.Window();
        // The tray uses the unreachable settings from ClientWindowTests, so its first menu item
        // must come to read "Offline".
        using var tray = new ClientTrayController("Nexus Worker", LocalServiceRole.Worker, window, ClientWindowTests.Unreachable(),
            new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime(), forceShow: false);
        tray.Start();
        var items = tray.TrayIcon.Menu!.Items.OfType<Avalonia.Controls.NativeMenuItem>().ToList();
        await ClientWindowTests.UntilAsync(() => items[0].Header == "Offline");
        Assert.False(items.Single(item => item.Header == "Open Admin Panel").IsEnabled);
        Assert.False(items.Single(item => item.Header == "Shared Folders (0)").IsEnabled);
        // Nothing is registered with the service manager here, so the restart fails in the menu.
        ((Avalonia.Controls.INativeMenuItemExporterEventsImplBridge)items.Single(item => item.Header == "Restart Nexus")).RaiseClicked();
        await ClientWindowTests.UntilAsync(() => items[0].Header == "Restart failed");
        return true;
    }, CancellationToken.None);

    private static async Task<LocalServiceStatus> UntilUpAsync(LocalServiceClient client)
    {
        // Failures are retried every 250 ms for up to 60 seconds. After that the filter no longer
        // matches, and the last exception reaches the caller.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try { return await client.GetStatusAsync(CancellationToken.None); }
            catch (Exception) when (DateTime.UtcNow < until) { await Task.Delay(250); }
        }
    }

    private static void Sc(params string[] arguments)
    {
        // sc is resolved through PATH, where the constructor put the stubs folder first. Its
        // output is read to the end before waiting for it to exit.
        var start = new ProcessStartInfo("sc") { RedirectStandardOutput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var run = Process.Start(start)!;
        run.StandardOutput.ReadToEnd();
        run.WaitForExit();
    }

    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path, and the loop walks up from it
    /// to the folder holding Nexus.slnx.
    /// </summary>
    internal static string RepositoryRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(source)!);
        while (!File.Exists(Path.Combine(directory.FullName, "Nexus.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }

    public void Dispose()
    {
        // An IOException while deleting is ignored, so cleanup never fails the test.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
