/*
 * Runs one media pass after another for as long as the host is running. After each pass it waits
 * two seconds before starting the next. A failure other than cancellation is written to the
 * failure journal and logged, and the loop keeps going. A cancellation exception ends the loop.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nexus.MediaProcessing;

namespace Nexus.Worker.Service.Features.Media;

public sealed class WorkerMediaMonitor : BackgroundService
{
    private readonly WorkerMediaService media;
    private readonly ProcessingFailureJournal failures;
    private readonly ILogger<WorkerMediaMonitor> logger;

    public WorkerMediaMonitor(WorkerMediaService media, ProcessingFailureJournal failures, ILogger<WorkerMediaMonitor> logger)
    {
        this.media = media;
        this.failures = failures;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await this.media.RunMediaOnceAsync(stoppingToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // The journal write gets CancellationToken.None, so a failure is still recorded if
                // shutdown starts at the same moment. The entry has a fixed source name and an
                // empty id.
                await this.failures.RecordAsync("MediaScheduler", Guid.Empty, null, 0, error.Message, error, null, CancellationToken.None);
                this.logger.LogError(error, "Worker Media processing failed.");
            }

            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }
}
