/*
 * Runs a hosted background loop that calls WorkerMediaService for one proxy-processing pass, then
 * waits two seconds, until the host stops. A failure other than cancellation is written to the
 * failure journal and logged, and the loop keeps going.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nexus.MediaProcessing;

namespace Nexus.Worker.Service.Features.Media;

public sealed class WorkerProxyMonitor : BackgroundService
{
    private readonly WorkerMediaService media;
    private readonly ProcessingFailureJournal failures;
    private readonly ILogger<WorkerProxyMonitor> logger;

    public WorkerProxyMonitor(WorkerMediaService media, ProcessingFailureJournal failures, ILogger<WorkerProxyMonitor> logger)
    {
        this.media = media;
        this.failures = failures;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation thrown by RunProxyOnceAsync or by Task.Delay passes the catch filter and
        // ends ExecuteAsync.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await this.media.RunProxyOnceAsync(stoppingToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // CancellationToken.None is used so the failure record is still written while the
                // host is shutting down.
                await this.failures.RecordAsync("ProxyScheduler", Guid.Empty, null, 0, error.Message, error, null, CancellationToken.None);
                this.logger.LogError(error, "Worker Proxy processing failed.");
            }

            // Runs beside the media loop, so a long proxy never holds back thumbnails or uploads.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }
}
