using System.Diagnostics;
using System.Net.Http.Json;
using Nexus.Contracts.LocalControl;
using Nexus.Tests.Coordinator;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Nexus.Tests.Worker;

/// <summary>
/// The shared coordinator host on 562xx ports, plus the built worker as a child process with its
/// own local-control port, token file and data root under the same temp root.
/// </summary>
public sealed class WorkerPair() : CoordinatorHost(56200), IAsyncLifetime
{
    private Process? worker;
    private int workerPort;
    public HttpClient Worker { get; } = new();
    public string WorkerAddress => $"http://127.0.0.1:{workerPort}";
    public string CoordinatorAddress => $"https://127.0.0.1:{WorkerPort}";

    /// <summary>
    /// The worker takes a free 562xx port beside the coordinator's; a start that loses the port to
    /// another run on this machine exits, and is tried again on another one.
    /// </summary>
    async Task IAsyncLifetime.InitializeAsync()
    {
        await InitializeAsync();
        for (var attempt = 1; ; attempt++)
        {
            workerPort = Enumerable.Range(56200, 100).Where(port => port < WorkerPort || port > LocalPort).OrderBy(_ => Random.Shared.Next())
                .First(port => { try { using var socket = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port); socket.Start(); return true; } catch (System.Net.Sockets.SocketException) { return false; } });
            try
            {
                await StartWorkerAsync();
                return;
            }
            catch (InvalidOperationException) when (attempt < 3)
            {
            }
        }
    }

    private async Task StartWorkerAsync()
    {
        File.Delete(Path.Combine(Root, "worker.token"));
        var service = typeof(Nexus.Worker.Service.Features.Media.WorkerMediaService).Assembly.Location;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetDirectoryName(service)!, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { service, $"--Nexus:Worker:DataRoot={Root}/worker", $"--Nexus:Worker:LocalControlTokenPath={Root}/worker.token",
            $"--Nexus:Worker:LocalControlPort={workerPort}", "--environment=Development", "--Logging:LogLevel:Default=Warning" })
            start.ArgumentList.Add(argument);
        start.Environment["LOCALAPPDATA"] = Root;
        worker = Process.Start(start)!;
        worker.BeginOutputReadLine();
        worker.BeginErrorReadLine();
        await WaitAsync(async () => worker.HasExited ? throw new InvalidOperationException("The worker exited.") :
            File.Exists(Path.Combine(Root, "worker.token")) && (await LocalAsync(HttpMethod.Get, "/api/local/status")).IsSuccessStatusCode ? "up" : null, 120);
    }

    public async Task<HttpResponseMessage> LocalAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, WorkerAddress + path) { Content = body is null ? null : JsonContent.Create(body, options: Json) };
        request.Headers.Add(LocalControlHeaders.Token, (await File.ReadAllTextAsync(Path.Combine(Root, "worker.token"))).Trim());
        return await Worker.SendAsync(request);
    }

    public async Task<T> LocalAsync<T>(string path) =>
        (await (await LocalAsync(HttpMethod.Get, path)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>(Json))!;

    public async Task<T> AdminAsync<T>(string path) => (await Admin.GetFromJsonAsync<T>(path, Json))!;

    async Task IAsyncLifetime.DisposeAsync()
    {
        if (worker is { HasExited: false })
        {
            worker.Kill(true);
            await worker.WaitForExitAsync();
        }
        await DisposeAsync();
    }
}

/// <summary>Runs a class's tests in the order of their names, so each job builds on the one before.</summary>
public sealed class ByName : ITestCaseOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(test => test.TestMethod.Method.Name, StringComparer.Ordinal);
}
