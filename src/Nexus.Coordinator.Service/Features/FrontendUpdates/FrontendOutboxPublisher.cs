using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;

namespace Nexus.Coordinator.Service.Features.FrontendUpdates;

public sealed class FrontendOutboxPublisher : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly FrontendUpdatePublisher _publisher;
    private readonly TimeProvider _clock;

    public FrontendOutboxPublisher(
        IServiceScopeFactory scopes,
        FrontendUpdatePublisher publisher,
        TimeProvider clock)
    {
        _scopes = scopes;
        _publisher = publisher;
        _clock = clock;
    }

    protected override async Task ExecuteAsync(
        CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PublishAsync(stoppingToken);
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                // A failed pass leaves its rows unpublished; the next pass reads them again.
            }
            // Cancellation during the delay throws OperationCanceledException, which ends
            // ExecuteAsync on shutdown.
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
        }
    }

    private async Task PublishAsync(CancellationToken cancellationToken)
    {
        // The DbContext is scoped, so each pass creates its own scope instead of holding one for
        // the service lifetime.
        await using var scope = _scopes.CreateAsyncScope();
        var database =
            scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();

        // Ordering by Id before Take(50) delivers rows oldest first, so a backlog drains in
        // insertion order, 50 per second.
        var records = await database.FrontendOutbox
            .Where(item => item.PublishedAt == null)
            .OrderBy(item => item.Id)
            .Take(50)
            .ToListAsync(cancellationToken);

        foreach (var record in records)
        {
            // The row id is the update's version: it rises with every row, while writers version
            // rows by processing version, entity version or clock ticks, which may repeat or fall.
            _publisher.Publish(
                new FrontendUpdate(
                    record.Type,
                    record.EntityId,
                    record.Id,
                    record.Payload));
            // Rows are marked in memory and saved once after the loop; if saving fails, the whole
            // batch is read again next pass and version checks drop the repeats.
            record.PublishedAt = _clock.GetUtcNow();
        }

        if (records.Count > 0)
        {
            await database.SaveChangesAsync(cancellationToken);
        }
    }
}
