/*
 * Runs a loop until shutdown that retries failed proxy work and then runs one proxy pass, waiting
 * two seconds between rounds. Any error other than cancellation is written to the failure journal
 * and logged, and the loop keeps going.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class CoordinatorProxyMonitor(
    IServiceScopeFactory scopes,
    Nexus.MediaProcessing.ProcessingFailureJournal failures,
    ILogger<CoordinatorProxyMonitor> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while(!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Each round gets a new scope, so the scoped services are created fresh and
                // disposed before the delay.
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<MediaProxyService>()
                    .RetryFailedOnceAsync(stoppingToken);
                await scope.ServiceProvider.GetRequiredService<CoordinatorMediaService>()
                    .RunProxyOnceAsync(stoppingToken);
            }
            catch(Exception error) when(error is not OperationCanceledException)
            {
                await failures.RecordAsync(
                    "ProxyScheduler", Guid.Empty, operationId: null, 0, error.Message, error);
                logger.LogError(error, "Coordinator Proxy processing failed.");
            }

            // The delay runs outside the try block, so a stop request during the wait throws and
            // ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }
}
