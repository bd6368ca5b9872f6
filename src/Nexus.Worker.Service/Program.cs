/*
 * Runs the worker as a host that can be a Windows service and exposes a control API on localhost
 * only. Startup binds and validates WorkerOptions, creates a fresh local-control token and writes
 * it to a file. It then registers singletons for coordinator contact, shared folders, media
 * processing and AI, plus background monitors. The database is ensured before the app serves
 * anything. Every request must carry the token header. The endpoints report status and processing
 * progress, drive setup, logout and coordinator discovery, and manage shared folders and AI
 * models, turning known exception types into 400, 404 or 409 responses.
 */
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using Nexus.Ai;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.MediaProcessing;
using Nexus.SharedFolders;
using Nexus.Worker.Service.Data;
using Nexus.Worker.Service.Features.Connection;
using Nexus.Worker.Service.Features.Media;
using Nexus.Worker.Service.Features.Ai;
using Nexus.Worker.Service.Features.Setup;
using Nexus.Worker.Service.Features.SharedFolders;
using Nexus.Worker.Service.Options;
using System.Net.Http;
using System.Text.Json.Serialization;

public class Program
{
    /// <summary>
    /// The order matters here: options are validated before the token file is touched, the token
    /// file is written before Kestrel starts listening, and the database is ensured before RunAsync
    /// starts the hosted monitors and request handling.
    /// </summary>
    private static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService(options => options.ServiceName = "Nexus.Worker.Service");

