/*
 * Keeps this worker connected to its coordinator over a WebSocket as a hosted background loop.
 * Each pass reads the completed setup settings from the database and asks the coordinator for the
 * registration state. Only when the worker is approved does it open the socket, sign the
 * coordinator's nonce challenge, and store the proxy resolution and transfer token it receives.
 * While connected, one loop sends status every 30 seconds, pushes pending shared folder and media
 * removal messages, and hands incoming messages to the shared folder, media and AI services.
 * Connection state is published through the shared runtime object, and transport failures take the
 * worker offline and retry with a doubling delay capped at 30 seconds.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.SystemInformation;
using Nexus.Worker.Service.Data;
using Nexus.Worker.Service.Features.Ai;
using Nexus.Worker.Service.Features.Media;
using Nexus.Worker.Service.Features.Setup;
using Nexus.Worker.Service.Features.SharedFolders;
using Microsoft.Extensions.DependencyInjection;

namespace Nexus.Worker.Service.Features.Connection;

/// <summary>
/// Injected services live as long as the hosted service, but every database read or write creates
/// its own async scope and resolves a WorkerDbContext there, so no context is held between calls.
/// </summary>
public sealed class WorkerConnectionService(
    IServiceScopeFactory scopes,
    CoordinatorClient coordinator,
    MachineInformationReader information,
    WorkerSharedFolderService sharedFolders,
    WorkerMediaService media,
    WorkerAiService ai,
    WorkerAiProcessingService aiProcessing,
    WorkerRuntimeState runtime) : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and enums travel as
    /// their member names rather than numbers, so both ends must agree on those names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Backoff for transport failures: it starts at one second and is reset by any pass that
        // ends without such a failure.
        var delay = TimeSpan.FromSeconds(1);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var settings = await ReadSettingsAsync(stoppingToken);
                if (settings is null)
                {
                    // Setup is not complete yet, so the service polls every second until a
                    // settings row with SetupComplete exists.
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                }
                else
                {
                    // Linking the runtime's reconnect token lets other code end the current
                    // connection without stopping the service; the resulting
                    // OperationCanceledException is caught below.
                    using var connectionLifetime = CancellationTokenSource.CreateLinkedTokenSource(
                        stoppingToken,
                        runtime.ReconnectToken);
                    await ConnectWhenApprovedAsync(settings, connectionLifetime.Token);
                }
                // Reaching this point means the pass ended normally, for example after a Close
                // frame or while waiting for approval, so backoff starts over.
                delay = TimeSpan.FromSeconds(1);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // Any cancellation while the service is not stopping, such as one from the
                // reconnect token, retries after only one second. A shutdown cancellation fails
                // this filter and leaves ExecuteAsync.
                runtime.IsOnline = false;
                delay = TimeSpan.FromSeconds(1);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or WebSocketException or IOException or JsonException)
            {
                // Only these four exception types are retried here; any other exception escapes
                // ExecuteAsync.
                runtime.IsOnline = false;
                await Task.Delay(delay, stoppingToken);
                // The delay doubles after each failure: 1, 2, 4, 8, 16 seconds, then min(32, 30) =
                // 30, and it stays at 30.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
            }
        }
    }

    async Task ConnectWhenApprovedAsync(WorkerSettingsSnapshot settings, CancellationToken cancellationToken)
    {
        // Registration state is fetched on every pass, so approval or removal on the coordinator
        // is picked up. A change is saved locally so the next settings snapshot matches it.
        var registrationState = await coordinator.ReadRegistrationStateAsync(settings, cancellationToken);
        if (registrationState != settings.RegistrationState)
            await SaveRegistrationStateAsync(registrationState, cancellationToken);
        // The snapshot is copied with the fresh state through a with-expression rather than being
        // reread from the database.
        if (registrationState == WorkerRegistrationState.Approved)
            await ConnectAsync(settings with { RegistrationState = registrationState }, cancellationToken);
        else
        {
            // Removal cancels all AI processing. Any state other than Approved waits three seconds
            // and returns, so ExecuteAsync starts a new pass that rereads the settings.
            if (registrationState == WorkerRegistrationState.Removed)
                await aiProcessing.CancelAllAsync(cancellationToken);
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
        }
    }

    async Task ConnectAsync(WorkerSettingsSnapshot settings, CancellationToken cancellationToken)
    {
        using var socket = coordinator.CreateSocket(settings);
        await socket.ConnectAsync(CoordinatorClient.ConnectionAddress(settings), cancellationToken);
        // The handshake must run in this order: receive Challenge with a nonce, send Authenticate
        // with a signature, then receive Authenticated. Any other reply throws WebSocketException,
        // which ExecuteAsync retries with backoff.
        var challenge = await ReceiveAsync(socket, cancellationToken);
        if (challenge?.Type != "Challenge" || string.IsNullOrWhiteSpace(challenge.Nonce))
            throw new WebSocketException("Coordinator did not send an authentication challenge.");
        using var key = ECDsa.Create();
        // The stored PKCS#8 key is imported into a fresh ECDsa instance for each connection; the
        // discarded output is the byte count read.
        key.ImportPkcs8PrivateKey(settings.PrivateKey, out _);
        // The signed bytes come from both the worker id and this nonce, hashed with SHA-256, so
        // the signature is tied to this worker and this one challenge.
        var signature = Convert.ToBase64String(key.SignData(
            WorkerIdentityProof.ConnectionChallenge(settings.WorkerId, challenge.Nonce),
            HashAlgorithmName.SHA256));
        await SendAsync(
            socket,
            new WorkerConnectionMessage("Authenticate", Signature: signature),
            cancellationToken);
        var authenticated = await ReceiveAsync(socket, cancellationToken);
        if (authenticated?.Type != "Authenticated")
            throw new WebSocketException("Coordinator rejected Worker authentication.");
        // A missing resolution is passed as an empty string, so IsValid decides on it instead of
        // receiving null.
        if (!ProxyResolutions.IsValid(authenticated.ProxyResolution ?? ""))
            throw new WebSocketException("Coordinator did not provide a valid Proxy resolution.");
        if (string.IsNullOrWhiteSpace(authenticated.TransferToken))
            throw new WebSocketException("Coordinator did not provide a transfer token.");
        // The resolution is persisted before it is published to the runtime, and saving it also
        // rewrites it on the active shared folders.
        await SaveProxyResolutionAsync(authenticated.ProxyResolution!, cancellationToken);
        runtime.ProxyResolution = authenticated.ProxyResolution!;
        runtime.TransferToken = authenticated.TransferToken;
        // The worker is marked online only after every handshake check has passed.
        runtime.IsOnline = true;
        try
        {
            await MaintainConnectionAsync(socket, cancellationToken);
        }
        finally
        {
            // The finally block runs on every exit, cancellation included, so the runtime drops
            // this connection's online flag and transfer token once the connection ends.
            runtime.IsOnline = false;
            runtime.TransferToken = null;
        }
    }

    async Task MaintainConnectionAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // A single receive stays pending across iterations and is replaced only after it
        // completes, because ClientWebSocket allows just one outstanding receive at a time.
        var receive = ReceiveAsync(socket, cancellationToken);
        // MinValue makes the first iteration send status immediately.
        var nextStatus = DateTimeOffset.MinValue;
        while (socket.State == WebSocketState.Open)
        {
            if (DateTimeOffset.UtcNow >= nextStatus)
            {
                await SendStatusAsync(socket, cancellationToken);
                nextStatus = DateTimeOffset.UtcNow.AddSeconds(30);
            }
            // The outgoing queues are polled on every iteration, so new items go out within about
            // two seconds.
            await SendSharedFoldersAsync(socket, cancellationToken);
            await SendMediaRemovalsAsync(socket, cancellationToken);
            // The two-second pause limits how long a quiet socket blocks polling. If the token is
            // cancelled, the awaited pause throws and the connection ends.
            var pause = Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            var completed = await Task.WhenAny(receive, pause);
            if (completed == receive)
            {
                var message = await receive;
                // A null message means a Close frame, which ends the loop normally.
                if (message is null) break;
                // A message with an unknown type or a missing payload is ignored, but the receive
                // is still rearmed below.
                if (message.Type == "SharedFolderDecision" && message.SharedFolderDecision is not null)
                    await sharedFolders.ApplyDecisionAsync(message.SharedFolderDecision, cancellationToken);
                else if (message.Type == "SharedFolderAcknowledgement" && message.SharedFolderAcknowledgement is not null)
                    await sharedFolders.MarkSentAsync(
                        message.SharedFolderAcknowledgement.SharedFolderId,
                        message.SharedFolderAcknowledgement.Revision,
                        cancellationToken);
                else if (message.Type == "MediaRemovalConfirmation" && message.MediaRemovalConfirmation is not null)
                    await media.ConfirmRemovalAsync(message.MediaRemovalConfirmation, cancellationToken);
                else if (message.Type == "MediaProxyRequest" && message.MediaProxyRequest is not null)
                    await media.QueueProxyAsync(message.MediaProxyRequest, cancellationToken);
                else if (message.Type == "OriginalFileRequest" && message.OriginalFileRequest is not null)
                {
                    // The upload runs beside this loop, so the socket keeps receiving and answers
                    // the coordinator's keep-alive pings while a large Original is sent.
                    var original = message.OriginalFileRequest;
                    // The upload observes the connection token, while CancellationToken.None keeps
                    // Task.Run from skipping the start.
                    _ = Task.Run(() => media.SendOriginalAsync(original, cancellationToken), CancellationToken.None);
                }
                else if (message.Type == "AnalyzeMediaRequest" && message.AnalyzeMediaRequest is not null)
                    await aiProcessing.QueueAsync(message.AnalyzeMediaRequest, cancellationToken);
                else if (message.Type == "CancelMediaAi" && message.CancelMediaAi is not null)
                    await aiProcessing.CancelAsync(message.CancelMediaAi, cancellationToken);
                else if (message.Type == "ProxyResolutionChanged")
                {
                    // An invalid resolution in this message is ignored without a reply.
                    if (ProxyResolutions.IsValid(message.ProxyResolution ?? ""))
                    {
                        runtime.ProxyResolution = message.ProxyResolution!;
                        await SaveProxyResolutionAsync(message.ProxyResolution!, cancellationToken);
                    }
                }
                // The next receive is rearmed only after the current message has been handled, so
                // messages are processed one at a time in arrival order.
                receive = ReceiveAsync(socket, cancellationToken);
            }
        }
    }

    async Task SendMediaRemovalsAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Removal messages are sent in the order the media service returns them.
        foreach (var message in await media.ReadRemovalMessagesAsync(cancellationToken))
            await SendAsync(socket, message, cancellationToken);
    }

    async Task SendSharedFoldersAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Sending does not mark these updates as sent; that happens only when a
        // SharedFolderAcknowledgement arrives with the folder id and revision.
        foreach (var update in await sharedFolders.ReadOutgoingAsync(cancellationToken))
            await SendAsync(socket, update.Message, cancellationToken);
    }

    async Task SendStatusAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var aiStatus = await ai.ReadMachineStatusAsync(cancellationToken);
        // Machine information takes the AI state as its enum name, and the with-expression then
        // adds the AI enabled flag and preparation groups.
        var current = information.Read(aiStatus.State.ToString())
            with
        {
            AiEnabled = aiStatus.Enabled,
            AiPreparationGroups = aiStatus.PreparationGroups
        };
        // The counts are gathered one after another, and each database read uses its own scope.
        var sharedFolderCount = await CountSharedFoldersAsync(cancellationToken);
        var activeProcessing = await ReadProcessingCountsAsync(cancellationToken);
        var aiOperations = await aiProcessing.InventoryAsync(cancellationToken);
        var message = new WorkerConnectionMessage(
            "Status",
            Status: new WorkerStatusUpdate(
                current,
                sharedFolderCount,
                activeProcessing,
                aiOperations));
        await SendAsync(socket, message, cancellationToken);
    }

    async Task<WorkerActiveProcessingCounts> ReadProcessingCountsAsync(
        CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // One no-tracking query is reused for three separate CountAsync round trips. The AI count
        // comes from the processing service instead of this table.
        var jobs = database.ProcessingJobs.AsNoTracking();
        var processing = await jobs.CountAsync(
            job => job.State == ProcessingJobWorkflowState.Processing,
            cancellationToken);
        var proxies = await jobs.CountAsync(
            job => job.ProxyState == ProxyState.Processing,
            cancellationToken);
        var ais = await aiProcessing.ActiveCountAsync(cancellationToken);
        var uploading = await jobs.CountAsync(
            job => job.State == ProcessingJobWorkflowState.Uploading,
            cancellationToken);
        return new WorkerActiveProcessingCounts(
            processing,
            proxies,
            ais,
            uploading);
    }

    async Task<WorkerSettingsSnapshot?> ReadSettingsAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // Returns null when no completed settings row exists; more than one completed row makes
        // SingleOrDefaultAsync throw.
        var settings = await database.Settings.AsNoTracking().SingleOrDefaultAsync(
            setting => setting.SetupComplete,
            cancellationToken);
        // The values are copied into a snapshot so nothing tied to the disposed context is
        // returned.
        return settings is null
            ? null
            : new WorkerSettingsSnapshot(
                settings.WorkerId,
                settings.Name,
                settings.PrivateKey,
                settings.CoordinatorAddress,
                settings.CoordinatorCertificateFingerprint,
                settings.RegistrationState);
    }

    async Task SaveRegistrationStateAsync(
        WorkerRegistrationState state,
        CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // SingleAsync expects exactly one settings row and throws if there are none or several.
        var settings = await database.Settings.SingleAsync(cancellationToken);
        settings.RegistrationState = state;
        await database.SaveChangesAsync(cancellationToken);
    }

    async Task SaveProxyResolutionAsync(string resolution, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        var settings = await database.Settings.SingleAsync(cancellationToken);
        // An unchanged resolution returns early, with no folder rewrite and no save.
        if (settings.ProxyResolution == resolution) return;
        settings.ProxyResolution = resolution;
        // Rejected and Removed folders keep their old resolution; this is the same filter
        // CountSharedFoldersAsync uses.
        var folders = await database.SharedFolders
            .Where(folder => folder.ApprovalState != SharedFolderApprovalState.Rejected
                && folder.ApprovalState != SharedFolderApprovalState.Removed)
            .ToListAsync(cancellationToken);
        foreach (var folder in folders)
            folder.ProxyResolution = resolution;
        // A single SaveChangesAsync writes the settings and the folders together.
        await database.SaveChangesAsync(cancellationToken);
    }

    async Task<int> CountSharedFoldersAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        return await database.SharedFolders.CountAsync(
            folder => folder.ApprovalState != SharedFolderApprovalState.Rejected
                && folder.ApprovalState != SharedFolderApprovalState.Removed,
            cancellationToken);
    }

    static async Task SendAsync(ClientWebSocket socket, WorkerConnectionMessage message, CancellationToken cancellationToken)
    {
        // Each message is serialized to UTF-8 and sent as one complete text frame, because
        // endOfMessage is true.
        await socket.SendAsync(
            new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(message, Json)),
            WebSocketMessageType.Text,
            true,
            cancellationToken);
    }

    static async Task<WorkerConnectionMessage?> ReceiveAsync(
        ClientWebSocket socket,
        CancellationToken cancellationToken)
    {
        // A 64 KiB buffer is reused for each read, and chunks are appended until EndOfMessage. For
        // example, a 150,000-byte message needs at least three reads: 65,536 + 65,536 + 18,928.
        var buffer = new byte[65536];
        using var received = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            // A Close frame returns null immediately and discards any partial data already read.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            received.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // A JSON literal null also deserializes to null, which callers treat the same as a closed
        // connection.
        return JsonSerializer.Deserialize<WorkerConnectionMessage>(received.ToArray(), Json);
    }
}
