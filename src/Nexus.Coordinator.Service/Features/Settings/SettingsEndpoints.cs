/*
 * Exposes the admin web's settings API: reading and changing the proxy resolution, showing the
 * network endpoints and certificate fingerprint, and reading, downloading or clearing diagnostic
 * logs. Both storage handlers read the single settings row and build the same response shape from
 * it, the options' storage root and the disk usage of the proxy folder. Saving writes the new
 * resolution to the settings row and to the active shared folders, commits, and only then tells
 * each online worker. The log routes pass straight through to DiagnosticLogStore.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.Settings;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Diagnostics;
using Nexus.Coordinator.Service.Features.Workers;
using Nexus.Coordinator.Service.Options;
using Nexus.Coordinator.Service.Routing;
using Nexus.Coordinator.Service.Security;
using System.Text.Json;

namespace Nexus.Coordinator.Service.Features.Settings;

public static class SettingsEndpoints
{
    public static void MapSettingsEndpoints(this WebApplication app)
    {
        // One array is attached to all six routes, so each route is tagged with the admin web
        // listener owner and a session requirement; editing it changes the access rule for every
        // route at once.
        var adminMetadata = new object[]
        {
            new ListenerOwner(ListenerType.AdminWeb),
            new SessionRequired(true)
        };
        app.MapGet("/api/settings/storage", ReadStorageAsync).WithMetadata(adminMetadata);
        app.MapPut("/api/settings/storage", SaveStorageAsync).WithMetadata(adminMetadata);
        app.MapGet("/api/admin/network", ReadNetwork).WithMetadata(adminMetadata);
        app.MapGet("/api/settings/logs", ReadLogs).WithMetadata(adminMetadata);
        app.MapGet("/api/settings/logs/download", DownloadLogs).WithMetadata(adminMetadata);
        app.MapDelete("/api/settings/logs", ClearLogs).WithMetadata(adminMetadata);
    }

    private static IResult ReadLogs(DiagnosticLogStore logs)
        => Results.Ok(logs.Snapshot());

    private static IResult ClearLogs(DiagnosticLogStore logs)
        => Results.Ok(logs.Clear());

    private static IResult DownloadLogs(DiagnosticLogStore logs)
    {
        // The store supplies both the stream and the file name; Results.File writes the stream as
        // a zip download under that name.
        var download = logs.CreateDownload();
        return Results.File(download.Stream, "application/zip", download.FileName);
    }

    /// <summary>
    /// Both URLs come from configured address and port pairs, and the fingerprint is taken from the
    /// X509Certificate2 registered in the service container, which must be present or
    /// GetRequiredService throws.
    /// </summary>
    private static IResult ReadNetwork(
        CoordinatorOptions options,
        IServiceProvider services)
        => Results.Ok(new NetworkSettingsResponse(
            HttpsUrl(options.WorkerAddress, options.WorkerPort),
            HttpsUrl(options.AdminWebAddress, options.AdminWebPort),
            CoordinatorCertificate.Fingerprint(
                services.GetRequiredService<System.Security.Cryptography.X509Certificates.X509Certificate2>())));

    private static async Task<IResult> ReadStorageAsync(
        CoordinatorDbContext database,
        CoordinatorOptions options,
        CancellationToken cancellationToken)
    {
        // SingleAsync assumes the settings table holds exactly one row and throws when it holds
        // none or several; AsNoTracking fits because this handler never writes.
        var resolution = await database.Settings.AsNoTracking()
            .Select(item => item.ProxyResolution).SingleAsync(cancellationToken);
        // Proxies and Workspaces are both children of the expanded storage root, and only the
        // proxy folder is measured for used bytes.
        var proxyPath = Path.Combine(StorageRoot(options), "Proxies");
        return Results.Ok(new StorageSettingsResponse(
            resolution,
            ProxyResolutions.All,
            proxyPath,
            Path.Combine(StorageRoot(options), "Workspaces"),
            UsedBytes(proxyPath)));
    }

    private static async Task<IResult> SaveStorageAsync(
        CreateMediaProxyRequest request,
        CoordinatorDbContext database,
        CoordinatorOptions options,
        WorkerConnectionRegistry connections,
        CancellationToken cancellationToken)
    {
        // Validation runs before anything is loaded or changed, so a bad resolution leaves the
        // database and the workers untouched.
        if (!ProxyResolutions.IsValid(request.Resolution))
        {
            return Results.BadRequest("Proxy resolution is invalid.");
        }

        // Unlike the read handler, this loads a tracked entity so the assignment below is picked
        // up by SaveChangesAsync.
        var settings = await database.Settings.SingleAsync(cancellationToken);
        settings.ProxyResolution = request.Resolution;
        // Rejected and removed folders keep their previous resolution. Every other folder follows
        // the new global value.
        foreach (var folder in await database.SharedFolders.Where(folder =>
                     folder.ApprovalState != SharedFolderApprovalState.Rejected
                         && folder.ApprovalState != SharedFolderApprovalState.Removed)
                     .ToListAsync(cancellationToken))
        {
            folder.ProxyResolution = request.Resolution;
        }

        // The commit happens before any worker message, so workers only hear about a resolution
        // that was stored; if the save throws, nothing is broadcast.
        await database.SaveChangesAsync(cancellationToken);
        var update = JsonSerializer.SerializeToUtf8Bytes(new WorkerConnectionMessage(
            "ProxyResolutionChanged",
            ProxyResolution: request.Resolution));
        // Sends go out one worker at a time, each awaited, and only to workers the registry lists
        // as online at this moment.
        foreach (var workerId in connections.OnlineWorkerIds())
        {
            await connections.SendAsync(workerId, update, cancellationToken);
        }
        var proxyPath = Path.Combine(StorageRoot(options), "Proxies");
        return Results.Ok(new StorageSettingsResponse(
            settings.ProxyResolution,
            ProxyResolutions.All,
            proxyPath,
            Path.Combine(StorageRoot(options), "Workspaces"),
            UsedBytes(proxyPath)));
    }

    /// <summary>
    /// Environment variables are expanded first and the result is then made absolute, so a relative
    /// root resolves against the process's current directory.
    /// </summary>
    private static string StorageRoot(CoordinatorOptions options)
        => Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.StorageRoot));

    private static string HttpsUrl(string address, int port)
        => new UriBuilder(Uri.UriSchemeHttps, address, port).Uri.ToString().TrimEnd('/');

    /// <summary>
    /// A missing folder counts as 0 bytes, while an I/O or permission failure during the recursive
    /// walk returns null, so callers can tell "empty" apart from "unknown".
    /// </summary>
    private static long? UsedBytes(string path)
    {
        if (!Directory.Exists(path))
        {
            return 0;
        }

        try
        {
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Sum(file => new FileInfo(file).Length);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
