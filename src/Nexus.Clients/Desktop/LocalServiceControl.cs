using System.Diagnostics;
using System.Reflection;
using Nexus.Contracts.LocalControl;

namespace Nexus.Clients.Desktop;

/// <summary>
/// Starts, restarts and checks the local Nexus service through the system service manager, and
/// relaunches this client. The service manager is reached only through its command line, "sc"
/// (sc.exe on Windows); on a machine without one, a stand-in of the same name on PATH fills it.
/// </summary>
public static class LocalServiceControl
{
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The names each service gives to UseWindowsService.
    /// </summary>
    public static string ServiceName(LocalServiceRole role) =>
        role == LocalServiceRole.Coordinator ? "Nexus.Coordinator.Service" : "Nexus.Worker.Service";

    /// <summary>
    /// Starts the service unless it is already running or starting, and waits until it runs.
    /// </summary>
    public static async Task EnsureRunningAsync(LocalServiceRole role, CancellationToken cancellationToken)
    {
        var name = ServiceName(role);
        if (await QueryAsync(name, cancellationToken) is "RUNNING" or "START_PENDING")
        {
            return;
        }

        await RunAsync(cancellationToken, "start", name);
        await WaitForAsync(name, "RUNNING", cancellationToken);
    }

    /// <summary>
    /// Stops the service, waits until it has stopped, then starts it and waits until it runs.
    /// </summary>
    public static async Task RestartAsync(LocalServiceRole role, CancellationToken cancellationToken)
    {
        var name = ServiceName(role);
        if (await QueryAsync(name, cancellationToken) is not "STOPPED")
        {
            await RunAsync(cancellationToken, "stop", name);
            await WaitForAsync(name, "STOPPED", cancellationToken);
        }

        await RunAsync(cancellationToken, "start", name);
        await WaitForAsync(name, "RUNNING", cancellationToken);
    }

    /// <summary>
    /// Starts a new instance of this client with the same arguments; "--show" is added when the
    /// window should open, and dropped otherwise.
    /// </summary>
    public static void RelaunchClient(bool showWindow)
    {
        var processPath = Environment.ProcessPath ?? throw new InvalidOperationException("The client's executable is unknown.");
        var start = new ProcessStartInfo(processPath) { UseShellExecute = false };
        // Run as "dotnet client.dll", the process is the dotnet host, so the client assembly goes
        // first.
        if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            start.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
        }

        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
        {
            if (!string.Equals(argument, "--show", StringComparison.OrdinalIgnoreCase))
            {
                start.ArgumentList.Add(argument);
            }
        }

        if (showWindow)
        {
            start.ArgumentList.Add("--show");
        }

        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// Reads the STATE line of "sc query", e.g. "STATE : 4  RUNNING" gives "RUNNING".
    /// </summary>
    internal static async Task<string> QueryAsync(string name, CancellationToken cancellationToken)
    {
        var output = await RunAsync(cancellationToken, "query", name);
        var state = output
            .Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith("STATE", StringComparison.OrdinalIgnoreCase));
        return state?.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
            ?? throw new InvalidOperationException($"The service manager reported no state for {name}.");
    }

    private static async Task WaitForAsync(string name, string state, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + StateTimeout;
        while (await QueryAsync(name, cancellationToken) != state)
        {
            if (DateTimeOffset.UtcNow > deadline)
            {
                throw new TimeoutException($"{name} did not reach {state}.");
            }

            await Task.Delay(500, cancellationToken);
        }
    }

    /// <summary>
    /// The one seam to the service manager. A non-zero exit code becomes an exception carrying
    /// what the tool printed.
    /// </summary>
    private static async Task<string> RunAsync(CancellationToken cancellationToken, params string[] arguments)
    {
        var start = new ProcessStartInfo("sc")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
        {
            var message = ((await output) + (await error)).Trim();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? $"sc {arguments[0]} failed." : message);
        }

        return await output;
    }
}
