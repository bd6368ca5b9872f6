/*
 * Keeps one file-system watcher per shared folder listed by the folder service and rescans folders
 * in a loop. Each pass first matches the watchers to the current watch items. It then drains the
 * folder ids that watcher events pushed into an unbounded channel, merges them with every listed
 * id, scans each one once and waits five seconds. Watcher events only enqueue ids, so all scanning
 * runs on the loop.
 */
using Nexus.SharedFolders;
using Nexus.Worker.Service;
using System.IO;

namespace Nexus.Worker.Service.Features.SharedFolders;

public sealed class WorkerSharedFolderMonitor(WorkerSharedFolderService folders) : BackgroundService
{
    private readonly System.Threading.Channels.Channel<Guid> changes = System.Threading.Channels.Channel.CreateUnbounded<Guid>();
    private readonly Dictionary<Guid, FileSystemWatcher> watchers = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await RefreshWatchersAsync(stoppingToken);
            await ScanAsync(stoppingToken);
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }

    private async Task RefreshWatchersAsync(CancellationToken cancellationToken)
    {
        var items = await folders.ReadWatchItemsAsync(cancellationToken);
        var active = items.Select(item => item.Id).ToHashSet();
        // Keys are copied with ToList because removing entries while enumerating the dictionary
        // would throw.
        foreach (var id in watchers.Keys.Where(id => !active.Contains(id)).ToList())
        {
            watchers.Remove(id, out var watcher);
            watcher?.Dispose();
        }
        // Folders whose path does not exist get no watcher and are tried again on each later pass.
        foreach (var item in items.Where(item => !watchers.ContainsKey(item.Id) && Directory.Exists(item.Path)))
            watchers[item.Id] = CreateWatcher(item);
    }

    private FileSystemWatcher CreateWatcher(SharedFolderWatchItem item)
    {
        var watcher = new FileSystemWatcher(item.Path)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        FileSystemEventHandler changed = (_, _) => changes.Writer.TryWrite(item.Id);
        RenamedEventHandler renamed = (_, _) => changes.Writer.TryWrite(item.Id);
        watcher.Created += changed;
        watcher.Changed += changed;
        watcher.Deleted += changed;
        watcher.Renamed += renamed;
        // Watcher errors, such as a buffer overflow, also queue the id, so a scan still follows
        // when events are lost.
        watcher.Error += (_, _) => changes.Writer.TryWrite(item.Id);
        return watcher;
    }

    private async Task ScanAsync(CancellationToken cancellationToken)
    {
        var changed = new HashSet<Guid>();
        while (changes.Reader.TryRead(out var id))
            changed.Add(id);
        var items = await folders.ReadWatchItemsAsync(cancellationToken);
        // Distinct scans each folder once per pass, even when it was both changed and listed.
        foreach (var id in changed.Concat(items.Select(item => item.Id)).Distinct())
            await folders.ScanAsync(id, cancellationToken);
    }

    public override void Dispose()
    {
        foreach (var watcher in watchers.Values)
            watcher.Dispose();
        base.Dispose();
    }
}
