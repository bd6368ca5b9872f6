/*
 * Runs the coordinator's AI processing as a background loop. At startup it resumes and reconciles
 * once in one scope. After that, every two seconds it opens a fresh scope to reconcile, retry
 * failed work once and run one processing pass. Errors other than cancellation are written to the
 * failure journal and logged, and the loop carries on.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nexus.MediaProcessing;

namespace Nexus.Coordinator.Service.Features.Ai;

public sealed class AiProcessingMonitor : BackgroundService
{
    /// <summary>
    /// Each pass creates its own scope, so scoped services are not kept between passes.
    /// </summary>
    private readonly IServiceScopeFactory scopes;
    private readonly ProcessingFailureJournal failures;
    private readonly ILogger<AiProcessingMonitor> logger;

    public AiProcessingMonitor(IServiceScopeFactory scopes, ProcessingFailureJournal failures, ILogger<AiProcessingMonitor> logger)
    {
        this.scopes = scopes;
        this.failures = failures;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A startup failure is recorded under its own label and does not stop the loop from
        // starting.
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<CoordinatorAiService>().ResumeAsync(stoppingToken);
            await scope.ServiceProvider.GetRequiredService<AiProcessingService>().ReconcileAsync(stoppingToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // CancellationToken.None lets the record finish even while shutdown is under way.
            await failures.RecordAsync("AiSchedulerRecovery", Guid.Empty, null, 0, error.Message, error, null, CancellationToken.None);
            logger.LogError(error, "Coordinator AI reconciliation failed.");
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                var processing = scope.ServiceProvider.GetRequiredService<AiProcessingService>();
                await processing.ReconcileAsync(stoppingToken);
                await processing.RetryFailedOnceAsync(stoppingToken);
                await processing.RunOnceAsync(stoppingToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                await failures.RecordAsync("AiScheduler", Guid.Empty, null, 0, error.Message, error, null, CancellationToken.None);
                logger.LogError(error, "Coordinator AI processing failed.");
            }
            // This sits outside the try, so cancellation during the wait throws and ends the
            // method.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }
}
