/*
 * Runs once at startup and then returns rather than looping. In its own scope it loads every
 * Original file transfer still Pending or Transferring, deletes each one's temporary files, and
 * marks it Failed with an error and a completion time.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Options;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class OriginalTransferRecoveryService(
    IServiceScopeFactory scopes,
    CoordinatorOptions options,
    TimeProvider clock) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var scope = scopes.CreateAsyncScope();
        try
        {
            var database = scope.ServiceProvider.GetRequiredService<CoordinatorDbContext>();
            var records = await database.FileTransfers
                .Where(item => item.Type == FileTransferType.Original
                    && (item.State == FileTransferState.Pending || item.State == FileTransferState.Transferring))
                .ToListAsync(stoppingToken);
            foreach (var record in records)
            {
                DeleteTemporaryFile(record.TemporaryPath);
                record.State = FileTransferState.Failed;
                record.Error = "Coordinator restarted during the Original transfer.";
                record.CompletedAt = clock.GetUtcNow();
            }

            // Saving is skipped when nothing matched, so a clean start makes no database write.
            if (records.Count > 0)
            {
                await database.SaveChangesAsync(stoppingToken);
            }
        }
        finally
        {
            // The scope is disposed in finally, so the DbContext is released even when the query
            // or save throws or is cancelled.
            await scope.DisposeAsync();
        }
    }

    private void DeleteTemporaryFile(string path)
    {
        // Only files under DataRoot's temp/render-inputs folder are deleted. A record whose path
        // lies outside that folder keeps its file on disk but is still marked Failed.
        var root = Path.GetFullPath(
            Path.Combine(Environment.ExpandEnvironmentVariables(options.DataRoot), "temp", "render-inputs"));
        var file = Path.GetFullPath(path);
        // A trailing separator is ensured so that a sibling folder such as render-inputs2 does not
        // pass the prefix check.
        var directory = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        if (!file.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The file and a .part file beside it are each removed only if present, so a missing file
        // does not throw.
        if (File.Exists(file + ".part"))
        {
            File.Delete(file + ".part");
        }
        if (File.Exists(file))
        {
            File.Delete(file);
        }
    }
}
