using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Nexus.Contracts.DaVinci;
using Nexus.Contracts.LocalControl;
using Nexus.Tests.Coordinator;

namespace Nexus.Tests.Render;

/// <summary>
/// The shared coordinator host on ports 567xx, plus one catalogued video in an approved coordinator
/// folder, an editor granted that folder, and a test render agent on the local-control API.
/// </summary>
public sealed class RenderCoordinator() : CoordinatorHost(56700), IAsyncLifetime
{
    public HttpClient Editor { get; private set; } = null!;
    public Guid AgentId { get; } = Guid.NewGuid();
    public DaVinciMediaItem Source { get; private set; } = null!;

    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Directory.CreateDirectory(Path.Combine(Root, "media"));
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=320x240:rate=25", "-t", "2", "-pix_fmt", "yuv420p", Path.Combine(Root, "media", "clip.mp4"));
        var folder = await (await LocalAsync(HttpMethod.Post, "/api/local/shared-folders", new { path = Path.Combine(Root, "media") })).Content.ReadFromJsonAsync<JsonElement>();
        var folderId = folder.GetProperty("id").GetGuid();
        (await Admin.PostAsync($"/api/shared-folders/{folderId}/approve", null)).EnsureSuccessStatusCode();
        var editor = await (await Admin.PostAsJsonAsync("/api/team-members", new { displayName = "Eddie", username = "eddie", email = "eddie@example.com", role = "Editor", password = "Render-Test-Pass2!" })).Content.ReadFromJsonAsync<JsonElement>();
        // A folder can be granted once its first scan made it Ready.
        await WaitAsync(async () => (await Admin.PutAsJsonAsync($"/api/team-members/{editor.GetProperty("id").GetGuid()}/folders",
            new { folderIds = new[] { folderId } })).IsSuccessStatusCode ? "granted" : null, 60);
        Editor = await LoginAsync("eddie", "Render-Test-Pass2!");
        Source = await WaitAsync(async () => (await Editor.GetFromJsonAsync<DaVinciMediaListResponse>("/api/davinci/media?q=", Json))!.Items.FirstOrDefault(), 90);
    }

    /// <summary>Reports the agent, e.g. as unavailable with a reason, so the queue holds its jobs.</summary>
    public Task<HttpResponseMessage> ReportAgentAsync(bool available, string? reason = null) =>
        LocalAsync(HttpMethod.Put, "/api/local/render-agent", new LocalRenderAgentStatus(AgentId, available, "test", reason, Path.Combine(Root, "agent")));

    /// <summary>Reports the agent as available and claims the next render, waiting up to 20 s.</summary>
    public Task<LocalRenderAssignment> ClaimAsync() => WaitAsync(async () =>
    {
        (await ReportAgentAsync(true)).EnsureSuccessStatusCode();
        var claim = await LocalAsync(HttpMethod.Post, $"/api/local/render-agent/{AgentId}/claim");
        return claim.StatusCode == HttpStatusCode.OK ? await claim.Content.ReadFromJsonAsync<LocalRenderAssignment>(Json) : null;
    });

    /// <summary>Renders like Resolve would: a short video in the assignment's working directory.</summary>
    public async Task CompleteAsync(LocalRenderAssignment assignment)
    {
        Directory.CreateDirectory(assignment.WorkingDirectory);
        var output = Path.Combine(assignment.WorkingDirectory, assignment.OutputFileName + assignment.OutputExtension);
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=320x240:rate=25", "-t", "1", "-pix_fmt", "yuv420p", output);
        (await LocalAsync(HttpMethod.Post, $"/api/local/render-agent/{AgentId}/{assignment.OperationId}/complete", new LocalRenderCompletion(output))).EnsureSuccessStatusCode();
    }

    /// <summary>Uploads a project and submits a render of the catalogued clip.</summary>
    public async Task<HttpResponseMessage> SubmitAsync(Guid submissionId, string format = "mp4", string? checksum = null)
    {
        var project = RandomNumberGenerator.GetBytes(64);
        var hash = Convert.ToHexString(SHA256.HashData(project)).ToLowerInvariant();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/davinci/project-uploads") { Content = new ByteArrayContent(project) };
        request.Headers.Add("X-Nexus-Sha256", hash);
        request.Headers.Add("X-Nexus-File-Name", "Edit.drp");
        var uploaded = await (await Editor.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<RenderProjectUploadResponse>(Json);
        return await Editor.PostAsJsonAsync("/api/davinci/render-jobs", new SubmitRenderRequest(submissionId, uploaded!.ProjectUploadId, hash,
            "Timeline 1", "tl-1", "Cut", format, "H264",
            [new RenderMediaReference(Source.MediaId, Source.ProcessingVersion, checksum ?? Source.SourceChecksum!, "clip.mp4")], "Please look"));
    }

    public async Task<RenderJobResponse> JobAsync(Guid jobId) =>
        (await Editor.GetFromJsonAsync<List<RenderJobResponse>>("/api/davinci/render-jobs?scope=mine", Json))!.Single(job => job.RenderJobId == jobId);
}
