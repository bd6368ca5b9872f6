/*
 * Exposes the worker's AI feature by keeping the AiEnabled flag in the settings row and driving
 * AiModelProvisioner to probe, start, retry, cancel or import models. Each database access opens
 * its own scope, so no context lives between calls. Status results pair the provisioner's status
 * with the stored flag; the local form also carries the provisioner's preparation message.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Ai;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Workers;
using Nexus.MediaProcessing;
using Nexus.Worker.Service.Data;

namespace Nexus.Worker.Service.Features.Ai;

public sealed class WorkerAiService
{
	private readonly IServiceScopeFactory scopes;
	private readonly AiModelProvisioner models;

	public WorkerAiService(IServiceScopeFactory scopes, AiModelProvisioner models)
	{
		this.scopes = scopes;
		this.models = models;
	}

	public async Task<LocalAiStatus> ReadAsync(CancellationToken cancellationToken) => await ReadLocalAsync(cancellationToken);

	public async Task<AiMachineStatus> ReadMachineStatusAsync(CancellationToken cancellationToken)
	{
		await models.ProbeCapabilityAsync(cancellationToken);
		var enabled = await EnabledAsync(cancellationToken);
		return ToMachine(models.ReadStatus(enabled), enabled);
	}

	public async Task<bool> IsReadyAsync(CancellationToken cancellationToken) =>
		await EnabledAsync(cancellationToken) && models.ReadStatus(true).State == AiModelReadiness.Ready;

	public async Task<LocalAiStatus> SetAsync(bool enabled, CancellationToken cancellationToken)
	{
		await using var scope = scopes.CreateAsyncScope();
		var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
		var settings = await database.Settings.SingleOrDefaultAsync(cancellationToken) ??
			throw new InvalidOperationException("Pair the Worker before enabling AI.");
		settings.AiEnabled = enabled;
		await database.SaveChangesAsync(cancellationToken);
		// Startup runs without being awaited and with no token, so the call returns at once and
		// provisioning is not cut short when this request is cancelled.
		if (enabled) _ = models.EnsureStartedAsync(CancellationToken.None);
		return ToLocal(models.ReadStatus(enabled), enabled);
	}

	public async Task<LocalAiStatus> SetupAsync(CancellationToken cancellationToken)
	{
		await EnableAsync(cancellationToken);
		_ = models.EnsureStartedAsync(CancellationToken.None);
		return ToLocal(models.ReadStatus(true), true);
	}

	public async Task<LocalAiStatus> RetryAsync(CancellationToken cancellationToken)
	{
		await EnableAsync(cancellationToken);
		// The retry task is neither awaited nor kept, so it runs on after the status is returned.
		models.RetryAsync(CancellationToken.None);
		return ToLocal(models.ReadStatus(true), true);
	}

	public async Task<LocalAiStatus> CancelAsync(CancellationToken cancellationToken)
	{
		// The flag is cleared before the models are cancelled, so a resume in between sees AI off.
		await SetEnabledAsync(false, cancellationToken);
		await models.CancelAsync(cancellationToken);
		return ToLocal(models.ReadStatus(false), false);
	}

	public async Task<LocalAiStatus> ImportAsync(string sourceDirectory, CancellationToken cancellationToken)
	{
		// The import starts before the flag is cleared and is awaited afterwards, so both run
		// together; if either throws, the catch cancels the provisioner with no token and
		// rethrows.
		var importing = models.ImportAsync(sourceDirectory, cancellationToken);
		try
		{
			await SetEnabledAsync(false, cancellationToken);
			await importing;
			// AI is switched back on only if the import left the models Ready; otherwise the flag
			// stays off.
			var ready = models.ReadStatus(true).State == AiModelReadiness.Ready;
			if (ready) await SetEnabledAsync(true, cancellationToken);
			return ToLocal(models.ReadStatus(ready), ready);
		}
		catch
		{
			await models.CancelAsync(CancellationToken.None);
			throw;
		}
	}

	public async Task ResumeAsync(CancellationToken cancellationToken)
	{
		// With no settings row the flag reads false, so nothing starts on an unpaired worker.
		if (await EnabledAsync(cancellationToken)) await models.EnsureStartedAsync(cancellationToken);
	}

	/// <summary>
	/// Reads only the flag, without tracking; an empty table yields false rather than an error.
	/// </summary>
	private async Task<bool> EnabledAsync(CancellationToken cancellationToken)
	{
		await using var scope = scopes.CreateAsyncScope();
		return await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().Settings
			.AsNoTracking()
			.Select(item => item.AiEnabled)
			.SingleOrDefaultAsync(cancellationToken);
	}

	private async Task EnableAsync(CancellationToken cancellationToken) => await SetEnabledAsync(true, cancellationToken);

	/// <summary>
	/// Loads the tracked row so the change is saved; throws when the worker has no settings row.
	/// </summary>
	private async Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken)
	{
		await using var scope = scopes.CreateAsyncScope();
		var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
		var settings = await database.Settings.SingleOrDefaultAsync(cancellationToken) ??
			throw new InvalidOperationException("Pair the Worker before setting up AI.");
		settings.AiEnabled = enabled;
		await database.SaveChangesAsync(cancellationToken);
	}

	/// <summary>
	/// States become their enum names, and each preparation group becomes a tuple of name, state,
	/// ready bytes and total bytes.
	/// </summary>
	private static AiMachineStatus ToMachine(AiModelStatus status, bool enabled) => AiMachineStatus.From(enabled,
		status.State.ToString(), status.DownloadedBytes, status.TotalBytes, status.Error, status.PreparationGroups.Select(group =>
		(group.Name, group.State.ToString(), group.ReadyBytes, group.TotalBytes)));

	private async Task<LocalAiStatus> ReadLocalAsync(CancellationToken cancellationToken)
	{
		await models.ProbeCapabilityAsync(cancellationToken);
		var enabled = await EnabledAsync(cancellationToken);
		return ToLocal(models.ReadStatus(enabled), enabled);
	}

	private LocalAiStatus ToLocal(AiModelStatus status, bool enabled)
	{
		var ai = ToMachine(status, enabled);
		return new(ai.Enabled, ai.State, ai.DownloadedBytes, ai.TotalBytes, ai.Error, ai.PreparationGroups, models.PreparationMessage);
	}
}
