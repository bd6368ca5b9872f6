/*
 * Integration tests for a running coordinator, driven through its admin HTTP client and its local
 * control API. Every test shares one MediaCoordinator fixture, whose approved folder holds
 * clip.mp4, still.jpg and tone.wav. Background work such as rescans, processing, proxy creation
 * and pushed updates is observed by polling with MediaCoordinator.WaitAsync. That call keeps
 * running a probe until the probe yields a non-null value, and the tests use the value it returns.
 * Because state is shared, tests that add folders or files remove them again and wait for the
 * catalogue to fall back to three items, so the counts asserted elsewhere still hold.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;

namespace Nexus.Tests.CoordinatorMedia;

/// <summary>
/// IClassFixture makes xUnit build a single MediaCoordinator for the whole class and pass it to
/// each test instance, so changes one test makes to folders, tags or proxies are visible to the
/// tests that run after it.
/// </summary>
public sealed class CoordinatorMediaTests(MediaCoordinator coordinator) : IClassFixture<MediaCoordinator>
{
    /// <summary>
    /// Reuses the fixture's serializer options so contract types such as enums and read models
    /// deserialize here the same way the fixture reads them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = MediaCoordinator.Json;
    private HttpClient Admin => coordinator.Admin;

    /// <summary>
    /// Checks one folder through both APIs. The local list must show it approved, accessible and
    /// counting all three files. The admin list must show it ready with its proxy work completed.
    /// The removal-impact endpoint must count the three catalogued media.
    /// </summary>
    [Fact]
    public async Task CoordinatorFolderIsListedWithCountsAndItsProxiesRollUp()
    {
        // The count follows the folder's rescan, which runs every few seconds.
        var folder = await MediaCoordinator.WaitAsync(async () => (await (await coordinator.LocalAsync(HttpMethod.Get, "/api/local/shared-folders"))
            .Content.ReadFromJsonAsync<List<LocalSharedFolder>>(Json))!.SingleOrDefault(item => item.Id == coordinator.FolderId && item.FileCount == 3));
        Assert.Equal((SharedFolderApprovalState.Approved, SharedFolderAccessState.Ok), (folder.ApprovalState, folder.AccessState));
        var read = (await Admin.GetFromJsonAsync<SharedFoldersResponse>("/api/shared-folders", Json))!.Folders.Single(item => item.Id == coordinator.FolderId);
        // The image takes no proxy, so a folder holding one still completes.
        Assert.Equal((SharedFolderState.Ready, SharedFolderProcessState.Completed), (read.State, read.ProxyState));
        var impact = await Admin.GetFromJsonAsync<SharedFolderRemovalImpact>($"/api/shared-folders/{coordinator.FolderId}/removal-impact", Json);
        Assert.Equal(3, impact!.MediaCount);
    }

    [Fact]
    public async Task ApprovalFollowsTheFolderStates()
    {
        // The directory sits inside the folder that is already shared, so registering it tests the
        // nesting rule rather than a missing path.
        Directory.CreateDirectory(Path.Combine(coordinator.Media, "nested"));
        var refused = await coordinator.LocalAsync(HttpMethod.Post, "/api/local/shared-folders", new { path = Path.Combine(coordinator.Media, "nested") });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // A path under Root that was never created is refused with the same 400 as the nested one.
        Assert.Equal(HttpStatusCode.BadRequest, (await coordinator.LocalAsync(HttpMethod.Post, "/api/local/shared-folders", new { path = Path.Combine(coordinator.Root, "absent") })).StatusCode);
        // Approving a folder that is already approved answers OK, but rejecting it afterwards
        // answers Conflict, so a reject cannot undo an approval.
        Assert.Equal(HttpStatusCode.OK, (await Admin.PostAsync($"/api/shared-folders/{coordinator.FolderId}/approve", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Admin.PostAsync($"/api/shared-folders/{coordinator.FolderId}/reject", null)).StatusCode);

        // Created under Root rather than Media, so it is not nested and is accepted; a new folder
        // stays unapproved, which is why it can still be rejected.
        var other = Directory.CreateDirectory(Path.Combine(coordinator.Root, "other")).FullName;
        var otherId = await coordinator.AddFolderAsync(other);
        Assert.Equal(HttpStatusCode.OK, (await Admin.PostAsync($"/api/shared-folders/{otherId}/reject", null)).StatusCode);
        // The reverse rule also holds: once a folder is rejected, approving it answers Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Admin.PostAsync($"/api/shared-folders/{otherId}/approve", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Admin.DeleteAsync($"/api/shared-folders/{otherId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.PostAsync($"/api/shared-folders/{Guid.NewGuid()}/approve", null)).StatusCode);
        // After the delete the folder must be gone from the local list too, not only from the
        // admin side.
        var local = await (await coordinator.LocalAsync(HttpMethod.Get, "/api/local/shared-folders")).Content.ReadFromJsonAsync<List<LocalSharedFolder>>(Json);
        Assert.DoesNotContain(local!, item => item.Id == otherId);
    }

    [Fact]
    public async Task CatalogueListsFiltersAndDescribesEachFile()
    {
        var items = (await coordinator.ListAsync()).Items;
        // Order sorts the enum names, so the assertion needs exactly one item of each type
        // whatever order the API returns them in.
        Assert.Equal(["Audio", "Image", "Video"], items.Select(item => item.MediaType.ToString()).Order());
        Assert.All(items, item => Assert.Equal(("Ready", "Coordinator"), (item.Status, item.MachineRole)));
        // 320x240 is the testsrc size the fixture passed to ffmpeg for clip.mp4.
        Assert.Equal((320, 240), (items.Single(item => item.FileName == "clip.mp4").Width, items.Single(item => item.FileName == "clip.mp4").Height));
        // Each filter is checked alone: q matches tone.wav, mediaType is given in lower case, and
        // folderIds combined with machineIds still returns all three.
        Assert.Equal("tone.wav", (await coordinator.ListAsync("?q=tone")).Items.Single().FileName);
        Assert.Equal("still.jpg", (await coordinator.ListAsync("?mediaType=image")).Items.Single().FileName);
        Assert.Equal(3, (await coordinator.ListAsync($"?folderIds={coordinator.FolderId}&machineIds=coordinator")).Total);
        Assert.Equal(HttpStatusCode.OK, (await Admin.GetAsync($"/api/media/{items[0].Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/media/{Guid.NewGuid()}")).StatusCode);

        var stats = await Admin.GetFromJsonAsync<JsonElement>("/api/media/stats");
        // Directory.GetFiles reads only the top level of the media folder, so this sum matches
        // only while every file there is catalogued; extra files added by other tests are deleted
        // before they finish.
        Assert.Equal(Directory.GetFiles(coordinator.Media).Sum(file => new FileInfo(file).Length), stats.GetProperty("totalBytes").GetInt64());
        Assert.Contains(".mp4", (await Admin.GetFromJsonAsync<JsonElement>("/api/media/types")).GetProperty("video").EnumerateArray().Select(item => item.GetString()));
        var filters = await Admin.GetFromJsonAsync<JsonElement>("/api/media/filter-options");
        Assert.Contains(filters.GetProperty("folders").EnumerateArray(), item => Guid.Parse(item.GetProperty("value").GetString()!) == coordinator.FolderId);
        Assert.Equal(HttpStatusCode.OK, (await Admin.GetAsync("/api/media/tag-options")).StatusCode);
        Assert.Equal(0, (await Admin.GetFromJsonAsync<JsonElement>("/api/media/owner-options")).GetArrayLength());
    }

    [Fact]
    public async Task FilesNeedAValidTicketAndProxiesFollowRequests()
    {
        var clip = await coordinator.ItemAsync("clip.mp4");
        // File endpoints take the ticket as a query parameter, even though the Admin client is
        // already signed in.
        var ticket = await TicketAsync(Admin);
        var thumbnail = await Admin.GetAsync($"/api/media/{clip.Id}/thumbnail?ticket={ticket}");
        Assert.Equal("image/jpeg", thumbnail.Content.Headers.ContentType!.MediaType);
        Assert.Equal("video/mp4", (await Admin.GetAsync($"/api/media/{clip.Id}/proxy?ticket={ticket}")).Content.Headers.ContentType!.MediaType);
        // The original is served byte for byte, so the download must equal the file on disk.
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(coordinator.Media, "clip.mp4")), await Admin.GetByteArrayAsync($"/api/media/{clip.Id}/original?ticket={ticket}"));
        // Prefixing x alters the ticket, and leaving it out entirely also gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Admin.GetAsync($"/api/media/{clip.Id}/thumbnail?ticket=x{ticket}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Admin.GetAsync($"/api/media/{clip.Id}/original")).StatusCode);

        var still = await coordinator.ItemAsync("still.jpg");
        // A still takes no proxy, and an unknown resolution such as 999p is refused; both answer
        // Conflict, while a valid 540p request is only Accepted and finishes in the background.
        Assert.Equal(HttpStatusCode.Conflict, (await Admin.PostAsJsonAsync($"/api/media/{still.Id}/proxy", new { resolution = "540p" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Admin.PostAsJsonAsync($"/api/media/{clip.Id}/proxy", new { resolution = "999p" })).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await Admin.PostAsJsonAsync($"/api/media/{clip.Id}/proxy", new { resolution = "540p" })).StatusCode);
        // Polls until the item reports a ready proxy at the requested resolution, after which the
        // proxy file can be fetched again.
        await MediaCoordinator.WaitAsync(async () => await coordinator.ItemAsync("clip.mp4") is { ProxyStatus: ProxyState.Ready, ProxyResolution: "540p" } ? "made" : null);
        Assert.Equal(HttpStatusCode.OK, (await Admin.GetAsync($"/api/media/{clip.Id}/proxy?ticket={ticket}")).StatusCode);

        // Deleting the proxy clears the item's proxy status and puts the folder's proxy state back
        // to Processing, because one of its media now lacks a proxy.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/api/media/{clip.Id}/proxy")).StatusCode);
        Assert.Null((await coordinator.ItemAsync("clip.mp4")).ProxyStatus);
        Assert.Equal(SharedFolderProcessState.Processing, await FolderProxyStateAsync());
        (await Admin.PostAsJsonAsync($"/api/media/{clip.Id}/proxy", new { resolution = "720p" })).EnsureSuccessStatusCode();
        await MediaCoordinator.WaitAsync(async () => await FolderProxyStateAsync() == SharedFolderProcessState.Completed ? "back" : null);
    }

    [Fact]
    public async Task EditorsReadOnlyTheFoldersGrantedToThem()
    {
        var clip = await coordinator.ItemAsync("clip.mp4");
        // The first editor is granted the fixture folder and the second is granted nothing.
        var granted = await EditorAsync("media.one", [coordinator.FolderId]);
        var other = await EditorAsync("media.two", []);
        Assert.Equal(3, (await granted.GetFromJsonAsync<MediaListResponse>("/api/media", Json))!.Total);
        Assert.Equal(HttpStatusCode.OK, (await granted.GetAsync($"/api/media/{clip.Id}/thumbnail?ticket={await TicketAsync(granted)}")).StatusCode);
        Assert.Equal(0, (await other.GetFromJsonAsync<MediaListResponse>("/api/media", Json))!.Total);
        // For an editor without the grant, metadata of the item answers 404 while its thumbnail,
        // even with that editor's own valid ticket, answers 403.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/api/media/{clip.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"/api/media/{clip.Id}/thumbnail?ticket={await TicketAsync(other)}")).StatusCode);
    }

    [Fact]
    public async Task UserTagsAreAddedListedRemovedAndLimited()
    {
        var tone = await coordinator.ItemAsync("tone.wav");
        // The returned list is the item's tags after the call: surrounding spaces are trimmed and
        // the casing first given is kept.
        Assert.Equal(["Sunset"], await AddTagAsync(tone.Id, "  Sunset "));
        // A case-only duplicate is not added, so the list still holds the first spelling.
        Assert.Equal(["Sunset"], await AddTagAsync(tone.Id, "SUNSET"));
        Assert.Equal(["Sunset"], (await coordinator.ItemAsync("tone.wav")).UserTags);
        // Tag filtering and removal both match sunset in lower case against Sunset.
        Assert.Equal("tone.wav", (await coordinator.ListAsync("?tags=sunset")).Items.Single().FileName);
        Assert.Equal(HttpStatusCode.OK, (await Admin.DeleteAsync($"/api/media/{tone.Id}/tags?value=sunset")).StatusCode);
        Assert.Empty((await coordinator.ItemAsync("tone.wav")).UserTags);

        var still = await coordinator.ItemAsync("still.jpg");
        // A name that is only whitespace is refused, and so is a name of 41 characters, which is
        // over the length limit.
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.PostAsJsonAsync($"/api/media/{still.Id}/tags", new { name = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.PostAsJsonAsync($"/api/media/{still.Id}/tags", new { name = new string('x', 41) })).StatusCode);
        // Fifty tags are accepted, because AddTagAsync throws on any failure, and the fifty-first
        // is refused without changing the count.
        for (var index = 0; index < 50; index++) await AddTagAsync(still.Id, "tag" + index);
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.PostAsJsonAsync($"/api/media/{still.Id}/tags", new { name = "one too many" })).StatusCode);
        Assert.Equal(50, (await coordinator.ItemAsync("still.jpg")).UserTags.Count);
    }

    [Fact]
    public async Task ProcessingCountsBucketsAndNamesTheCurrentItem()
    {
        // Before anything new arrives, the status must equal this value: the three fixture files
        // counted and no other work.
        Assert.Equal(new LocalProcessingStatus(0, 0, 0, 3), await ProcessingAsync());

        var bad = Directory.CreateDirectory(Path.Combine(coordinator.Root, "bad")).FullName;
        // 4096 zero bytes carry an mp4 extension but are not media, so processing fails and Failed
        // becomes 1 while Completed stays at 3.
        await File.WriteAllBytesAsync(Path.Combine(bad, "broken.mp4"), new byte[4096]);
        var badId = await coordinator.AddFolderAsync(bad);
        await MediaCoordinator.WaitAsync(async () => await ProcessingAsync() is { Failed: 1, Completed: 3 } ? "failed" : null);
        (await coordinator.LocalAsync(HttpMethod.Delete, $"/api/local/shared-folders/{badId}")).EnsureSuccessStatusCode();
        Assert.Equal(0, (await ProcessingAsync()).Failed);

        // A prepared item of a folder awaiting approval holds the queue, so the next file waits.
        var hold = Directory.CreateDirectory(Path.Combine(coordinator.Root, "hold")).FullName;
        MediaCoordinator.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=64x48", "-frames:v", "1", Path.Combine(hold, "a.png"));
        var holdId = await coordinator.AddFolderAsync(hold);
        // The held image shows up as one waiting item with nothing active.
        await MediaCoordinator.WaitAsync(async () => await ProcessingAsync() is { Waiting: 1, Active: 0 } ? "held" : null);
        MediaCoordinator.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=96x48", "-frames:v", "1", Path.Combine(coordinator.Media, "extra.png"));
        // The second image is in the approved folder, so once it appears in the status it is
        // queued behind the held one; Waiting is 2 because both are counted.
        var queued = await MediaCoordinator.WaitAsync(async () => await ProcessingAsync() is { FileName: "extra.png" } status ? status : null);
        Assert.Equal(("Queued", 2), (queued.Stage, queued.Waiting));

        (await Admin.PostAsync($"/api/shared-folders/{holdId}/approve", null)).EnsureSuccessStatusCode();
        // Approving the hold folder releases both images, giving 3 + 2 = 5 catalogued items;
        // removing the folder and the extra file must bring the total back to 3.
        await MediaCoordinator.WaitAsync(async () => (await coordinator.ListAsync()).Total == 5 ? "done" : null);
        (await Admin.DeleteAsync($"/api/shared-folders/{holdId}")).EnsureSuccessStatusCode();
        File.Delete(Path.Combine(coordinator.Media, "extra.png"));
        await MediaCoordinator.WaitAsync(async () => (await coordinator.ListAsync()).Total == 3 ? "clean" : null);
    }

    [Fact]
    public async Task AdminConnectionReceivesFolderAndMediaChanges()
    {
        var ids = (await coordinator.ListAsync()).Items.Select(item => item.Id).ToList();
        // Every catalogued item must have produced a MediaChanged update and the fixture folder a
        // SharedFolderChanged update on the recorded admin connection.
        await MediaCoordinator.WaitAsync(() => Task.FromResult(ids.All(id => Seen("MediaChanged", id)) && Seen("SharedFolderChanged", coordinator.FolderId) ? "seen" : null), 5);
    }

    [Fact]
    public async Task DeletedFileLeavesTheCatalogue()
    {
        var file = Path.Combine(coordinator.Media, "gone.png");
        MediaCoordinator.Ffmpeg("-f", "lavfi", "-i", "testsrc=size=80x60", "-frames:v", "1", file);
        var gone = await MediaCoordinator.WaitAsync(async () => (await coordinator.ListAsync()).Items.SingleOrDefault(item => item.FileName == "gone.png"));
        // Thumbnails are stored under storage/Thumbnails in a directory named by the item id in D
        // format.
        var thumbnails = Path.Combine(coordinator.Root, "storage", "Thumbnails", gone.Id.ToString("D"));
        Assert.NotEmpty(Directory.GetFiles(thumbnails));

        // A change that cannot be processed queues the file again; deleting it then still removes the committed item.
        await File.WriteAllBytesAsync(file, new byte[4096]);
        // Waits for the failed reprocessing before deleting, so removal is tested while the file
        // is queued again.
        await MediaCoordinator.WaitAsync(async () => await ProcessingAsync() is { Failed: 1 } ? "failed" : null);
        File.Delete(file);
        await MediaCoordinator.WaitAsync(async () => (await coordinator.ListAsync()).Items.Any(item => item.Id == gone.Id) ? null : "removed");
        // Deleting the file removes the committed item, empties its thumbnail directory, and makes
        // its detail endpoint answer 404.
        Assert.Empty(Directory.GetFiles(thumbnails));
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/media/{gone.Id}")).StatusCode);
        // The payload is a JSON string matched by substring, so it only matches when folderId is
        // serialized in camel case with no space after the colon.
        await MediaCoordinator.WaitAsync(() => Task.FromResult(coordinator.Updates.Any(update => update.GetProperty("entityId").GetGuid() == gone.Id &&
            update.GetProperty("payload").GetString()!.Contains($"\"folderId\":\"{coordinator.FolderId}\"")) ? "told" : null), 10);
    }

    /// <summary>
    /// Each client mints its own ticket by POST, and the ticket property of the response is
    /// returned.
    /// </summary>
    private static async Task<string?> TicketAsync(HttpClient client) =>
        (await (await client.PostAsync("/api/auth/media-ticket", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ticket").GetString();

    /// <summary>
    /// Creates an Editor team member with a fixed password, replaces its folder grants with the
    /// given ids, then returns a client signed in as that member; a creation or grant failure
    /// throws.
    /// </summary>
    private async Task<HttpClient> EditorAsync(string username, Guid[] folderIds)
    {
        var member = await (await Admin.PostAsJsonAsync("/api/team-members", new { displayName = username, username, email = username + "@example.com",
            role = "Editor", password = "Media-Editor-Pass1!" })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        (await Admin.PutAsJsonAsync($"/api/team-members/{member.GetProperty("id").GetGuid()}/folders", new { folderIds })).EnsureSuccessStatusCode();
        return await coordinator.LoginAsync(username, "Media-Editor-Pass1!");
    }

    /// <summary>
    /// Scans every recorded update for one with the given type and entity id.
    /// </summary>
    private bool Seen(string type, Guid id) =>
        coordinator.Updates.Any(update => update.GetProperty("type").GetString() == type && update.GetProperty("entityId").GetGuid() == id);

    /// <summary>
    /// Returns the item's whole tag list from the response, not just the added name, and throws on
    /// any non-success status.
    /// </summary>
    private async Task<IReadOnlyList<string>> AddTagAsync(Guid id, string name) =>
        (await (await Admin.PostAsJsonAsync($"/api/media/{id}/tags", new { name })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<List<string>>())!;

    /// <summary>
    /// Reads the coordinator's processing snapshot through the local control API.
    /// </summary>
    private async Task<LocalProcessingStatus> ProcessingAsync() =>
        (await (await coordinator.LocalAsync(HttpMethod.Get, "/api/local/processing")).Content.ReadFromJsonAsync<LocalProcessingStatus>(Json))!;

    /// <summary>
    /// Reads the proxy state of the fixture folder only; Single throws if that folder is not
    /// listed.
    /// </summary>
    private async Task<SharedFolderProcessState?> FolderProxyStateAsync() =>
        (await Admin.GetFromJsonAsync<SharedFoldersResponse>("/api/shared-folders", Json))!.Folders.Single(item => item.Id == coordinator.FolderId).ProxyState;
}
