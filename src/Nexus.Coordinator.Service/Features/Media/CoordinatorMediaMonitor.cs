/*
 * Repeats one media processing pass in the background until shutdown, each pass in a new async
 * scope, two seconds apart; a failed pass is logged and the loop goes on.
 */
namespace Nexus.Coordinator.Service.Features.Media;

public sealed class CoordinatorMediaMonitor(
    IServiceScopeFactory scopes,
    ILogger<CoordinatorMediaMonitor> logger
) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Disposed at the end of each pass, so scoped services never outlive one run.
                await using var scope = scopes.CreateAsyncScope();

                var mediaService =
                    scope.ServiceProvider.GetRequiredService<
                        CoordinatorMediaService>();

                await mediaService.RunMediaOnceAsync(stoppingToken);
            }
            // Only a cancellation from shutdown ends the loop; one from a timeout inside a pass is
            // logged like any other failure.
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogError(
                    ex,
                    "Coordinator Media processing failed.");
            }

            // Runs after failures too; cancelled on shutdown, it throws and ends the loop.
            await Task.Delay(
                TimeSpan.FromSeconds(2),
                stoppingToken);
        }
    }
}
