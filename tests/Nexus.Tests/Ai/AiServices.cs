/*
 * Starts the coordinator and worker services as dotnet child processes and walks them through
 * setup over HTTP. The coordinator is set up over local control, then killed and started again,
 * and the fixture then logs in as admin and approves a shared folder. Only after that is the
 * worker started, paired with a code from the admin API, approved, and given AI setup. Each
 * instance uses four consecutive ports: port for workers, port+1 for the admin web (HTTPS), port+2
 * for the coordinator's local control and port+3 for the worker's. LocalAsync, AiAsync and
 * MediaAsync are what the tests call afterwards.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Contracts.LocalControl;
using Nexus.Tests.Clients;
using Nexus.Tests.Coordinator;

namespace Nexus.Tests.Ai;

/// <summary>
/// The built coordinator and worker as child processes on loopback ports, with stubs/ first on
/// PATH: the coordinator set up with AI on and a folder of two generated pictures, the worker
/// paired, approved and set up for AI.
/// </summary>
public sealed class AiServices : IAsyncLifetime
{
    /// <summary>
    /// Web defaults plus string enums, so enum fields such as AiReadiness can be read from names in
    /// the JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    private readonly string root = Path.Combine(Path.GetTempPath(), "nexus-ai-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Next(0, 18) * 4 gives a base from 56520 to 56588 in steps of four, so the four ports an
    /// instance uses never reach 56592.
    /// </summary>
    private readonly int port = 56520 + Random.Shared.Next(0, 18) * 4;
    private readonly List<Process> processes = [];
    /// <summary>
    /// The callback accepts every server certificate, so the coordinator's HTTPS admin web on
    /// loopback can be called whatever certificate it presents.
    /// </summary>
    public HttpClient Admin { get; } = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
    public string Root => root;

    public async Task InitializeAsync()
    {
        var media = Path.Combine(root, "media");
        Directory.CreateDirectory(media);
        // Blue over green (sky over grass) and orange over dark brown (a sunset).
        Picture("0x4a90e2", "0x3cb043", Path.Combine(media, "first.png"));
        Picture("0xff7f1e", "0x552211", Path.Combine(media, "second.png"));
        Admin.BaseAddress = new Uri($"https://127.0.0.1:{port + 1}");
        await StartCoordinatorAsync();
        // The coordinator is given the password for the admin login below and the three ports from
        // the layout above.
        var setup = new CompleteCoordinatorSetupRequest("Ai-Test-Pass1!", "127.0.0.1", port, port + 1, port + 2, Path.Combine(root, "storage"), true);
        (await LocalAsync(false, HttpMethod.Post, "/api/local/setup", setup)).EnsureSuccessStatusCode();
        // After setup, the coordinator process is killed with its process tree and a new one is
        // started; the fixture does not log in until the new one answers.
        processes[0].Kill(true);
        await processes[0].WaitForExitAsync();
        processes.Clear();
        await StartCoordinatorAsync();
        // The session token becomes the Admin client's Bearer header for every later admin call.
        var session = await (await Admin.PostAsJsonAsync("/api/auth/login", new { loginName = "admin", password = "Ai-Test-Pass1!" })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.GetProperty("sessionToken").GetString());
        // The media folder is added through the coordinator's local control and then approved
        // through the admin API, which takes the id returned by the first call.
        var folder = await (await LocalAsync(false, HttpMethod.Post, "/api/local/shared-folders", new { path = media })).Content.ReadFromJsonAsync<JsonElement>();
        (await Admin.PostAsync($"/api/shared-folders/{folder.GetProperty("id").GetGuid()}/approve", null)).EnsureSuccessStatusCode();

        // The folder "worker" puts the worker's LOCALAPPDATA under root/worker, and its token path
        // matches the one that LocalAsync and the startup wait read.
        await StartAsync("Nexus.Worker.Service", "worker", $"--Nexus:Worker:DataRoot={root}/worker/data",
            $"--Nexus:Worker:LocalControlTokenPath={root}/worker/token", $"--Nexus:Worker:LocalControlPort={port + 3}");
        var code = await (await Admin.PostAsync("/api/workers/pairing-code", null)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        // The worker is paired with the coordinator address and code the admin API returned, and
        // it must then be approved by id before its AI setup is run.
        var paired = await (await LocalAsync(true, HttpMethod.Post, "/api/local/setup", new CompleteWorkerSetupRequest(
            code.GetProperty("coordinatorAddress").GetString(), code.GetProperty("code").GetString(), "ai-worker"))).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        (await Admin.PostAsync($"/api/workers/{paired.GetProperty("workerId").GetGuid()}/approve", null)).EnsureSuccessStatusCode();
        (await LocalAsync(true, HttpMethod.Post, "/api/local/ai/setup")).EnsureSuccessStatusCode();
    }

    /// <summary>A local-control call on the coordinator, or on the worker.</summary>
    public async Task<HttpResponseMessage> LocalAsync(bool worker, HttpMethod method, string path, object? body = null)
    {
        // port+3 is the worker's local-control port and port+2 the coordinator's.
        using var request = new HttpRequestMessage(method, $"http://127.0.0.1:{port + (worker ? 3 : 2)}{path}") { Content = body is null ? null : JsonContent.Create(body) };
        // The token is read afresh on every call, from root/token for the coordinator or
        // root/worker/token for the worker, since a service writes it when it starts.
        request.Headers.Add("X-Nexus-Local-Token", (await File.ReadAllTextAsync(Path.Combine(root, worker ? "worker" : "", "token"))).Trim());
        using var client = new HttpClient();
        return await client.SendAsync(request);
    }

    public async Task<LocalAiStatus> AiAsync(bool worker, HttpMethod method, string path = "", object? body = null) =>
        (await (await LocalAsync(worker, method, "/api/local/ai" + path, body)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LocalAiStatus>(Json))!;

    /// <summary>The catalogue's items for a query, as the admin web reads them.</summary>
    public async Task<List<JsonElement>> MediaAsync(string query = "") =>
        (await Admin.GetFromJsonAsync<JsonElement>($"/api/media?q={Uri.EscapeDataString(query)}", Json)).GetProperty("items").EnumerateArray().ToList();

    /// <summary>
    /// The coordinator's data root is root/data, which is where AiJobTests copies model files from
    /// (data/ai-models).
    /// </summary>
    private Task StartCoordinatorAsync() => StartAsync("Nexus.Coordinator.Service", "", $"--Nexus:Coordinator:DataRoot={root}/data",
        $"--Nexus:Coordinator:StorageRoot={root}/storage", $"--Nexus:Coordinator:LocalControlTokenPath={root}/token",
        $"--Nexus:Coordinator:WorkerPort={port}", $"--Nexus:Coordinator:AdminWebPort={port + 1}", $"--Nexus:Coordinator:LocalControlPort={port + 2}");

    private async Task StartAsync(string assembly, string folder, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        // The first argument is the service's dll in the test output folder, followed by its
        // configuration switches.
        foreach (var argument in arguments.Prepend(Path.Combine(AppContext.BaseDirectory, assembly + ".dll")))
            start.ArgumentList.Add(argument);
        start.Environment["LOCALAPPDATA"] = Path.Combine(root, folder);
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
        // The repository's stubs folder is placed ahead of the inherited PATH, so any command
        // found there is used before a system one.
        start.Environment["PATH"] = Path.Combine(LocalControlTests.RepositoryRoot(), "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        var process = Process.Start(start)!;
        processes.Add(process);
        // Both redirected streams are read asynchronously, so a full output pipe cannot block the
        // child process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // A service counts as up once its token file exists and its local status endpoint answers
        // with success. A non-empty folder means the worker, which sends the status check to
        // port+3.
        await CoordinatorHost.WaitAsync(async () => File.Exists(Path.Combine(root, folder, "token")) &&
            (await LocalAsync(folder.Length > 0, HttpMethod.Get, "/api/local/status")).IsSuccessStatusCode ? "up" : null, 60);
    }

    private static void Picture(string top, string bottom, string path)
    {
        // Two lavfi colour sources are stacked vertically and written as a single frame.
        CoordinatorHost.Ffmpeg("-f", "lavfi", "-i", $"color=c={top}:s=320x120",
            "-f", "lavfi", "-i", $"color=c={bottom}:s=320x120", "-filter_complex", "vstack", "-frames:v", "1", path);
    }

    public async Task DisposeAsync()
    {
        // Only processes that are still running are killed, each with its whole tree, and the
        // fixture waits for each one to exit.
        foreach (var process in processes.Where(process => !process.HasExited))
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
        // An IOException while deleting is ignored, so cleanup never fails the run.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
