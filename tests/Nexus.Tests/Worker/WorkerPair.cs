using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Contracts.LocalControl;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Nexus.Tests.Worker;

/// <summary>
/// The built coordinator (set up on 127.0.0.1, restarted, admin signed in) and the built worker as
/// child processes on their own 562xx ports, token files and data roots.
/// </summary>
public sealed class WorkerPair : IAsyncLifetime
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    public readonly string Root = Path.Combine(Path.GetTempPath(), "nexus-worker-tests-" + Guid.NewGuid().ToString("N"));
    public readonly int Port = 56200 + Random.Shared.Next(0, 24) * 4;
    private readonly List<Process> processes = [];
    public HttpClient Admin { get; } = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
    public HttpClient Worker { get; } = new();
    private readonly HttpClient coordinatorLocal = new();
    private Process? coordinator;

    public string CoordinatorAddress => $"https://127.0.0.1:{Port}";

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Root);
        coordinatorLocal.BaseAddress = new Uri($"http://127.0.0.1:{Port + 2}");
        Admin.BaseAddress = new Uri($"https://127.0.0.1:{Port + 1}");
        Worker.BaseAddress = new Uri($"http://127.0.0.1:{Port + 3}");
        coordinator = await StartCoordinatorAsync();
        (await SendAsync(coordinatorLocal, "coordinator.token", HttpMethod.Post, "/api/local/setup",
            new CompleteCoordinatorSetupRequest("Worker-Test-Pass1!", "127.0.0.1", Port, Port + 1, Port + 2, Path.Combine(Root, "storage"), false))).EnsureSuccessStatusCode();
        coordinator.Kill(true);
        await coordinator.WaitForExitAsync();
        coordinator = await StartCoordinatorAsync();
        var session = await (await Admin.PostAsJsonAsync("/api/auth/login", new { loginName = "admin", password = "Worker-Test-Pass1!" })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.GetProperty("sessionToken").GetString());
        await StartAsync(typeof(Nexus.Worker.Service.Features.Media.WorkerMediaService).Assembly.Location, Worker, "worker.token",
            "--Nexus:Worker:DataRoot=" + Path.Combine(Root, "worker"), "--Nexus:Worker:LocalControlTokenPath=" + Path.Combine(Root, "worker.token"),
            $"--Nexus:Worker:LocalControlPort={Port + 3}");
    }

    public Task<HttpResponseMessage> LocalAsync(HttpMethod method, string path, object? body = null) =>
        SendAsync(Worker, "worker.token", method, path, body);

    public async Task<T> LocalAsync<T>(string path) =>
        (await (await LocalAsync(HttpMethod.Get, path)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>(Json))!;

    public async Task<T> AdminAsync<T>(string path) => (await Admin.GetFromJsonAsync<T>(path, Json))!;

    public static async Task<T> WaitAsync<T>(Func<Task<T?>> read, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (await read() is { } value) return value;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < until) { }
            if (DateTime.UtcNow > until) throw new TimeoutException("The expected state was not reached.");
            await Task.Delay(300);
        }
    }

    public static void Ffmpeg(params string[] arguments)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(arguments)) start.ArgumentList.Add(argument);
        using var run = Process.Start(start)!;
        run.StandardError.ReadToEnd();
        run.WaitForExit();
    }

    private async Task<HttpResponseMessage> SendAsync(HttpClient client, string tokenFile, HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, options: Json) };
        request.Headers.Add(LocalControlHeaders.Token, (await File.ReadAllTextAsync(Path.Combine(Root, tokenFile))).Trim());
        return await client.SendAsync(request);
    }

    private Task<Process> StartCoordinatorAsync() =>
        StartAsync(typeof(Nexus.Coordinator.Service.Features.Workers.WorkerService).Assembly.Location, coordinatorLocal, "coordinator.token",
            "--Nexus:Coordinator:DataRoot=" + Path.Combine(Root, "coordinator"), "--Nexus:Coordinator:StorageRoot=" + Path.Combine(Root, "storage"),
            "--Nexus:Coordinator:LocalControlTokenPath=" + Path.Combine(Root, "coordinator.token"), $"--Nexus:Coordinator:WorkerPort={Port}",
            $"--Nexus:Coordinator:AdminWebPort={Port + 1}", $"--Nexus:Coordinator:LocalControlPort={Port + 2}");

    private async Task<Process> StartAsync(string assembly, HttpClient local, string tokenFile, params string[] arguments)
    {
        File.Delete(Path.Combine(Root, tokenFile));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetDirectoryName(assembly)!, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments.Prepend(assembly).Append("--environment=Development")) start.ArgumentList.Add(argument);
        start.Environment["LOCALAPPDATA"] = Root;
        var process = Process.Start(start)!;
        processes.Add(process);
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await WaitAsync(async () => File.Exists(Path.Combine(Root, tokenFile)) &&
            (await SendAsync(local, tokenFile, HttpMethod.Get, "/api/local/status", null)).IsSuccessStatusCode ? "up" : null);
        return process;
    }

    public async Task DisposeAsync()
    {
        foreach (var process in processes.Where(process => !process.HasExited))
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Runs a class's tests in the order of their names, so each job builds on the one before.</summary>
public sealed class ByName : ITestCaseOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(test => test.TestMethod.Method.Name, StringComparer.Ordinal);
}
