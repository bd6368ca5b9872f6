using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Nexus.Ai;
using Nexus.Contracts.LocalControl;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Features.DaVinci;
using Nexus.Coordinator.Service.Features.Diagnostics;
using Nexus.Coordinator.Service.Features.FrontendUpdates;
using Nexus.Coordinator.Service.Features.Media;
using Nexus.Coordinator.Service.Features.Reviews;
using Nexus.Coordinator.Service.Features.Setup;
using Nexus.Coordinator.Service.Features.SharedFolders;
using Nexus.Coordinator.Service.Features.Team;
using Nexus.Coordinator.Service.Features.Settings;
using Nexus.Coordinator.Service.Features.Workers;
using Nexus.Coordinator.Service.Options;
using Nexus.Coordinator.Service.Routing;
using Nexus.Coordinator.Service.Security;
using Nexus.Coordinator.Service.Configuration;
using Nexus.MediaProcessing;
using Nexus.Render;
using Nexus.SharedFolders;
using Nexus.SystemInformation;

public partial class Program {
    public static async Task Main(string[] args) {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions {
            Args = args,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
        });
        builder.Host.UseWindowsService(options => {
            options.ServiceName = "Nexus.Coordinator.Service";
        });
        var options = builder.Configuration.GetRequiredSection(CoordinatorOptions.SectionName).Get<CoordinatorOptions>();
        // Setup completion is read from the data root before runtime settings are applied, and
        // this flag, not the applied options, decides whether the network listeners, certificate
        // and background monitors exist in this process.
        var setupComplete = CoordinatorRuntimeSettings.IsSetupComplete(options.DataRoot);
        options = CoordinatorRuntimeSettings.Apply(options);
        Validate(options, builder.Environment, setupComplete);
        var diagnostics = new DiagnosticLogStore(options.DataRoot);
        builder.Logging.AddProvider(new DiagnosticFileLoggerProvider(diagnostics));
        diagnostics.Write(Microsoft.Extensions.Logging.LogLevel.Information,
            "Nexus.Coordinator.Startup", new EventId(1), "Coordinator initialization started.", null, null);
        X509Certificate2? certificate;
        LocalControlToken localToken;
        try {
            // Before setup there is no certificate, so only the localhost control listener is
            // opened below; the non-null assertions on the HTTPS listeners rely on this same flag.
            certificate = setupComplete
                ? CoordinatorCertificate.LoadOrCreate(options)
                : null;
            // A fresh token is created and written to disk on every start; if writing fails the
            // service does not start, because local-control clients could not authenticate.
            localToken = LocalControlToken.Create();
            WriteLocalToken(options.LocalControlTokenPath, localToken.Value);
        } catch (Exception exception) {
            diagnostics.Write(Microsoft.Extensions.Logging.LogLevel.Critical,
                "Nexus.Coordinator.Startup", new EventId(2), "Coordinator security initialization failed.", exception, null);
            throw;
        }
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(diagnostics);
        if (certificate is not null) {
            builder.Services.AddSingleton(certificate);
        }
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<SessionStore>();
        builder.Services.AddSingleton<LoginThrottle>();
        builder.Services.AddSingleton<MediaTicketService>();
        builder.Services.AddSingleton<PairingCodeStore>();
        builder.Services.AddSingleton<WorkerConnectionRegistry>();
        builder.Services.AddSingleton<FrontendUpdatePublisher>();
        builder.Services.AddSingleton<OriginalTransferRegistry>();
        builder.Services.AddSingleton<RenderCancellationRegistry>();
        builder.Services.AddSingleton<Nexus.SharedFolders.SharedFolderScanner>();
        builder.Services.AddSingleton(new ProcessingFailureJournal(options.DataRoot, "Coordinator"));
        var ffmpegPath = ResolveToolPath(options.FfmpegPath);
        var ffprobePath = ResolveToolPath(options.FfprobePath);
        var mediaProcessingOptions = new MediaProcessingOptions(ffmpegPath, ffprobePath, options.BrawToolPath, options.BrawLibrariesPath);
        builder.Services.AddSingleton(mediaProcessingOptions);
        builder.Services.AddSingleton<IMetadataReader, FfprobeMetadataReader>();
        builder.Services.AddSingleton<IThumbnailGenerator, FfmpegThumbnailGenerator>();
        builder.Services.AddSingleton<IProxyGenerator, FfmpegProxyGenerator>();
        builder.Services.AddSingleton<IAiModelSource>(_ => new AiModelSource(new HttpClient { Timeout = Timeout.InfiniteTimeSpan },
            Path.Combine(AppContext.BaseDirectory, "BundledModels")));
        builder.Services.AddSingleton(services => new AiModelProvisioner(
            Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.DataRoot)), "ai-models"),
            services.GetRequiredService<IAiModelSource>()));
        builder.Services.AddSingleton<IAiModelProvider>(services => services.GetRequiredService<AiModelProvisioner>());
        builder.Services.AddSingleton<ITextEmbedder>(services => new TextEmbedder(services.GetRequiredService<IAiModelProvider>()));
        builder.Services.AddSingleton<IMediaAnalyzer>(services => new MediaAnalyzer(
            services.GetRequiredService<IAiModelProvider>(),
            services.GetRequiredService<ITextEmbedder>(),
            ffmpegPath,
            ffprobePath));
        builder.Services.AddSingleton<AiAssignmentNotifier>();
        builder.Services.AddSingleton<Nexus.MediaProcessing.MediaProcessor>();
        builder.Services.AddSingleton<Nexus.Coordinator.Service.Features.DaVinci.UserSessionRenderBroker>();
        builder.Services.AddSingleton<IRenderService>(services => services.GetRequiredService<Nexus.Coordinator.Service.Features.DaVinci.UserSessionRenderBroker>());
        builder.Services.AddSingleton(new MachineInformationReader(options.StorageRoot, typeof(Program).Assembly));
        // The hosted monitors run only after setup. Finishing setup does not start them in this
        // process; they start on the next process start.
        if (setupComplete) {
            builder.Services.AddHostedService<FrontendOutboxPublisher>();
            builder.Services.AddHostedService<CoordinatorDiscoveryService>();
            builder.Services.AddHostedService<CoordinatorSharedFolderMonitor>();
            builder.Services.AddHostedService<CoordinatorMediaMonitor>();
            builder.Services.AddHostedService<CoordinatorProxyMonitor>();
            builder.Services.AddHostedService<AiProcessingMonitor>();
            builder.Services.AddHostedService<OriginalTransferRecoveryService>();
            builder.Services.AddHostedService<RenderQueueMonitor>();
        }
        builder.Services.AddScoped<CoordinatorSetupService>();
        builder.Services.AddScoped<WorkerService>();
        builder.Services.AddScoped<SharedFolderService>();
        builder.Services.AddScoped<MediaIngestionService>();
        builder.Services.AddScoped<ProxyIngestionService>();
        builder.Services.AddScoped<CoordinatorMediaService>();
        builder.Services.AddScoped<MediaProxyService>();
        builder.Services.AddScoped<MediaReadService>();
        builder.Services.AddScoped<MediaSearchService>();
        builder.Services.AddScoped<MediaAuthorizationService>();
        builder.Services.AddScoped<OriginalFileTransferService>();
        builder.Services.AddScoped<UserTagService>();
        builder.Services.AddScoped<TeamService>();
        builder.Services.AddScoped<CoordinatorAiService>();
        builder.Services.AddScoped<AiIngestionService>();
        builder.Services.AddScoped<AiProcessingService>();
        builder.Services.AddScoped<DaVinciMediaService>();
        builder.Services.AddScoped<RenderSubmissionService>();
        builder.Services.AddScoped<ReviewService>();
        CoordinatorDatabase.AddCoordinatorDatabase(builder.Services, options);
        builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        builder.WebHost.ConfigureKestrel(kestrel => {
            if (setupComplete) {
                // Worker and admin listeners bind all interfaces over HTTPS with the same
                // certificate, while the control listener stays on localhost without TLS and is
                // guarded by the token instead.
                kestrel.ListenAnyIP(options.WorkerPort, endpoint => endpoint.UseHttps(certificate!));
                kestrel.ListenAnyIP(options.AdminWebPort, endpoint => endpoint.UseHttps(certificate!));
            }
            kestrel.ListenLocalhost(options.LocalControlPort);
        });

        WebApplication app;
        try {
            app = builder.Build();
        } catch (Exception exception) {
            diagnostics.Write(Microsoft.Extensions.Logging.LogLevel.Critical,
                "Nexus.Coordinator.Startup", new EventId(3), "The Coordinator host could not be built.", exception, null);
            throw;
        }
        var startupLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Nexus.Coordinator.Startup");
        try {
            await app.EnsureCoordinatorDatabaseAsync();
        } catch (Exception exception) {
            startupLogger.LogCritical(exception, "The Coordinator database could not be initialized.");
            throw;
        }
        // Unhandled exceptions are logged only. Unobserved task exceptions are marked observed, so
        // a faulted fire-and-forget task is logged instead of escalating.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) => {
            startupLogger.LogCritical(eventArgs.ExceptionObject as Exception,
                "An unhandled process exception occurred. Terminating: {IsTerminating}", eventArgs.IsTerminating);
        };
        TaskScheduler.UnobservedTaskException += (_, eventArgs) => {
            startupLogger.LogError(eventArgs.Exception, "An unobserved background task exception occurred.");
            eventArgs.SetObserved();
        };
        app.Lifetime.ApplicationStarted.Register(() => startupLogger.LogInformation(
            "Nexus Coordinator started. Version {Version}.", DisplayVersion()));
        app.Lifetime.ApplicationStopping.Register(() => startupLogger.LogInformation("Nexus Coordinator is stopping."));
        app.UseRouting();
        app.UseMiddleware<DiagnosticExceptionMiddleware>();
        app.UseWebSockets(new WebSocketOptions {
            KeepAliveInterval = TimeSpan.FromSeconds(5),
            KeepAliveTimeout = TimeSpan.FromSeconds(10)
        });
        // This runs after UseRouting so GetEndpoint() already reflects the matched route, and
        // before authentication so requests from the wrong listener are turned away before any
        // session lookup.
        app.Use(async (context, next) => {
            var owner = context.GetEndpoint()?.Metadata.GetMetadata<ListenerOwner>();
            // Endpoints tagged with a ListenerOwner answer 404 on any other port, so an admin or
            // local-control route is never reachable through the worker listener. Endpoints
            // without the tag pass this check.
            if (owner is not null && !owner.Matches(context.Connection.LocalPort, options)) {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            // Every request on the local-control port must carry the token written at startup in
            // the X-Nexus-Local-Token header, including untagged routes. The token is regenerated
            // each start, so clients must reread the file after a restart.
            if (context.Connection.LocalPort == options.LocalControlPort &&
                !localToken.Matches(context.Request.Headers[LocalControlHeaders.Token].FirstOrDefault())) {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.UseMiddleware<Nexus.Coordinator.Service.Features.Authentication.AuthenticationMiddleware>();
        // Static files, including the admin web bundle, are served only on the admin port, with
        // caching disabled so browsers pick up a new frontend after an update.
        app.UseWhen(context => context.Connection.LocalPort == options.AdminWebPort,
            adminWeb => adminWeb.UseStaticFiles(new StaticFileOptions {
                OnPrepareResponse = context => {
                context.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                context.Context.Response.Headers.Pragma = "no-cache";
                context.Context.Response.Headers.Expires = "0";
                }
            }));
        app.MapGet("/api/coordinator/status", () => Results.Ok(new { Mode = "Online" }))
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true));
        app.MapGet("/api/local/status", async (CoordinatorSetupService setup, CancellationToken cancellationToken) => {
            var status = await setup.GetStatusAsync(cancellationToken);
            return Results.Ok(new LocalServiceStatus(LocalServiceRole.Coordinator,
                DisplayVersion(),
                !status.IsComplete,
                status.IsComplete && setupComplete ? HttpsUrl(status.NetworkAddress, status.AdminWebPort) : null));
        }).WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        app.MapGet("/api/local/processing", async (CoordinatorDbContext database, CoordinatorAiService ai, CancellationToken cancellationToken) => {
            // Items in removed or rejected folders are left out of every count. This stays an
            // IQueryable, so Contains becomes a subquery in the SQL.
            var activeFolders = database.SharedFolders.AsNoTracking()
                .Where(folder => folder.ApprovalState != SharedFolderApprovalState.Removed &&
                    folder.ApprovalState != SharedFolderApprovalState.Rejected)
                .Select(folder => folder.Id);
            var items = await database.LocalMediaPreparations.AsNoTracking()
                .Where(item => activeFolders.Contains(item.SharedFolderId))
                .Select(item => new { item.State, item.ProxyState, item.AiState, item.RelativePath, item.UpdatedAt })
                .ToListAsync(cancellationToken);
            var aiReady = await ai.IsReadyAsync(cancellationToken);
            // Buckets are exclusive with failure taking priority: an item with any failed stage
            // counts only as failed, even if another stage is still processing.
            var failed = items.Count(item => item.State == "Failed" || item.ProxyState == ProxyState.Failed || item.AiState == AiState.Failed);
            var processing = items.Count(item =>
                item.State != "Failed" && item.ProxyState != ProxyState.Failed && item.AiState != AiState.Failed &&
                (item.State == "Processing" || item.ProxyState == ProxyState.Processing || item.AiState == AiState.Processing));
            var completed = items.Count(item => item.State == "Completed" &&
                item.ProxyState != ProxyState.Failed && item.AiState != AiState.Failed &&
                item.ProxyState != ProxyState.Processing && item.AiState != AiState.Processing);
            // An item counts as waiting for AI only when the AI models are ready, so a ready item
            // with pending AI is not shown as current work while AI is unavailable. A failed item
            // counts only as failed, so it is never the current work.
            var current = items
                .Where(item => item.State != "Failed" && item.ProxyState != ProxyState.Failed && item.AiState != AiState.Failed)
                .Where(item => item.State is "Queued" or "Processing" ||
                    item.ProxyState is ProxyState.Pending or ProxyState.Processing ||
                    item.AiState == AiState.Processing ||
                    aiReady && item.State == "Ready" && item.ProxyState != ProxyState.Failed &&
                        (item.AiState is null or AiState.Pending))
                .OrderBy(item => item.ProxyState == ProxyState.Processing || item.AiState == AiState.Processing || item.State == "Processing" ? 0 : 1)
                .ThenBy(item => item.UpdatedAt)
                .ThenBy(item => item.RelativePath)
                .FirstOrDefault();
            // The stage label follows the same priority as the selection: a running proxy comes
            // before running AI, then thumbnailing, then pending proxy, then pending AI, then
            // queued.
            var stage = current?.ProxyState == ProxyState.Processing ? "Proxy"
                : current?.AiState == AiState.Processing ? "AI"
                : current?.State == "Processing" ? "Thumbnail"
                : current?.State is "Ready" or "Completed" && current.ProxyState == ProxyState.Pending ? "Proxy"
                : aiReady && current?.State == "Ready" && current.ProxyState != ProxyState.Failed &&
                    (current.AiState is null or AiState.Pending) ? "AI"
                : current?.State == "Queued" ? "Queued"
                : null;
            // Pending is the remainder after the other three buckets. Math.Max keeps it at zero or
            // more. For example, 10 items with 2 failed, 3 processing and 4 completed give 1
            // pending.
            return Results.Ok(new LocalProcessingStatus(Math.Max(0, items.Count - failed - processing - completed),
                processing, failed, completed, stage, current is null ? null : Path.GetFileName(current.RelativePath)));
        }).WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        app.MapGet("/api/about", () => Results.Ok(new {
            Name = "Nexus",
            Version = DisplayVersion(),
            BuildIdentifier = BuildIdentifier(),
            Component = "Coordinator"
        })).WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true));
        app.MapSetupEndpoints();
        app.MapAuthenticationEndpoints();
        app.MapWorkerEndpoints();
        app.MapSharedFolderEndpoints();
        app.MapMediaTransferEndpoints();
        app.MapMediaEndpoints();
        app.MapDaVinciEndpoints();
        app.MapRenderAgentEndpoints();
        app.MapReviewEndpoints();
        app.MapTeamEndpoints();
        app.MapSettingsEndpoints();
        app.MapGet("/api/local/ai", async (CoordinatorAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.ReadAsync(cancellationToken))).WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        app.MapPut("/api/local/ai", async (SetLocalAiRequest request, CoordinatorAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.SetAsync(request.Enabled, cancellationToken))).WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        app.MapPost("/api/local/ai/setup", async (CoordinatorAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.SetupAsync(cancellationToken))).WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        app.MapPost("/api/local/ai/retry", async (CoordinatorAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.RetryAsync(cancellationToken))).WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        app.MapPost("/api/local/ai/cancel", async (CoordinatorAiService ai, CancellationToken cancellationToken) =>
            Results.Ok(await ai.CancelAsync(cancellationToken))).WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        app.MapPost("/api/local/ai/import", async (ImportLocalAiRequest request, CoordinatorAiService ai, CancellationToken cancellationToken) => {
            try { return Results.Ok(await ai.ImportAsync(request.SourceDirectory, cancellationToken)); }
            catch (ArgumentException exception) { return Results.BadRequest(new { exception.Message }); }
            catch (InvalidOperationException exception) { return Results.Conflict(new { exception.Message }); }
        }).WithMetadata(new ListenerOwner(ListenerType.LocalControl));
        // The SPA fallback is owned by the admin listener, so unknown paths on the worker or
        // control port return 404 instead of index.html.
        app.MapFallbackToFile("index.html").WithMetadata(new ListenerOwner(ListenerType.AdminWeb));
        await app.RunAsync();
    }

    /// <summary>
    /// For an informational version "1.4.0+abc123" this returns "1.4.0"; without a '+' the whole
    /// string is returned.
    /// </summary>
    internal static string DisplayVersion() {
        var version = SemanticVersion();
        var buildSeparator = version.IndexOf('+');
        return buildSeparator < 0 ? version : version[..buildSeparator];
    }

    /// <summary>
    /// For "1.4.0+abc123" this returns "abc123"; without a '+' it returns the full version, the
    /// same value as DisplayVersion.
    /// </summary>
    internal static string BuildIdentifier() {
        var version = SemanticVersion();
        var buildSeparator = version.IndexOf('+');
        return buildSeparator < 0 ? version : version[(buildSeparator + 1)..];
    }

    /// <summary>
    /// Falls back to the assembly version, and then to "0.0.0", when no informational version
    /// attribute is present.
    /// </summary>
    internal static string SemanticVersion() {
        var informationalVersion = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        return !string.IsNullOrWhiteSpace(informationalVersion)
            ? informationalVersion
            : typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    // An IPv6 address goes in brackets, so the port stays apart from it.
    internal static string HttpsUrl(string address, int port) => $"https://{(address.Contains(':') ? $"[{address}]" : address)}:{port}";

    /// <summary>
    /// A bare tool name such as "ffmpeg" is returned unchanged, so it can be found on PATH. A
    /// relative path that contains a separator, such as "tools\ffmpeg.exe", is resolved against the
    /// install directory, not the working directory, which differs when running as a Windows
    /// service.
    /// </summary>
    internal static string ResolveToolPath(string configuredPath) {
        var expanded = Environment.ExpandEnvironmentVariables(configuredPath);
        var hasDirectory = expanded.Contains(Path.DirectorySeparatorChar) ||
            expanded.Contains(Path.AltDirectorySeparatorChar);
        return !Path.IsPathRooted(expanded) && hasDirectory
            ? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, expanded))
            : expanded;
    }

    internal static void WriteLocalToken(string configuredPath, string token) {
        var path = Environment.ExpandEnvironmentVariables(configuredPath);
        // The parent directory is created first so the token file can be written on first run. Any
        // existing token file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, token);
    }

    internal static IPAddress ParseAddress(string value) =>
        IPAddress.TryParse(value, out var parsed) ? parsed : throw new InvalidOperationException($"'{value}' is not a valid listener address.");

    internal static void Validate(CoordinatorOptions options, IWebHostEnvironment environment, bool setupComplete) {
        if (string.IsNullOrWhiteSpace(options.DataRoot)) {
            throw new InvalidOperationException("Coordinator data root is required.");
        }
        if (string.IsNullOrWhiteSpace(options.LocalControlTokenPath)) {
            throw new InvalidOperationException("Coordinator local-control token path is required.");
        }
        var ports = new[] { options.WorkerPort, options.AdminWebPort, options.LocalControlPort };
        // The three ports must be distinct, because the port a request arrives on decides which
        // routes and token checks apply to it.
        if (ports.Any(port => port is < 1 or > 65535) || ports.Distinct().Count() != ports.Length) {
            throw new InvalidOperationException("Coordinator listener ports must be valid and different.");
        }
        if (options.RenderConcurrency != 1) {
            throw new InvalidOperationException("DaVinci Render concurrency must be one.");
        }
        // After setup, outside Development, a loopback worker address is rejected because remote
        // workers could not reach it. An unparsable address also throws here.
        if (setupComplete && !environment.IsDevelopment() && IPAddress.IsLoopback(ParseAddress(options.WorkerAddress))) {
            throw new InvalidOperationException("The production Worker listener must use a network address.");
        }
    }
}
