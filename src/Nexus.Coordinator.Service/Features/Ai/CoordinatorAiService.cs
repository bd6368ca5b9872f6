/*
 * Turns the stored AI switch and the model provisioner's progress into status records, and carries
 * out the enable, disable, retry, cancel and import requests. The switch lives in the Settings row
 * and is copied into the runtime settings file under DataRoot whenever it changes. Several
 * requests start model work without awaiting it, so the status they return shows the state just
 * after the request, not the finished result.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Ai;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Media;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Configuration;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Options;
using Nexus.MediaProcessing;

namespace Nexus.Coordinator.Service.Features.Ai;

public sealed class CoordinatorAiService(
    CoordinatorDbContext database,
    AiModelProvisioner models,
    CoordinatorOptions options)
{
    private readonly CoordinatorDbContext _database = database;
    private readonly AiModelProvisioner _models = models;
    private readonly CoordinatorOptions _options = options;

    public async Task<LocalAiStatus> ReadAsync(CancellationToken cancellationToken)
        => await ReadLocalAsync(cancellationToken);

    public Task<AiMachineStatus> ReadMachineStatusAsync(CancellationToken cancellationToken)
        => MachineStatusAsync(cancellationToken);

    /// <summary>
    /// Both conditions must hold: the stored switch is on and the models report Ready.
    /// </summary>
    public async Task<bool> IsReadyAsync(CancellationToken cancellationToken)
        => await EnabledAsync(cancellationToken)
            && _models.ReadStatus(true).State is AiModelReadiness.Ready;

    public async Task<LocalAiStatus> SetAsync(bool enabled, CancellationToken cancellationToken)
    {
        await SetEnabledAsync(enabled, cancellationToken);
        // This call is not awaited, so the request returns once the switch is saved while
        // preparation continues in the background.
        if (enabled)
            _ = _models.EnsureStartedAsync();
        return ToLocal(_models.ReadStatus(enabled), enabled);
    }

    public async Task<LocalAiStatus> SetupAsync(CancellationToken cancellationToken)
    {
        await SetEnabledAsync(true, cancellationToken);
        _ = _models.EnsureStartedAsync();
        return ToLocal(_models.ReadStatus(true), true);
    }

    public async Task<LocalAiStatus> RetryAsync(CancellationToken cancellationToken)
    {
        await SetEnabledAsync(true, cancellationToken);
        _ = _models.RetryAsync();
        return ToLocal(_models.ReadStatus(true), true);
    }

    /// <summary>
    /// Model work is cancelled and awaited before the switch is saved as off.
    /// </summary>
    public async Task<LocalAiStatus> CancelAsync(CancellationToken cancellationToken)
    {
        await _models.CancelAsync(cancellationToken);
        await SetEnabledAsync(false, cancellationToken);
        return ToLocal(_models.ReadStatus(false), false);
    }

    public async Task<LocalAiStatus> ImportAsync(
        string sourceDirectory,
        CancellationToken cancellationToken)
    {
        // The import starts before the switch is turned off and is awaited only after the save, so
        // the two overlap.
        var importing = _models.ImportAsync(sourceDirectory, cancellationToken);
        try
        {
            await SetEnabledAsync(false, cancellationToken);
            await importing;

            // AI is switched back on only when the imported models report Ready. Otherwise the
            // switch stays off and the status is built with enabled set to false.
            var ready = _models.ReadStatus(true).State is AiModelReadiness.Ready;
            if (ready)
                await SetEnabledAsync(true, cancellationToken);
            return ToLocal(_models.ReadStatus(ready), ready);
        }
        catch
        {
            // Any failure, including a failed save, cancels model work before the exception is
            // rethrown. This call is not given the caller's token.
            await _models.CancelAsync();
            throw;
        }
    }

    /// <summary>
    /// Preparation restarts only when the stored switch is on. Unlike the request methods, this
    /// awaits EnsureStartedAsync.
    /// </summary>
    public async Task ResumeAsync(CancellationToken cancellationToken)
    {
        if (await EnabledAsync(cancellationToken))
            await _models.EnsureStartedAsync(cancellationToken);
    }

    private async Task<AiMachineStatus> MachineStatusAsync(CancellationToken cancellationToken)
    {
        await _models.ProbeCapabilityAsync(cancellationToken);
        var ai = await EnabledAsync(cancellationToken);
        return ToMachine(_models.ReadStatus(ai), ai);
    }

    /// <summary>
    /// This yields false when there is no Settings row. It throws when there are several.
    /// </summary>
    private Task<bool> EnabledAsync(CancellationToken cancellationToken)
        => _database.Settings
            .AsNoTracking()
            .Select(item => item.AiEnabled)
            .SingleOrDefaultAsync(cancellationToken);

    private async Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        // Unlike EnabledAsync, this throws unless there is exactly one Settings row.
        var settings = await _database.Settings.SingleAsync(cancellationToken);
        settings.AiEnabled = enabled;
        await _database.SaveChangesAsync(cancellationToken);
        // The runtime file is rebuilt from the saved row with the new flag, after the database
        // save, so both stores hold the same value.
        var runtime = new CoordinatorRuntimeSettings(
            settings.NetworkAddress,
            settings.WorkerPort,
            settings.AdminWebPort,
            settings.LocalControlPort,
            settings.StorageRoot,
            enabled);
        await runtime.SaveAsync(_options.DataRoot, cancellationToken);
    }

    /// <summary>
    /// Model and group states are passed as their ToString text, so renaming those members changes
    /// the values callers receive.
    /// </summary>
    internal static AiMachineStatus ToMachine(AiModelStatus status, bool enabled)
        => AiMachineStatus.From(
            enabled,
            status.State.ToString(),
            status.DownloadedBytes,
            status.TotalBytes,
            status.Error,
            status.PreparationGroups.Select(group =>
                (group.Name, group.State.ToString(), group.ReadyBytes, group.TotalBytes)));

    private async Task<LocalAiStatus> ReadLocalAsync(CancellationToken cancellationToken)
    {
        await _models.ProbeCapabilityAsync(cancellationToken);
        var ai = await EnabledAsync(cancellationToken);
        return ToLocal(_models.ReadStatus(ai), ai);
    }

    /// <summary>
    /// Takes the machine status fields as they are and adds the provisioner's current preparation
    /// message.
    /// </summary>
    private LocalAiStatus ToLocal(AiModelStatus status, bool enabled)
    {
        var machine = ToMachine(status, enabled);
        return new LocalAiStatus(
            machine.Enabled,
            machine.State,
            machine.DownloadedBytes,
            machine.TotalBytes,
            machine.Error,
            machine.PreparationGroups,
            _models.PreparationMessage);
    }
}
