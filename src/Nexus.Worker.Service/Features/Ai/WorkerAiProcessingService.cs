using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Workers;
using Nexus.MediaProcessing;
using Nexus.Worker.Service.Data;
using Nexus.Worker.Service.Features.Connection;
using Nexus.Worker.Service.Features.Setup;
using Nexus.Worker.Service.Options;

namespace Nexus.Worker.Service.Features.Ai;

/// <summary>
/// Runs the AI analyses the coordinator assigns to this worker, one at a time, over the
/// AiProcessingJobs table: fetch the input artifact, analyze it, post the result.
/// </summary>
public sealed class WorkerAiProcessingService(
	IServiceScopeFactory scopes,
	IMediaAnalyzer analyzer,
	WorkerAiService ai,
	WorkerRuntimeState runtime,
	WorkerOptions options,
	ProcessingFailureJournal failures,
	ILogger<WorkerAiProcessingService> logger,
	TimeProvider clock)
{
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		Converters = { new JsonStringEnumConverter() }
	};

	private readonly object gate = new();
	private (Guid OperationId, CancellationTokenSource Cancellation)? current;

	/// <summary>
	/// Stores an assignment. A resent assignment for the same input keeps its progress; a changed
	/// input or a cancelled row starts over.
	/// </summary>
	public async Task QueueAsync(AnalyzeMediaRequest request, CancellationToken cancellationToken)
	{
		await using var scope = scopes.CreateAsyncScope();
		var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
		var job = await database.AiProcessingJobs.SingleOrDefaultAsync(item => item.OperationId == request.OperationId, cancellationToken);
		if (job is not null && job.State != AiJobState.Cancelled && job.InputArtifactId == request.InputArtifactId &&
			job.InputChecksum == request.InputChecksum)
			return;
		if (job is null)
		{
			job = new AiProcessingJob
			{
				OperationId = request.OperationId,
				InputChecksum = request.InputChecksum,
				TemporaryDirectory = Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot)),
					"temp", "ai", request.OperationId.ToString("D"))
			};
			database.AiProcessingJobs.Add(job);
		}
		else
			DeleteDirectory(job.TemporaryDirectory);
		job.MediaId = request.MediaId;
		job.ProcessingVersion = request.ProcessingVersion;
		job.MediaType = request.MediaType;
		job.InputArtifactId = request.InputArtifactId;
		job.InputArtifactType = request.InputArtifactType;
		job.InputLength = request.InputLength;
		job.InputChecksum = request.InputChecksum;
		job.State = AiJobState.Pending;
		job.ResultJson = null;
		job.Error = null;
		job.Attempt = 0;
		job.NextAttemptAt = null;
		job.UpdatedAt = clock.GetUtcNow();
		await database.SaveChangesAsync(cancellationToken);
	}

	public async Task CancelAsync(CancelMediaAiRequest request, CancellationToken cancellationToken)
	{
		logger.LogInformation("AI operation {OperationId} was cancelled by the Coordinator ({Reason}).", request.OperationId, request.Reason);
		await RemoveAsync(item => item.OperationId == request.OperationId, cancellationToken);
	}

	public Task CancelAllAsync(CancellationToken cancellationToken) => RemoveAsync(item => true, cancellationToken);

	/// <summary>The operations this worker holds, at most AiOperationInventoryItem.MaxItems.</summary>
	public async Task<IReadOnlyList<AiOperationInventoryItem>> InventoryAsync(CancellationToken cancellationToken)
	{
		await using var scope = scopes.CreateAsyncScope();
		// SQLite cannot order by DateTimeOffset, so the oldest first are picked here.
		return (await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().AiProcessingJobs.AsNoTracking()
			.Where(item => item.State != AiJobState.Cancelled)
			.ToListAsync(cancellationToken))
			.OrderBy(item => item.UpdatedAt)
			.Take(AiOperationInventoryItem.MaxItems)
			.Select(item => new AiOperationInventoryItem(item.OperationId, item.MediaId, item.ProcessingVersion))
			.ToList();
	}

	public async Task<int> ActiveCountAsync(CancellationToken cancellationToken)
	{
		await using var scope = scopes.CreateAsyncScope();
		return await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().AiProcessingJobs.AsNoTracking()
			.CountAsync(item => item.State != AiJobState.Cancelled, cancellationToken);
	}

	/// <summary>
	/// At startup: work cut off mid-way starts over, and cancelled rows are cleared.
	/// </summary>
	public async Task ResumeAsync(CancellationToken cancellationToken)
	{
		await RemoveAsync(item => item.State == AiJobState.Cancelled, cancellationToken);
		await using var scope = scopes.CreateAsyncScope();
		var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
		foreach (var job in await database.AiProcessingJobs
			.Where(item => item.State == AiJobState.Downloading || item.State == AiJobState.Analyzing)
			.ToListAsync(cancellationToken))
		{
			job.State = AiJobState.Pending;
			job.UpdatedAt = clock.GetUtcNow();
		}
		await database.SaveChangesAsync(cancellationToken);
	}

	/// <summary>
	/// One pass: posts a finished result if one waits, otherwise runs the oldest due job. Needs the
	/// coordinator connection; analysis also needs AI to be ready here.
	/// </summary>
	public async Task RunOnceAsync(CancellationToken cancellationToken)
	{
		if (!runtime.IsOnline || runtime.TransferToken is null)
			return;
		await using var scope = scopes.CreateAsyncScope();
		var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
		var settings = await database.Settings.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
		if (settings is null)
			return;
		var now = clock.GetUtcNow();
		var job = (await database.AiProcessingJobs
			.Where(item => item.State == AiJobState.ResultReady || item.State == AiJobState.Pending)
			.ToListAsync(cancellationToken))
			.Where(item => item.NextAttemptAt is null || item.NextAttemptAt <= now)
			.OrderBy(item => item.State == AiJobState.ResultReady ? 0 : 1)
			.ThenBy(item => item.UpdatedAt)
			.FirstOrDefault();
		if (job is null || job.State == AiJobState.Pending && !await ai.IsReadyAsync(cancellationToken))
			return;
		using var client = CoordinatorClient.CreatePinnedClient(settings.CoordinatorAddress, settings.CoordinatorCertificateFingerprint);
		client.DefaultRequestHeaders.Add("X-Nexus-Worker-Id", settings.WorkerId.ToString("D"));
		client.DefaultRequestHeaders.Add("X-Nexus-Worker-Token", runtime.TransferToken);
		using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		lock (gate)
			current = (job.OperationId, cancellation);
		try
		{
			if (job.State == AiJobState.Pending)
				await AnalyzeAsync(database, client, job, cancellation.Token);
			if (job.State == AiJobState.ResultReady)
				await PostAsync(database, client, job, cancellation.Token);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// Cancelled by the coordinator while running; RemoveAsync has already dropped the row.
		}
		catch (Exception error) when (error is HttpRequestException or IOException)
		{
			// The coordinator could not be reached or the transfer broke: the job waits and is
			// tried again, starting from its last finished step.
			job.State = job.ResultJson is null ? AiJobState.Pending : AiJobState.ResultReady;
			job.Attempt++;
			job.NextAttemptAt = clock.GetUtcNow() + TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Min(job.Attempt - 1, 5))));
			job.Error = error.Message;
			job.UpdatedAt = clock.GetUtcNow();
			await database.SaveChangesAsync(CancellationToken.None);
			logger.LogWarning(error, "Worker AI operation {OperationId} attempt {Attempt} will be retried.", job.OperationId, job.Attempt);
		}
		finally
		{
			lock (gate)
				current = null;
		}
	}

	private async Task AnalyzeAsync(WorkerDbContext database, HttpClient client, AiProcessingJob job, CancellationToken cancellationToken)
	{
		job.State = AiJobState.Downloading;
		job.UpdatedAt = clock.GetUtcNow();
		await database.SaveChangesAsync(cancellationToken);
		Directory.CreateDirectory(job.TemporaryDirectory);
		var input = Path.Combine(job.TemporaryDirectory, "input");
		using (var response = await client.GetAsync($"/api/worker-transfers/ai/artifacts/{job.InputArtifactId:D}", HttpCompletionOption.ResponseHeadersRead, cancellationToken))
		{
			// A conflict means the coordinator no longer assigns this input to this worker.
			if (response.StatusCode == HttpStatusCode.Conflict)
			{
				logger.LogInformation("AI operation {OperationId} is no longer assigned to this Worker.", job.OperationId);
				await RemoveAsync(item => item.OperationId == job.OperationId, cancellationToken);
				return;
			}
			response.EnsureSuccessStatusCode();
			await using var output = File.Create(input);
			await response.Content.CopyToAsync(output, cancellationToken);
		}
		MediaAiResult result;
		try
		{
			await using (var stream = File.OpenRead(input))
			{
				if (stream.Length != job.InputLength ||
					!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)), job.InputChecksum, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("The AI input received does not match its checksum.");
			}
			job.State = AiJobState.Analyzing;
			job.UpdatedAt = clock.GetUtcNow();
			await database.SaveChangesAsync(cancellationToken);
			var analysis = await analyzer.AnalyzeAsync(input, job.MediaType switch
			{
				Nexus.Contracts.Media.MediaFileType.Image => MediaFileType.Image,
				Nexus.Contracts.Media.MediaFileType.Audio => MediaFileType.Audio,
				_ => MediaFileType.Video,
			}, cancellationToken);
			result = new MediaAiResult(job.OperationId, job.MediaId, job.ProcessingVersion, job.InputChecksum,
				analysis.Tags.Select(tag => new MediaAiTag(tag.Value, tag.Category, tag.Confidence, tag.Embedding)).ToList(),
				analysis.Transcript!, analysis.Summary!, null);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			// The failure is the result: the coordinator stores it and decides about a retry.
			await failures.RecordAsync("AI", job.MediaId, job.OperationId, job.Attempt, error.Message, error, null, CancellationToken.None);
			logger.LogError(error, "Worker AI operation {OperationId} failed.", job.OperationId);
			result = new MediaAiResult(job.OperationId, job.MediaId, job.ProcessingVersion, job.InputChecksum, [], null!, null!,
				error.Message[..Math.Min(error.Message.Length, 1000)]);
		}
		DeleteDirectory(job.TemporaryDirectory);
		job.ResultJson = JsonSerializer.Serialize(result, Json);
		job.Error = result.Error;
		job.State = AiJobState.ResultReady;
		job.UpdatedAt = clock.GetUtcNow();
		await database.SaveChangesAsync(cancellationToken);
	}

	/// <summary>
	/// Any confirmation ends the job here: committed, already committed, stale or cancelled, the
	/// coordinator holds what follows. A refused body is not sent again.
	/// </summary>
	private async Task PostAsync(WorkerDbContext database, HttpClient client, AiProcessingJob job, CancellationToken cancellationToken)
	{
		using var content = new StringContent(job.ResultJson!, System.Text.Encoding.UTF8, "application/json");
		using var response = await client.PostAsync("/api/worker-transfers/ai/result", content, cancellationToken);
		if (response.StatusCode == HttpStatusCode.BadRequest)
			logger.LogError("The Coordinator refused the AI result of operation {OperationId}: {Error}", job.OperationId, await response.Content.ReadAsStringAsync(cancellationToken));
		else
		{
			response.EnsureSuccessStatusCode();
			var confirmation = await response.Content.ReadFromJsonAsync<MediaAiCommitConfirmation>(Json, cancellationToken);
			logger.LogInformation("AI operation {OperationId} result: {Disposition}.", job.OperationId, confirmation?.Disposition);
		}
		database.AiProcessingJobs.Remove(job);
		await database.SaveChangesAsync(cancellationToken);
	}

	private async Task RemoveAsync(System.Linq.Expressions.Expression<Func<AiProcessingJob, bool>> filter, CancellationToken cancellationToken)
	{
		await using var scope = scopes.CreateAsyncScope();
		var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
		var jobs = await database.AiProcessingJobs.Where(filter).ToListAsync(cancellationToken);
		foreach (var job in jobs)
		{
			lock (gate)
				if (current?.OperationId == job.OperationId)
					current.Value.Cancellation.Cancel();
			DeleteDirectory(job.TemporaryDirectory);
		}
		database.AiProcessingJobs.RemoveRange(jobs);
		await database.SaveChangesAsync(cancellationToken);
	}

	private static void DeleteDirectory(string path)
	{
		try
		{
			if (Directory.Exists(path))
				Directory.Delete(path, true);
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}
}
