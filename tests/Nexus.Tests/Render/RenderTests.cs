/*
 * Tests the render pipeline end to end through the shared RenderCoordinator fixture. The editor
 * submits renders of the catalogued clip, and the tests act as the render agent by claiming,
 * completing or failing them. Results are read back as jobs, reviews and published media. Every
 * test shares one coordinator, agent ID and editor, so tests that leave a job queued or claimed
 * cancel it at the end; otherwise a later ClaimAsync or the no-queued-jobs check would meet it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Contracts.DaVinci;
using Nexus.Contracts.Reviews;

namespace Nexus.Tests.Render;

public sealed class RenderTests(RenderCoordinator coordinator) : IClassFixture<RenderCoordinator>
{
    private static readonly JsonSerializerOptions Json = RenderCoordinator.Json;

    [Fact]
    public async Task MediaListAndRenderEngineFollowTheAgent()
    {
        // 64 characters is a SHA-256 digest in hex, the same form SubmitAsync sends for the
        // project.
        Assert.Equal("Original", coordinator.Source.MediaKind);
        Assert.Equal(64, coordinator.Source.SourceChecksum!.Length);

        // Each unavailable report carries a reason, and the engine status follows it: one reason
        // gives InstallRequired, the other makes the endpoint answer 503.
        await coordinator.ReportAgentAsync(false, "DaVinci Resolve Studio is not installed.");
        Assert.Equal("InstallRequired", (await EngineAsync()).State);
        await coordinator.ReportAgentAsync(false, "DaVinci Resolve scripting is unavailable.");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await coordinator.Editor.GetAsync("/api/davinci/render-engine")).StatusCode);
        await coordinator.ReportAgentAsync(true);
        Assert.Equal("Ready", (await EngineAsync()).State);
    }

    [Fact]
    public async Task SubmissionIsIdempotentListedCancelledAndRetried()
    {
        // With the agent unavailable nothing is claimed, so the job stays Queued for the
        // assertions below.
        await coordinator.ReportAgentAsync(false, "DaVinci Resolve is unavailable.");
        var submissionId = Guid.NewGuid();
        var job = await JobFromAsync(await coordinator.SubmitAsync(submissionId));
        // Resubmitting with the same submission ID returns the existing job instead of creating a
        // second one.
        Assert.Equal(job.RenderJobId, (await JobFromAsync(await coordinator.SubmitAsync(submissionId))).RenderJobId);
        Assert.Equal("Queued", (await coordinator.JobAsync(job.RenderJobId)).State);

        var cancelled = await JobFromAsync(await coordinator.Editor.PostAsync($"/api/davinci/render-jobs/{job.RenderJobId}/cancel", null));
        // Cancelling a queued job marks it Failed, not removed, and leaves it retryable.
        Assert.Equal(("Failed", "Render cancelled.", true), (cancelled.State, cancelled.Error, cancelled.CanRetry));
        var retried = await JobFromAsync(await coordinator.Editor.PostAsync($"/api/davinci/render-jobs/{job.RenderJobId}/retry", null));
        // A retry puts the job back in the queue with its attempt count reset to 0.
        Assert.Equal(("Queued", 0), (retried.State, retried.AttemptCount));
        // Cleanup, so the requeued job is not claimed by another test.
        await coordinator.Editor.PostAsync($"/api/davinci/render-jobs/{job.RenderJobId}/cancel", null);
    }

    [Fact]
    public async Task RenderOutputBecomesAnEditedItemWithAPendingReview()
    {
        var job = await RenderAsync();

        // Progress is cast to double? so the tuple matches the nullable property's type.
        Assert.Equal(("Completed", (double?)100, "Pending"), (job.State, job.Progress, job.Review!.State));
        // Cut is the output name SubmitAsync passes, so the file name is derived from it.
        Assert.StartsWith("Cut", job.Output!.FileName);
        var review = (await coordinator.Editor.GetFromJsonAsync<ReviewDetailResponse>($"/api/reviews/{job.Review.ReviewId}", Json))!;
        Assert.Equal(job.Output.MediaId, review.Review.WorkspaceOutputId);
        // The note SubmitAsync sends with the job, Please look, becomes the review's only comment.
        Assert.Equal("Please look", Assert.Single(review.Comments).Body);
    }

    [Fact]
    public async Task ReviewsTakeCommentsAndOnlyAdminsDecide()
    {
        var job = await RenderAsync();
        var reviewId = job.Review!.ReviewId;
        Assert.Contains((await coordinator.Editor.GetFromJsonAsync<ReviewListResponse>("/api/reviews", Json))!.Items, item => item.ReviewId == reviewId);
        var commented = await (await coordinator.Editor.PostAsJsonAsync($"/api/reviews/{reviewId}/comments", new AddReviewCommentRequest("Second pass"))).Content.ReadFromJsonAsync<ReviewDetailResponse>(Json);
        // Two comments: the submission note plus Second pass.
        Assert.Equal(2, commented!.Comments.Count);
        // Published means listed in /api/media; the output stays hidden while the review is
        // pending.
        Assert.False(await PublishedAsync(job.Output!.MediaId));

        Assert.Equal(HttpStatusCode.Forbidden, (await DecideAsync(coordinator.Editor, reviewId, "Approved")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await DecideAsync(coordinator.Admin, reviewId, "Approved")).StatusCode);
        Assert.True(await PublishedAsync(job.Output.MediaId));
    }

    [Fact]
    public async Task SubmissionRejectsUnsupportedFormatsAndStaleSources()
    {
        // Agent down, so a job wrongly created by either request would show as Queued at the end.
        await coordinator.ReportAgentAsync(false, "DaVinci Resolve is unavailable.");
        var format = await coordinator.SubmitAsync(Guid.NewGuid(), format: "avi");
        Assert.Equal(HttpStatusCode.BadRequest, format.StatusCode);
        // A checksum other than the catalogued one makes the source reference stale.
        var stale = await coordinator.SubmitAsync(Guid.NewGuid(), checksum: new string('0', 64));
        Assert.Contains("no longer matches", await stale.Content.ReadAsStringAsync());
        // Neither rejected submission left a job. This also relies on every other test cancelling
        // its queued jobs.
        Assert.DoesNotContain((await coordinator.Editor.GetFromJsonAsync<List<RenderJobResponse>>("/api/davinci/render-jobs?scope=mine", Json))!,
            job => job.State == "Queued");
    }

    [Fact]
    public async Task FailedRenderIsRequeuedWithBackoff()
    {
        // No unavailable report here: ClaimAsync reports the agent available before claiming.
        var job = await JobFromAsync(await coordinator.SubmitAsync(Guid.NewGuid()));
        var assignment = await coordinator.ClaimAsync();
        await coordinator.LocalAsync(HttpMethod.Post, $"/api/local/render-agent/{coordinator.AgentId}/{assignment.OperationId}/fail", new { error = "Timeline is empty." });

        // The failure counts as attempt 1 and the job returns to the queue instead of failing.
        var retry = await RenderCoordinator.WaitAsync(async () => await coordinator.JobAsync(job.RenderJobId) is { State: "Queued", AttemptCount: 1 } queued ? queued : null);
        Assert.Equal(("AutomaticRetry", "Retrying after: Timeline is empty."), (retry.StatusCode, retry.Error));
        // The next attempt is scheduled between 5 and 15 seconds ahead, the backoff for a first
        // failure.
        Assert.InRange((retry.NextAttemptAt!.Value - DateTimeOffset.UtcNow).TotalSeconds, 5, 15);
        await coordinator.Editor.PostAsync($"/api/davinci/render-jobs/{job.RenderJobId}/cancel", null);
    }

    [Fact]
    public async Task CancellingARenderingJobWithdrawsItFromTheAgent()
    {
        var job = await JobFromAsync(await coordinator.SubmitAsync(Guid.NewGuid()));
        var assignment = await coordinator.ClaimAsync();
        // Claiming moves the job from Queued to Rendering.
        Assert.Equal("Rendering", (await coordinator.JobAsync(job.RenderJobId)).State);

        await coordinator.Editor.PostAsync($"/api/davinci/render-jobs/{job.RenderJobId}/cancel", null);
        // The withdrawal is seen from the agent's side: its operation URL answers 404 once the
        // cancel reaches it.
        await RenderCoordinator.WaitAsync(async () => (await coordinator.LocalAsync(HttpMethod.Get,
            $"/api/local/render-agent/{coordinator.AgentId}/{assignment.OperationId}")).StatusCode == HttpStatusCode.NotFound ? "gone" : null);
        Assert.Equal(("Failed", "Render cancelled."), ((await coordinator.JobAsync(job.RenderJobId)).State, (await coordinator.JobAsync(job.RenderJobId)).Error));
    }

    [Fact]
    public async Task ReviewDecisionsRecordEachTransitionAndRejectionUnpublishes()
    {
        var job = await RenderAsync();
        var reviewId = job.Review!.ReviewId;
        // An unknown state is refused and is not recorded among the decisions checked below.
        Assert.Equal(HttpStatusCode.BadRequest, (await DecideAsync(coordinator.Admin, reviewId, "Maybe")).StatusCode);
        await DecideAsync(coordinator.Admin, reviewId, "Approved");
        // The approval notice names the render job that made the output.
        await RenderCoordinator.WaitAsync(() => Task.FromResult(coordinator.Updates.Any(update => update.GetProperty("type").GetString() == "ReviewChanged" &&
            update.GetProperty("entityId").GetGuid() == reviewId && update.GetProperty("payload").GetString()!.Contains($"\"renderJobId\":\"{job.RenderJobId}\"")) ? "told" : null), 10);
        // Lowercase rejected is accepted, so state names are matched without regard to case.
        var rejected = await (await DecideAsync(coordinator.Admin, reviewId, "rejected")).Content.ReadFromJsonAsync<ReviewDetailResponse>(Json);

        Assert.Equal(["Pending>Approved", "Approved>Rejected"], rejected!.Decisions.Select(item => item.PreviousState + ">" + item.NewState));
        // Version 3 after two accepted decisions.
        Assert.Equal(("Rejected", 3L), (rejected.Review.State, rejected.Review.Version));
        // Rejection takes the previously approved output back out of the media list.
        Assert.False(await PublishedAsync(job.Output!.MediaId));
    }

    /// <summary>
    /// Drives one job to Completed: submit, claim, render and complete as the agent, then poll the
    /// editor's job list.
    /// </summary>
    private async Task<RenderJobResponse> RenderAsync()
    {
        var job = await JobFromAsync(await coordinator.SubmitAsync(Guid.NewGuid()));
        var assignment = await coordinator.ClaimAsync();
        // The assignment must point at the catalogued clip as a file that exists on disk.
        Assert.True(File.Exists(Assert.Single(assignment.Sources).OriginalFilePath));
        await coordinator.CompleteAsync(assignment);
        return await RenderCoordinator.WaitAsync(async () => await coordinator.JobAsync(job.RenderJobId) is { State: "Completed" } done ? done : null);
    }

    private async Task<RenderEngineStatusResponse> EngineAsync() =>
        (await coordinator.Editor.GetFromJsonAsync<RenderEngineStatusResponse>("/api/davinci/render-engine", Json))!;

    /// <summary>
    /// EnsureSuccessStatusCode makes a refused request fail the test here rather than at
    /// deserialization.
    /// </summary>
    private static async Task<RenderJobResponse> JobFromAsync(HttpResponseMessage response) =>
        (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<RenderJobResponse>(Json))!;

    /// <summary>
    /// The decision is sent with an empty note.
    /// </summary>
    private static Task<HttpResponseMessage> DecideAsync(HttpClient client, Guid reviewId, string state) =>
        client.PutAsJsonAsync($"/api/reviews/{reviewId}/decision", new SetReviewDecisionRequest(state, ""));

    private async Task<bool> PublishedAsync(Guid mediaId)
    {
        var media = await coordinator.Editor.GetFromJsonAsync<JsonElement>("/api/media", Json);
        return media.GetProperty("items").EnumerateArray().Any(item => item.GetProperty("id").GetGuid() == mediaId);
    }
}