        // GetRequiredSection throws when the section is absent. The null-forgiving Get assumes
        // that binding an existing section yields an object, so ValidateOptions then only has to
        // check individual values.
        var options = builder.Configuration.GetRequiredSection(WorkerOptions.SectionName).Get<WorkerOptions>()!;
        ValidateOptions(options);
        // A new token is made on every start and overwrites the file. A client still holding the
        // previous run's value gets 401 until it reads the file again.
        var token = LocalControlToken.Create();
        WriteToken(options.LocalControlTokenPath, token.Value);

        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<CoordinatorClient>();
        // DataRoot is expanded and made absolute in the same way here, for the failure journal,
        // and for the ai-models folder. A relative DataRoot therefore resolves against the
        // process's current directory, not the application directory.
        builder.Services.AddSingleton(new Nexus.SystemInformation.MachineInformationReader(Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot)), typeof(Program).Assembly));
        builder.Services.AddSingleton<CoordinatorDiscovery>();
        builder.Services.AddSingleton<WorkerRuntimeState>();
        builder.Services.AddSingleton<SharedFolderScanner>();
        builder.Services.AddSingleton(new ProcessingFailureJournal(Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot)), "Worker"));
        builder.Services.AddSingleton<WorkerSharedFolderService>();
        // The ffmpeg and ffprobe paths are resolved once and shared by the media-processing
        // options and the MediaAnalyzer, so both use the same executables.
        var ffmpegPath = ResolveConfiguredPath(options.FfmpegPath);
        var ffprobePath = ResolveConfiguredPath(options.FfprobePath);
        var mediaOptions = new MediaProcessingOptions(
            ffmpegPath,
            ffprobePath,
            options.BrawToolPath,
            options.BrawLibrariesPath);
        builder.Services.AddSingleton(mediaOptions);
        builder.Services.AddSingleton<IMetadataReader, FfprobeMetadataReader>();
        builder.Services.AddSingleton<IThumbnailGenerator, FfmpegThumbnailGenerator>();
        builder.Services.AddSingleton<IProxyGenerator, FfmpegProxyGenerator>();
        // The HttpClient has an infinite timeout, so a model download ends only when it completes,
        // fails or is cancelled through its token. BundledModels is looked up next to the
        // application binaries.
        builder.Services.AddSingleton<IAiModelSource>(_ => new AiModelSource(
            new HttpClient { Timeout = Timeout.InfiniteTimeSpan },
            Path.Combine(AppContext.BaseDirectory, "BundledModels")));
        builder.Services.AddSingleton(services => new AiModelProvisioner(Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot)), "ai-models"), services.GetRequiredService<IAiModelSource>()));
        // IAiModelProvider is resolved to the same AiModelProvisioner singleton, so provisioning
        // and model lookup share one instance and its state.
        builder.Services.AddSingleton<IAiModelProvider>(services => services.GetRequiredService<Nexus.Ai.AiModelProvisioner>());
        builder.Services.AddSingleton<ITextEmbedder>(services => new TextEmbedder(services.GetRequiredService<IAiModelProvider>()));
        builder.Services.AddSingleton<IMediaAnalyzer>(services => new MediaAnalyzer(
            services.GetRequiredService<IAiModelProvider>(),
            services.GetRequiredService<ITextEmbedder>(),
            ffmpegPath,
            ffprobePath));
        builder.Services.AddSingleton<MediaProcessor>();
        builder.Services.AddSingleton<WorkerMediaTransferClient>();
        builder.Services.AddSingleton<WorkerMediaService>();
        builder.Services.AddSingleton<WorkerAiService>();
        builder.Services.AddSingleton<WorkerAiProcessingService>();
        // Unlike the singletons, WorkerSetupService is scoped, so each request gets its own
        // instance.
        builder.Services.AddScoped<WorkerSetupService>();
        builder.Services.AddHostedService<WorkerConnectionService>();
        builder.Services.AddHostedService<WorkerSharedFolderMonitor>();
        builder.Services.AddHostedService<WorkerMediaMonitor>();
        builder.Services.AddHostedService<WorkerProxyMonitor>();
        builder.Services.AddHostedService<WorkerAiMonitor>();
        builder.Services.AddWorkerDatabase(options);
        // Enums such as LocalServiceRole and the proxy and AI states are written as their names
        // rather than numbers in endpoint JSON.
        builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        // ListenLocalhost binds only loopback addresses, so the control API cannot be reached from
        // other machines on this port.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(options.LocalControlPort));

        var app = builder.Build();
        await app.EnsureWorkerDatabaseAsync();
        // This middleware is registered before every endpoint, so no route is reachable without a
        // matching token header. A rejected request gets an empty 401 and never reaches routing.
        app.Use((context, next) =>
        {
            var supplied = context.Request.Headers[LocalControlHeaders.Token].FirstOrDefault();
            if (!token.Matches(supplied))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            }
            return next(context);
        });

        app.MapGet("/api/local/status", async (WorkerSetupService setup, CancellationToken cancellationToken) =>
        {
            var status = await setup.ReadStatusAsync(cancellationToken);
            // The third value is true while setup is incomplete or after the coordinator has
            // marked this worker Removed, so both cases send the client back to setup.
            return Results.Ok(new LocalServiceStatus(
                LocalServiceRole.Worker,
                ReadVersion(),
                !status.IsComplete || status.RegistrationState == WorkerRegistrationState.Removed,
                status.CoordinatorAdminWebAddress));
        });
        app.MapGet("/api/local/processing", async (
            WorkerDbContext database,
            WorkerAiService ai,
            CancellationToken cancellationToken) =>
        {
            // This is left as an unexecuted query, so the Contains below becomes a subquery in SQL
            // instead of loading the folder ids first. Jobs in Removed or Rejected folders are
            // left out of every count.
            var activeFolders = database.SharedFolders
                .AsNoTracking()
                .Where(folder => folder.ApprovalState != SharedFolderApprovalState.Removed &&
                                 folder.ApprovalState != SharedFolderApprovalState.Rejected)
                .Select(folder => folder.Id);
            var records = await database.ProcessingJobs
                .AsNoTracking()
                .Where(item => activeFolders.Contains(item.SharedFolderId))
                .Select(item => new
                {
                    item.State,
                    item.ProxyState,
                    item.AiState,
                    item.RelativePath,
                    item.UpdatedAt
                })
                .ToListAsync(cancellationToken);
            var aiReady = await ai.IsReadyAsync(cancellationToken);

            // A job counts as failed if any one of its overall, proxy or AI states is Failed. The
            // processing and completed counts both exclude these jobs, so no job lands in more
            // than one bucket.
            var failed = records.Count(item =>
                item.State == "Failed" ||
                item.ProxyState == Nexus.Contracts.Media.ProxyState.Failed ||
                item.AiState == Nexus.Contracts.Media.AiState.Failed);
            // Processing means nothing failed and at least one stage is active: the overall state
            // is Processing or Uploading, or the proxy or AI stage is Processing.
            var processing = records.Count(item =>
                item.State != "Failed" &&
                item.ProxyState != Nexus.Contracts.Media.ProxyState.Failed &&
                item.AiState != Nexus.Contracts.Media.AiState.Failed &&
                (item.State is "Processing" or "Uploading" ||
                 item.ProxyState == Nexus.Contracts.Media.ProxyState.Processing ||
                 item.AiState == Nexus.Contracts.Media.AiState.Processing));
            // Completed requires the overall state Completed with no proxy or AI stage failed or
            // still running. A Completed job whose proxy is Pending still counts here.
            var completed = records.Count(item =>
                item.State == "Completed" &&
                item.ProxyState != Nexus.Contracts.Media.ProxyState.Failed &&
                item.AiState != Nexus.Contracts.Media.AiState.Failed &&
                item.ProxyState != Nexus.Contracts.Media.ProxyState.Processing &&
                item.AiState != Nexus.Contracts.Media.AiState.Processing);
            // The candidates are jobs with pending or active work. When AI is ready, they also
            // include Ready jobs whose AI step has not started. Active jobs rank 0 and come first,
            // then the oldest UpdatedAt, then RelativePath as a tie-break. Example: a Queued job
            // updated at 10:00 and a job whose proxy is Processing updated at 10:05 gives the
            // proxy job, because it ranks 0.
            var current = records
                .Where(item =>
                    item.State is "Queued" or "Processing" or "Uploading" ||
                    item.ProxyState is Nexus.Contracts.Media.ProxyState.Pending or Nexus.Contracts.Media.ProxyState.Processing ||
                    item.AiState == Nexus.Contracts.Media.AiState.Processing ||
                    aiReady && item.State == "Ready" &&
                    item.ProxyState != Nexus.Contracts.Media.ProxyState.Failed &&
                    (item.AiState is null or Nexus.Contracts.Media.AiState.Pending))
                .OrderBy(item =>
                    item.ProxyState == Nexus.Contracts.Media.ProxyState.Processing ||
                    item.AiState == Nexus.Contracts.Media.AiState.Processing ||
                    item.State is "Processing" or "Uploading" ? 0 : 1)
                .ThenBy(item => item.UpdatedAt)
                .ThenBy(item => item.RelativePath)
                .FirstOrDefault();
            // The label follows a fixed precedence: a running proxy, then running AI, Uploading,
            // then Processing (reported as Thumbnail), then a Ready or Completed job with a
            // pending proxy, then a Ready job waiting for AI, then Queued. A candidate matching
            // none of these gets null.
            var currentTask = current is null ? null :
                current.ProxyState == Nexus.Contracts.Media.ProxyState.Processing ? "Proxy" :
                current.AiState == Nexus.Contracts.Media.AiState.Processing ? "AI" :
                current.State == "Uploading" ? "Uploading" :
                current.State == "Processing" ? "Thumbnail" :
                current.State is "Ready" or "Completed" &&
                current.ProxyState == Nexus.Contracts.Media.ProxyState.Pending
                    ? "Proxy" :
                aiReady && current.State == "Ready" &&
                current.ProxyState != Nexus.Contracts.Media.ProxyState.Failed &&
                (current.AiState is null or Nexus.Contracts.Media.AiState.Pending)
                    ? "AI" :
                current.State == "Queued" ? "Queued" : null;
            // Pending is whatever is left after the other three counts. Example: 10 jobs with 2
            // failed, 1 processing and 5 completed report 2 pending. Only the file name of the
            // current job is returned, not its folder path.
            return Results.Ok(new LocalProcessingStatus(
                Math.Max(0, records.Count - failed - processing - completed),
                processing,
                failed,
                completed,
                currentTask,
                current is null ? null : Path.GetFileName(current.RelativePath)));
        });
        app.MapGet("/api/local/setup", async (WorkerSetupService setup, CancellationToken cancellationToken) =>
            Results.Ok(await setup.ReadStatusAsync(cancellationToken)));
        // An InvalidOperationException from setup becomes a 400 whose body is the message alone.
        // Any other exception is not caught here.
        app.MapPost("/api/local/setup", async (CompleteWorkerSetupRequest request, WorkerSetupService setup, CancellationToken cancellationToken) =>
        {
            try
            {
                return Results.Ok(await setup.CompleteAsync(request, cancellationToken));
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        });
        app.MapPost("/api/local/setup/logout", async (WorkerSetupService setup, CancellationToken cancellationToken) =>
        {
            await setup.LogOutAsync(cancellationToken);
            return Results.NoContent();
        });
        // hint is an optional query-string value and is null when absent.
        app.MapGet("/api/local/coordinators", async (string? hint, CoordinatorDiscovery discovery, CancellationToken cancellationToken) =>
            Results.Ok(await discovery.BrowseAsync(hint, cancellationToken)));
        app.MapGet("/api/local/shared-folders", async (WorkerSharedFolderService folders, CancellationToken cancellationToken) =>
            Results.Ok(await folders.ReadAsync(cancellationToken)));
        app.MapGet("/api/local/ai", async (WorkerAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.ReadAsync(cancellationToken)));
        app.MapPut("/api/local/ai", async (SetLocalAiRequest request, WorkerAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.SetAsync(request.Enabled, cancellationToken)));
        app.MapPost("/api/local/ai/setup", async (WorkerAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.SetupAsync(cancellationToken)));
        app.MapPost("/api/local/ai/retry", async (WorkerAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.RetryAsync(cancellationToken)));
        app.MapPost("/api/local/ai/cancel", async (WorkerAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.CancelAsync(cancellationToken)));
        // Import separates two error kinds: ArgumentException becomes 400 and
        // InvalidOperationException becomes 409. Both carry the message in an error property,
        // unlike the plain-string bodies of the setup and shared-folder endpoints.
        app.MapPost("/api/local/ai/import", async (ImportLocalAiRequest request, WorkerAiService ai, CancellationToken cancellationToken) =>
        {
            try
            {
                return Results.Ok(await ai.ImportAsync(request.SourceDirectory, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { error = exception.Message });
            }
        });
        app.MapPost("/api/local/shared-folders", async (
            Nexus.Contracts.SharedFolders.AddLocalSharedFolderRequest request,
            WorkerSharedFolderService folders,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // Both InvalidOperationException and ArgumentException from AddAsync become a 400
                // with the message as a plain string.
                return Results.Ok(await folders.AddAsync(request.Path, cancellationToken));
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                return Results.BadRequest(exception.Message);
            }
        });
        // The guid constraint means a non-GUID id matches no route, so routing answers it. Inside
        // the handler, an InvalidOperationException from RequestRemovalAsync is reported as 404.
        app.MapDelete("/api/local/shared-folders/{id:guid}", async (Guid id, WorkerSharedFolderService folders, CancellationToken cancellationToken) =>
        {
            try
            {
                await folders.RequestRemovalAsync(id, cancellationToken);
                return Results.NoContent();
            }
            catch (InvalidOperationException exception)
            {
                return Results.NotFound(exception.Message);
            }
        });

        await app.RunAsync();
    }

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version.
    /// </summary>
    internal static string ReadVersion() =>
        typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// Turns a configured tool path into what gets launched. Environment variables are expanded,
    /// then a relative value containing a directory separator is anchored to the application
    /// directory. A bare name or a rooted path is returned as expanded. Example: tools/ffmpeg.exe
    /// becomes the full path under AppContext.BaseDirectory, while ffmpeg stays ffmpeg.
    /// </summary>
    internal static string ResolveConfiguredPath(string configuredPath)
    {
        var expanded = Environment.ExpandEnvironmentVariables(configuredPath);
        var hasPathPart = expanded.Contains(Path.DirectorySeparatorChar) ||
                          expanded.Contains(Path.AltDirectorySeparatorChar);
        if (!Path.IsPathRooted(expanded) && hasPathPart)
        {
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, expanded));
        }

        return expanded;
    }

    /// <summary>
    /// Creates the token file's parent directory if needed, then replaces any existing file with
    /// the new token.
    /// </summary>
    internal static void WriteToken(string configuredPath, string token)
    {
        var path = Environment.ExpandEnvironmentVariables(configuredPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, token);
    }

    /// <summary>
    /// Checks only DataRoot, the token path and the port. The port must lie in 1 to 65535, so 0 or
    /// 70000 stops startup before any service is registered.
    /// </summary>
    internal static void ValidateOptions(WorkerOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.DataRoot))
        {
            throw new InvalidOperationException("Worker data root is required.");
        }
        if (string.IsNullOrWhiteSpace(options.LocalControlTokenPath))
        {
            throw new InvalidOperationException("Worker local-control token path is required.");
        }
        if (options.LocalControlPort is < 1 or > 65535)
        {
            throw new InvalidOperationException("Worker local-control port is invalid.");
        }
    }
}
