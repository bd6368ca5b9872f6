/*
 * Runs a background loop that first resumes the processing service and then the AI service. It
 * then calls one processing pass every two seconds until shutdown. Each failure other than
 * cancellation is recorded to the journal and logged.
 */
using Nexus.MediaProcessing;

namespace Nexus.Worker.Service.Features.Ai;

public sealed class WorkerAiMonitor(
    WorkerAiProcessingService processing,
    WorkerAiService ai,
    ProcessingFailureJournal failures,
    ILogger<WorkerAiMonitor> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A failed resume is recorded but does not stop the loop. Cancellation is not caught, so
        // it ends the service.
        try
        {
            await processing.ResumeAsync(stoppingToken);
            await ai.ResumeAsync(stoppingToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            await failures.RecordAsync("AiSchedulerRecovery", Guid.Empty, null, 0, error.Message, error);
            logger.LogError(error, "Worker AI startup recovery failed.");
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await processing.RunOnceAsync(stoppingToken); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                await failures.RecordAsync("AiScheduler", Guid.Empty, null, 0, error.Message, error);
                logger.LogError(error, "Worker AI processing failed.");
            }
            // The delay throws when stopping is requested, so shutdown during the wait exits
            // without starting another pass.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }
}
