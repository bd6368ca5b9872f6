/*
 * Runs end-to-end AI checks against the coordinator and worker processes that the shared
 * AiServices fixture started. Each check polls through CoordinatorHost.WaitAsync: a probe returns
 * null to keep waiting and any other value to stop. The checks cover AI readiness and model import
 * over local control, tagging of the fixture's two pictures, and search by meaning. Because the
 * processes are shared, a test that turns the coordinator's AI off turns it back on in a finally
 * block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Workers;
using Nexus.Tests.Coordinator;

namespace Nexus.Tests.Ai;

/// <summary>
/// xUnit gives every test in this class the same AiServices instance, so the running processes and
/// their settings carry over from one test to the next.
/// </summary>
public sealed class AiJobTests(AiServices services) : IClassFixture<AiServices>
{
    [Fact]
    public async Task LocalAiControlReachesReadyAndImportsOnlyACompleteFolder()
    {
        // false addresses the coordinator's local-control port and true the worker's, so both
        // machines must report Ready with the same two preparation groups.
        foreach (var worker in new[] { false, true })
        {
            var status = await ReadyAsync(worker);
            Assert.True(status.Enabled);
            Assert.Equal(["Text embedding", "Vision tagging"], status.PreparationGroups.Select(group => group.Name));
        }

        var folder = Path.Combine(services.Root, "import");
        // Only three of the four model files are copied; vision/labels.txt is left out, so the
        // first import below sees an incomplete folder.
        foreach (var file in new[] { "embedding/model.onnx", "embedding/vocab.txt", "vision/model.onnx" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.Copy(Path.Combine(services.Root, "data", "ai-models", file), Path.Combine(folder, file));
        }
        // The incomplete but absolute folder is refused with Conflict. The relative path on the
        // next line is refused earlier, with BadRequest.
        Assert.Equal(HttpStatusCode.Conflict, (await services.LocalAsync(false, HttpMethod.Post, "/api/local/ai/import", new ImportLocalAiRequest(folder))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await services.LocalAsync(false, HttpMethod.Post, "/api/local/ai/import", new ImportLocalAiRequest("relative"))).StatusCode);
        File.Copy(Path.Combine(services.Root, "data", "ai-models", "vision", "labels.txt"), Path.Combine(folder, "vision", "labels.txt"));
        // Once labels.txt is copied in, the worker accepts the same folder and reports Ready with
        // preparation complete in the import response itself.
        var imported = await services.AiAsync(true, HttpMethod.Post, "/import", new ImportLocalAiRequest(folder));
        Assert.Equal((true, AiReadiness.Ready, true), (imported.Enabled, imported.State, imported.PreparationComplete));

        // Cancel leaves the coordinator's AI disabled and retry enables it again. ReadyAsync then
        // waits for the coordinator so the later tests find it Ready.
        Assert.False((await services.AiAsync(false, HttpMethod.Post, "/cancel")).Enabled);
        Assert.True((await services.AiAsync(false, HttpMethod.Post, "/retry")).Enabled);
        await ReadyAsync(false);
    }

    [Fact]
    public async Task NewMediaGetTagsLocallyAndOnTheWorkerAndRetryRerunsThem()
    {
        // TaggedAsync waits until the picture is Ready with at least one tag, so a picture still
        // in analysis does not fail the Contains checks.
        var first = await TaggedAsync("first.png");
        Assert.Contains("green grass", Tags(first));
        Assert.Contains("sunset", Tags(await TaggedAsync("second.png")));

        // With the coordinator's AI off, only the worker can run the retried analysis.
        await services.AiAsync(false, HttpMethod.Put, "", new SetLocalAiRequest(false));
        try
        {
            // The first worker in the admin list is the one worker the fixture paired. Its
            // reported aiReadiness must read "Ready" before the retry, or no machine could take
            // the job.
            await CoordinatorHost.WaitAsync(async () => (await services.Admin.GetFromJsonAsync<JsonElement>("/api/workers", AiServices.Json))
                .GetProperty("workers")[0].GetProperty("systemInformation").GetProperty("aiReadiness").GetString() == "Ready" ? "ready" : null, 120);
            var id = first.GetProperty("id").GetGuid();
            // The retry is accepted with 202 and runs in the background, so the result is polled
            // for below.
            Assert.Equal(HttpStatusCode.Accepted, (await services.Admin.PostAsync($"/api/media/{id}/ai/retry", null)).StatusCode);
            // The item is read in several queries, so a commit landing between them can show Ready
            // a moment before its tags: wait for both.
            var again = await CoordinatorHost.WaitAsync<JsonElement?>(async () =>
                await services.Admin.GetFromJsonAsync<JsonElement>($"/api/media/{id}", AiServices.Json) is var item &&
                item.GetProperty("aiStatus").GetString() == "Ready" && item.GetProperty("aiTags").GetArrayLength() > 0 ? item : null, 120);
            Assert.Contains("green grass", Tags(again!.Value));
        }
        finally
        {
            // AI is switched back on even when an assertion fails, so the tests that follow see
            // the coordinator as the fixture left it.
            await services.AiAsync(false, HttpMethod.Put, "", new SetLocalAiRequest(true));
        }
    }

    [Fact]
    public async Task SearchFindsByMeaningAboveTheCosineThreshold()
    {
        // Both pictures must be tagged first, or the search could miss them for lack of tags
        // rather than for lack of meaning.
        await TaggedAsync("first.png");
        await TaggedAsync("second.png");
        // "lawn" is in no tag and no file name; it is close to "green grass" only.
        Assert.Equal(["first.png"], (await services.MediaAsync("lawn")).Select(item => item.GetProperty("fileName").GetString()));
        // Only the top-ranked result is checked for "dusk", so other items may follow it in the
        // list.
        Assert.Equal("second.png", (await services.MediaAsync("dusk"))[0].GetProperty("fileName").GetString());
    }

    /// <summary>
    /// The property pattern yields the status only when it is Ready and preparation is complete;
    /// any other status gives null and keeps WaitAsync polling.
    /// </summary>
    private Task<LocalAiStatus> ReadyAsync(bool worker) => CoordinatorHost.WaitAsync(async () =>
        await services.AiAsync(worker, HttpMethod.Get) is { State: AiReadiness.Ready, PreparationComplete: true } status ? status : null, 60);

    /// <summary>
    /// FirstOrDefault on JsonElement gives a default element whose ValueKind is Undefined, so the
    /// ValueKind check turns "not found" into null for WaitAsync.
    /// </summary>
    private async Task<JsonElement> TaggedAsync(string fileName) => (await CoordinatorHost.WaitAsync<JsonElement?>(async () =>
        (await services.MediaAsync()).FirstOrDefault(item => item.GetProperty("fileName").GetString() == fileName &&
            item.GetProperty("aiStatus").GetString() == "Ready" && item.GetProperty("aiTags").GetArrayLength() > 0) is { ValueKind: JsonValueKind.Object } item ? item : null, 120))!.Value;

    /// <summary>
    /// Tag names are returned in the order the API lists them.
    /// </summary>
    private static List<string?> Tags(JsonElement item) =>
        item.GetProperty("aiTags").EnumerateArray().Select(tag => tag.GetString()).ToList();
}
