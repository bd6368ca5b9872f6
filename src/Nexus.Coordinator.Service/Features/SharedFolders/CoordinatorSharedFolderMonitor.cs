/*
 * Keeps local shared folders in sync by polling every 5 seconds and also reacting to file system
 * events. Each pass first runs removed-Worker cleanup in its own scope, then reads the local watch
 * list, updates the watchers, and scans each folder. Watcher callbacks run on other threads and
 * only enqueue a folder id into the channel. The loop drains that channel, so the ids gathered
 * since the last pass are merged into the next pass's scans.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Nexus.SharedFolders;

namespace Nexus.Coordinator.Service.Features.SharedFolders;

public sealed class CoordinatorSharedFolderMonitor : BackgroundService
{
    private readonly IServiceScopeFactory scopes;
    private readonly ILogger<CoordinatorSharedFolderMonitor> logger;
    /// <summary>
    /// Unbounded and never completed, so TryWrite from a watcher callback does not block or drop an
    /// id. Repeated ids are collapsed later by DrainChanges.
    /// </summary>
    private readonly Channel<Guid> changes = Channel.CreateUnbounded<Guid>();
    /// <summary>
    /// Maps folder id to its watcher. Entries are added and removed only by RefreshWatchers, and
    /// disposed by RefreshWatchers or Dispose.
    /// </summary>
    private readonly Dictionary<Guid, FileSystemWatcher> watchers = [];

    public CoordinatorSharedFolderMonitor(
        IServiceScopeFactory scopes,
        ILogger<CoordinatorSharedFolderMonitor> logger)
    {
        this.scopes = scopes;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A separate, short-lived scope keeps a cleanup failure apart from the scan that
                // follows. Only exceptions raised while not stopping are logged and swallowed;
                // during shutdown they propagate.
                await using (var cleanupScope = scopes.CreateAsyncScope())
                {
                    var cleanupFolders = cleanupScope.ServiceProvider.GetRequiredService<SharedFolderService>();
                    await cleanupFolders.CleanupRemovedWorkersAsync(stoppingToken);
                }
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Could not finish removed Worker folder cleanup; it will be retried.");
            }

            await using var scope = scopes.CreateAsyncScope();
            var folders = scope.ServiceProvider.GetRequiredService<SharedFolderService>();
            var items = await folders.ReadLocalWatchItemsAsync(stoppingToken);
            RefreshWatchers(items);
            var changedIds = DrainChanges();
            // Changed ids come first, then every listed item, and Distinct scans each id once per
            // pass. For example, changes {A} and items {A, B} scan A then B. A queued id no longer
            // in items still gets one scan.
            foreach (var id in changedIds.Concat(items.Select(item => item.Id)).Distinct())
            {
                await folders.ScanLocalAsync(id, stoppingToken);
            }
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }

    /// <summary>
    /// Disposes watchers whose ids left the list and adds watchers for new ids whose directory
    /// exists. A folder that is missing now gets no entry, so it is tried again on the next pass.
    /// </summary>
    private void RefreshWatchers(IReadOnlyList<SharedFolderWatchItem> items)
    {
        var active = items.Select(item => item.Id).ToHashSet();
        // ToList takes a snapshot, because removing from the dictionary while enumerating its Keys
        // would throw.
        foreach (var id in watchers.Keys.Where(id => !active.Contains(id)).ToList())
        {
            watchers.Remove(id, out var watcher);
            watcher?.Dispose();
        }
        foreach (var item in items.Where(item => !watchers.ContainsKey(item.Id) && Directory.Exists(item.Path)))
            watchers[item.Id] = CreateWatcher(item);
    }

    private FileSystemWatcher CreateWatcher(SharedFolderWatchItem item)
    {
        var watcher = new FileSystemWatcher(item.Path)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };

        // Every event, including Error, only queues the id. The actual scan happens on the loop,
        // so the next pass rescans the folder.
        FileSystemEventHandler changed = (_, _) => changes.Writer.TryWrite(item.Id);
        RenamedEventHandler renamed = (_, _) => changes.Writer.TryWrite(item.Id);
        watcher.Created += changed;
        watcher.Changed += changed;
        watcher.Deleted += changed;
        watcher.Renamed += renamed;
        watcher.Error += (_, _) => changes.Writer.TryWrite(item.Id);
        return watcher;
    }

    /// <summary>
    /// Turns a burst of events for one folder into a single entry.
    /// </summary>
    private HashSet<Guid> DrainChanges()
    {
        var result = new HashSet<Guid>();
        while (changes.Reader.TryRead(out var id)) result.Add(id);
        return result;
    }

    public override void Dispose()
    {
        foreach (var watcher in watchers.Values) watcher.Dispose();
        base.Dispose();
    }
}
