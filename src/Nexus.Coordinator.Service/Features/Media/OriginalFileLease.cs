/*
 * Holds the path and name of an Original file together with a workspace directory, and deletes
 * that whole directory recursively the first time it is cleaned up or disposed.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;
using Nexus.Contracts.Media;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Options;
using Nexus.Coordinator.Service.Security;
using Nexus.FileTransfer;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class OriginalFileLease(string path, string fileName, string workspace) : IDisposable
{
    private string? _cleanupTarget = workspace;
    private int _cleaned;

    public string Path { get; } = path;

    public string FileName { get; } = fileName;

    public Task CleanupAsync()
    {
        // Interlocked.Exchange sets the flag and returns its old value, so only the first caller,
        // even across threads, gets 0 and can delete. The flag is set before the existence check,
        // so later calls do nothing even if the directory was absent the first time.
        if (_cleanupTarget is not null
            && Interlocked.Exchange(ref _cleaned, 1) == 0
            && Directory.Exists(_cleanupTarget))
        {
            Directory.Delete(_cleanupTarget, recursive: true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispose can block on CleanupAsync without harm because the work runs synchronously and
    /// returns an already completed task.
    /// </summary>
    public void Dispose() => CleanupAsync().GetAwaiter().GetResult();
}
