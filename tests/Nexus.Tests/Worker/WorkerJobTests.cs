using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.Tests.Coordinator;

namespace Nexus.Tests.Worker;

/// <summary>The jobs of the worker service, each on the real programs, in order.</summary>
[TestCaseOrderer("Nexus.Tests.Worker.ByName", "Nexus.Tests")]
public sealed class WorkerJobTests(WorkerPair pair) : IClassFixture<WorkerPair>
{
    private string Media => Path.Combine(pair.Root, "media");

    [Fact]
    public async Task Job1_StartsWithTokenGuardedLocalControl()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await pair.Worker.GetAsync(pair.WorkerAddress + "/api/local/status")).StatusCode);
        var status = await pair.LocalAsync<LocalServiceStatus>("/api/local/status");
        Assert.Equal((LocalServiceRole.Worker, true), (status.Role, status.SetupRequired));
        Assert.False((await pair.LocalAsync<WorkerSetupStatus>("/api/local/setup")).IsComplete);
    }

    [Fact]
    public async Task Job2_PairsAfterApprovalAndReportsOnline()
    {
        var code = await (await pair.Admin.PostAsync("/api/workers/pairing-code", null)).Content.ReadFromJsonAsync<CreatePairingCodeResponse>(CoordinatorHost.Json);
        var wrong = await pair.LocalAsync(HttpMethod.Post, "/api/local/setup", new CompleteWorkerSetupRequest(pair.CoordinatorAddress, "WRONG-CODE", "Test Worker"));
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        var paired = await (await pair.LocalAsync(HttpMethod.Post, "/api/local/setup", new CompleteWorkerSetupRequest($" {pair.CoordinatorAddress}/ ", code!.Code, "Test Worker")))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<CompleteWorkerSetupResponse>(CoordinatorHost.Json);
        Assert.Equal((WorkerRegistrationState.Pending, pair.CoordinatorAddress), (paired!.RegistrationState, paired.CoordinatorAddress));
        (await pair.Admin.PostAsync($"/api/workers/{paired.WorkerId}/approve", null)).EnsureSuccessStatusCode();
        await Wait(async () => (await pair.LocalAsync<WorkerSetupStatus>("/api/local/setup")).ConnectionState == "Online" ? "" : null);
        var machine = await Wait(async () => (await pair.AdminAsync<MachinesResponse>("/api/workers")).Workers
            .SingleOrDefault(item => item.Id == paired.WorkerId.ToString() && item.ConnectionState == "Online" && item.SystemInformation.OperatingSystem != null));
        Assert.Equal("Test Worker", machine.Name);
        Assert.Equal(WorkerRegistrationState.Approved, (await pair.LocalAsync<WorkerSetupStatus>("/api/local/setup")).RegistrationState);
        Assert.False((await pair.LocalAsync<LocalServiceStatus>("/api/local/status")).SetupRequired);
    }

    [Fact]
    public async Task Job3_FindsTheCoordinatorFromAHint()
    {
        // Asked again while a loaded machine misses the two-second discovery window.
        await Wait(async () => (await pair.LocalAsync<List<DiscoveredCoordinator>>("/api/local/coordinators?hint=" + Uri.EscapeDataString(pair.CoordinatorAddress)))
            .FirstOrDefault(item => item.Address == pair.CoordinatorAddress));
    }

    [Fact]
    public async Task Job4_SharedFoldersAreOfferedApprovedAndRemoved()
    {
        Directory.CreateDirectory(Media);
        Directory.CreateDirectory(Path.Combine(pair.Root, "spare"));
        var folder = await AddFolderAsync(Media);
        var spare = await AddFolderAsync(Path.Combine(pair.Root, "spare"));
        Assert.Equal(SharedFolderApprovalState.Pending, folder.ApprovalState);
        await Wait(async () => (await pair.AdminAsync<SharedFoldersResponse>("/api/shared-folders")).Folders.Count(item => item.Id == folder.Id || item.Id == spare.Id) == 2 ? "" : null);
        (await pair.Admin.PostAsync($"/api/shared-folders/{folder.Id}/approve", null)).EnsureSuccessStatusCode();
        await Wait(async () => (await pair.LocalAsync<List<LocalSharedFolder>>("/api/local/shared-folders"))
            .SingleOrDefault(item => item.Id == folder.Id && item.ApprovalState == SharedFolderApprovalState.Approved));
        Assert.Equal(HttpStatusCode.NoContent, (await pair.LocalAsync(HttpMethod.Delete, $"/api/local/shared-folders/{spare.Id}")).StatusCode);
        Assert.DoesNotContain(await pair.LocalAsync<List<LocalSharedFolder>>("/api/local/shared-folders"), item => item.Id == spare.Id);
        await Wait(async () => (await pair.AdminAsync<SharedFoldersResponse>("/api/shared-folders")).Folders.Any(item => item.Id == spare.Id) ? null : "");
    }

    [Fact]
    public async Task Job5_PreparesAndUploadsMedia()
    {
        WorkerPair.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=320x240:rate=25", "-f", "lavfi", "-i", "sine", "-t", "1", "-pix_fmt", "yuv420p", "-shortest", Path.Combine(Media, "clip.mp4"));
        WorkerPair.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=160x120", "-frames:v", "1", Path.Combine(Media, "still.png"));
        var items = await Wait(async () => (await pair.AdminAsync<MediaListResponse>("/api/media")).Items is { Count: 2 } list ? list : null);
        Assert.All(items, item => Assert.Equal("Test Worker", item.MachineName));
        Assert.Equal(ProxyState.Ready, items.Single(item => item.FileName == "clip.mp4").ProxyStatus);
        var processing = await Wait(async () => await pair.LocalAsync<LocalProcessingStatus>("/api/local/processing") is { Completed: 2 } status ? status : null);
        Assert.Equal(0, processing.Failed);
    }

    [Fact]
    public async Task Job6_MakesAProxyOnDemandAndServesTheOriginal()
    {
        var clip = (await pair.AdminAsync<MediaListResponse>("/api/media")).Items.Single(item => item.FileName == "clip.mp4");
        Assert.Equal(HttpStatusCode.Accepted, (await pair.Admin.PostAsJsonAsync($"/api/media/{clip.Id}/proxy", new CreateMediaProxyRequest("540p"))).StatusCode);
        await Wait(async () => await pair.AdminAsync<MediaReadModel>($"/api/media/{clip.Id}") is { ProxyResolution: "540p", ProxyStatus: ProxyState.Ready } item ? item : null);
        var ticket = await (await pair.Admin.PostAsync("/api/auth/media-ticket", null)).Content.ReadFromJsonAsync<JsonElement>();
        var original = await pair.Admin.GetByteArrayAsync($"/api/media/{clip.Id}/original?ticket={Uri.EscapeDataString(ticket.GetProperty("ticket").GetString()!)}");
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(Media, "clip.mp4")), original);
    }

    [Fact]
    public async Task Job7_ADeletedFileLeavesTheCatalogue()
    {
        File.Delete(Path.Combine(Media, "still.png"));
        await Wait(async () => (await pair.AdminAsync<MediaListResponse>("/api/media")).Items.Any(item => item.FileName == "still.png") ? null : "");
    }

    [Fact]
    public async Task Job7b_AFolderRemovedAndOfferedAgainUploadsItsMediaAgain()
    {
        var folder = (await pair.LocalAsync<List<LocalSharedFolder>>("/api/local/shared-folders")).Single(item => item.Path == Media);
        Assert.Equal(HttpStatusCode.NoContent, (await pair.LocalAsync(HttpMethod.Delete, $"/api/local/shared-folders/{folder.Id}")).StatusCode);
        await Wait(async () => (await pair.AdminAsync<MediaListResponse>("/api/media")).Items.Count == 0 ? "" : null);
        await Wait(async () => (await pair.LocalAsync<List<LocalSharedFolder>>("/api/local/shared-folders")).Any(item => item.Id == folder.Id) ? null : "");
        Assert.Equal(folder.Id, (await AddFolderAsync(Media)).Id);
        await Wait(async () => (await pair.Admin.PostAsync($"/api/shared-folders/{folder.Id}/approve", null)).IsSuccessStatusCode ? "" : null);
        await Wait(async () => (await pair.AdminAsync<MediaListResponse>("/api/media")).Items.SingleOrDefault(item => item.FileName == "clip.mp4" && item.ProxyStatus == ProxyState.Ready));
    }

    [Fact]
    public async Task Job8_LogoutUnpairs()
    {
        Assert.Equal(HttpStatusCode.NoContent, (await pair.LocalAsync(HttpMethod.Post, "/api/local/setup/logout")).StatusCode);
        var setup = await pair.LocalAsync<WorkerSetupStatus>("/api/local/setup");
        Assert.Equal((false, "Offline"), (setup.IsComplete, setup.ConnectionState));
        Assert.True((await pair.LocalAsync<LocalServiceStatus>("/api/local/status")).SetupRequired);
    }

    /// <summary>Long enough for a loaded machine running every suite at once.</summary>
    private static Task<T> Wait<T>(Func<Task<T?>> read) => CoordinatorHost.WaitAsync(read, 240);

    private async Task<LocalSharedFolder> AddFolderAsync(string path) =>
        (await (await pair.LocalAsync(HttpMethod.Post, "/api/local/shared-folders", new AddLocalSharedFolderRequest(path)))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LocalSharedFolder>(CoordinatorHost.Json))!;
}
