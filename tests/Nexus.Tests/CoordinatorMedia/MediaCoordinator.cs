using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Tests.Coordinator;

namespace Nexus.Tests.CoordinatorMedia;

/// <summary>
/// The shared coordinator host on ports 566xx, plus an approved coordinator folder holding a video,
/// an image and an audio file made with ffmpeg, all catalogued with their proxies.
/// </summary>
public sealed class MediaCoordinator() : CoordinatorHost(56600), IAsyncLifetime
{
    public string Media => Path.Combine(Root, "media");
    public Guid FolderId { get; private set; }

    async Task IAsyncLifetime.InitializeAsync()
    {
        Directory.CreateDirectory(Media);
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=320x240:rate=25", "-f", "lavfi", "-i", "sine=frequency=440", "-t", "2",
            "-pix_fmt", "yuv420p", "-shortest", Path.Combine(Media, "clip.mp4"));
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=320x240", "-frames:v", "1", Path.Combine(Media, "still.jpg"));
        Ffmpeg("-f", "lavfi", "-i", "sine=frequency=660", "-t", "2", Path.Combine(Media, "tone.wav"));
        await InitializeAsync();
        FolderId = await AddFolderAsync(Media);
        // As in the admin panel, the folder is approved once its first scan lists it.
        await WaitAsync(async () => (await Admin.GetFromJsonAsync<SharedFoldersResponse>("/api/shared-folders", Json))!
            .Folders.Any(item => item.Id == FolderId) ? "listed" : null);
        (await Admin.PostAsync($"/api/shared-folders/{FolderId}/approve", null)).EnsureSuccessStatusCode();
        await WaitAsync(async () => (await ListAsync()).Items is { Count: 3 } items &&
            items.All(item => item.MediaType == MediaFileType.Image || item.ProxyStatus == ProxyState.Ready) ? "ready" : null, 120);
    }

    public async Task<Guid> AddFolderAsync(string path) =>
        (await (await LocalAsync(HttpMethod.Post, "/api/local/shared-folders", new { path })).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();

    public async Task<MediaListResponse> ListAsync(string query = "") =>
        (await Admin.GetFromJsonAsync<MediaListResponse>("/api/media" + query, Json))!;

    public async Task<MediaReadModel> ItemAsync(string fileName) => (await ListAsync()).Items.Single(item => item.FileName == fileName);
}
