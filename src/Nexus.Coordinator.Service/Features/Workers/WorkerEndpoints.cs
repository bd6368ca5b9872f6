/*
 * Maps the coordinator's endpoints for pairing, registering, approving and removing workers, the
 * worker WebSocket, and the admin frontend's server-sent update stream. Each route carries a
 * ListenerOwner tag naming the admin web or worker listener, and admin routes also carry
 * SessionRequired. A worker first registers with a one-time pairing code. It then proves its
 * identity by signing ECDSA challenges that are checked against the public key stored at
 * registration. Once approved, it holds a WebSocket on which the coordinator sends "Authenticated"
 * with a transfer token, then pending folder decisions, proxies and AI work, and then dispatches
 * the worker's messages. Approve and remove increment the worker's Version and queue a
 * WorkerChanged outbox record in the same save.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nexus.Contracts.Discovery;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Features.FrontendUpdates;
using Nexus.Coordinator.Service.Features.Media;
using Nexus.Coordinator.Service.Options;
using Nexus.Coordinator.Service.Routing;
using Nexus.Coordinator.Service.Security;
using Microsoft.EntityFrameworkCore;

namespace Nexus.Coordinator.Service.Features.Workers;

public static class WorkerEndpoints
{
    /// <summary>
    /// Shared by WebSocket messages and the event stream: web defaults (camelCase names,
    /// case-insensitive reads) with enums written as strings, so worker and frontend parsers must
    /// use the same names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static void MapWorkerEndpoints(this WebApplication app)
    {
        // Carries no ListenerOwner or session metadata, unlike every other route here; it reports
        // the service name, machine name and both configured ports.
        app.MapGet("/api/discovery", (CoordinatorOptions options) =>
            Results.Ok(new CoordinatorDiscoveryProbe("Nexus", Environment.MachineName, options.WorkerPort, options.AdminWebPort)));

        app.MapPost("/api/workers/pairing-code", CreatePairingCodeAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true));

        app.MapGet("/api/workers", ReadMachinesAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true));

        app.MapPost("/api/workers/{workerId:guid}/approve", ApproveAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true));

        app.MapGet("/api/workers/{workerId:guid}/removal-impact", ReadRemovalImpactAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true));

        app.MapDelete("/api/workers/{workerId:guid}", RemoveAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true));

        // Tagged SessionRequired(false) unlike the other admin routes, yet the handler still reads
        // the authenticated user and session token from the context.
        app.MapGet("/connections/admin", StreamFrontendUpdatesAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));

        // Worker-listener routes have no session metadata; they authenticate inside the handlers
        // by pairing code or by signature.
        app.MapPost("/api/worker-registration/register", RegisterAsync)
            .WithMetadata(new ListenerOwner(ListenerType.Worker));

        app.MapPost("/api/worker-registration/status", ReadRegistrationStatusAsync)
            .WithMetadata(new ListenerOwner(ListenerType.Worker));

        // Map accepts any HTTP method; the handler itself answers 400 to anything that is not a
        // WebSocket request.
        app.Map("/connections/workers", ConnectWorkerAsync)
            .WithMetadata(new ListenerOwner(ListenerType.Worker));
    }

    /// <summary>
    /// Issues a pairing code and attaches the https worker-port address the worker is told to dial.
    /// </summary>
    private static async Task<IResult> CreatePairingCodeAsync(
        HttpContext context,
        PairingCodeStore codes,
        CoordinatorDbContext database,
        CancellationToken cancellationToken)
    {
        var result = codes.Create();
        // SingleAsync throws unless exactly one settings row exists.
        var settings = await database.Settings.AsNoTracking().SingleAsync(cancellationToken);
        var requestedHost = context.Request.Host.Host;
        var host = IsRemoteAddress(requestedHost) ? requestedHost : settings.NetworkAddress;
        var address = new UriBuilder(Uri.UriSchemeHttps, host, settings.WorkerPort).Uri.ToString().TrimEnd('/');
        return Results.Ok(result with { CoordinatorAddress = address });
    }

    /// <summary>
    /// Decides whether the host in the request is usable by another machine: empty, localhost,
    /// loopback and wildcard addresses are not.
    /// </summary>
    private static bool IsRemoteAddress(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !IPAddress.TryParse(host, out var address) || !IPAddress.IsLoopback(address) &&
            !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any);
    }

    /// <summary>
    /// Registers a worker against a pairing code and returns the coordinator's certificate
    /// fingerprint, admin address and proxy resolution with an authenticator over them.
    /// </summary>
    private static async Task<IResult> RegisterAsync(
        RegisterWorkerRequest request,
        PairingCodeStore codes,
        WorkerService workers,
        CoordinatorDbContext database,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // Size and shape checks run before the pairing code store is consulted.
        if (!Valid(request))
        {
            return Results.BadRequest("Worker registration data is invalid.");
        }

        // The returned key is what authenticates the response below; null covers both unknown and
        // expired codes.
        var key = codes.TryConsume(request);
        if (key is null)
        {
            return Results.BadRequest("Pairing code is invalid or expired.");
        }

        try
        {
            var worker = await workers.RegisterAsync(request, cancellationToken);
            var certificate = services.GetRequiredService<System.Security.Cryptography.X509Certificates.X509Certificate2>();
            var fingerprint = CoordinatorCertificate.Fingerprint(certificate);
            var settings = await database.Settings.AsNoTracking().SingleAsync(cancellationToken);
            // This address uses the admin web port, while the one from CreatePairingCodeAsync uses
            // the worker port.
            var address = new UriBuilder(Uri.UriSchemeHttps, settings.NetworkAddress, settings.AdminWebPort).Uri.ToString().TrimEnd('/');
            // The authenticator is derived from the pairing key and binds every returned field to
            // this request's worker id, public key and client nonce.
            return Results.Ok(new RegisterWorkerResponse(
                worker.RegistrationState,
                fingerprint,
                address,
                settings.ProxyResolution,
                WorkerRegistrationProof.CreateResponseAuthenticator(
                    key,
                    worker.RegistrationState,
                    fingerprint,
                    address,
                    settings.ProxyResolution,
                    request.WorkerId,
                    request.PublicKey,
                    request.ClientNonce)));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or InvalidOperationException)
        {
            // Only these three exception types become a 400 with their message; any other
            // exception propagates.
            return Results.BadRequest(exception.Message);
        }
    }

    /// <summary>
    /// Lets a worker poll its registration state, authenticated by a signature over its id and a
    /// nonce.
    /// </summary>
    private static async Task<IResult> ReadRegistrationStatusAsync(
        GetWorkerRegistrationRequest request,
        CoordinatorDbContext database,
        CancellationToken cancellationToken)
    {
        var worker = await database.Workers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == request.WorkerId, cancellationToken);
        // An unknown worker and a bad signature both give the same 401, so the reply does not
        // reveal which one failed.
        if (worker is null || !Verify(worker.PublicKey, WorkerIdentityProof.RegistrationStatus(request.WorkerId, request.Nonce), request.Signature))
        {
            return Results.Unauthorized();
        }

        return Results.Ok(new GetWorkerRegistrationResponse(worker.RegistrationState));
    }

    private static async Task<IResult> ReadMachinesAsync(WorkerService workers, CancellationToken cancellationToken)
    {
        return Results.Ok(await workers.ReadMachinesAsync(cancellationToken));
    }

    /// <summary>
    /// Approval also clears RemovedAt, so a removed worker can be approved again.
    /// </summary>
    private static async Task<IResult> ApproveAsync(Guid workerId, CoordinatorDbContext database, TimeProvider clock, CancellationToken cancellationToken)
    {
        var worker = await database.Workers.FindAsync([workerId], cancellationToken);
        if (worker is null)
        {
            return Results.NotFound();
        }

        worker.RegistrationState = WorkerRegistrationState.Approved;
        worker.ApprovedAt = clock.GetUtcNow();
        worker.RemovedAt = null;
        // The incremented Version is copied into the outbox record, and both are written by the
        // single SaveChangesAsync.
        worker.Version++;
        AddOutbox(database, worker, clock.GetUtcNow());
        await database.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    private static async Task<IResult> ReadRemovalImpactAsync(
        Guid workerId,
        WorkerService workers,
        CancellationToken cancellationToken)
    {
        return Results.Ok(await workers.ReadRemovalImpactAsync(workerId, cancellationToken));
    }

    /// <summary>
    /// Marks a worker Removed, then tears down its live connection and its AI and shared-folder
    /// state.
    /// </summary>
    private static async Task<IResult> RemoveAsync(
        Guid workerId,
        CoordinatorDbContext database,
        WorkerConnectionRegistry connections,
        AiProcessingService ai,
        Nexus.Coordinator.Service.Features.SharedFolders.SharedFolderService folders,
        TimeProvider clock,
        CancellationToken cancellationToken)
    {
        var worker = await database.Workers.FindAsync([workerId], cancellationToken);
        if (worker is null)
        {
            return Results.NotFound();
        }

        worker.RegistrationState = WorkerRegistrationState.Removed;
        worker.RemovedAt = clock.GetUtcNow();
        worker.Version++;
        AddOutbox(database, worker, clock.GetUtcNow());
        await database.SaveChangesAsync(cancellationToken);
        // The save comes first, so a reconnect attempt after this point finds the worker no longer
        // Approved and gets 403 from ConnectWorkerAsync.
        await connections.DisconnectAsync(workerId);
        // These calls run after the state is saved, so if either throws, the worker stays marked
        // Removed.
        await ai.ReturnWorkerAsync(workerId, cancellationToken);
        await folders.RemoveWorkerFoldersAsync(workerId, cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Handles one worker WebSocket session, from the approval check and challenge to the message
    /// loop and offline cleanup.
    /// </summary>
    private static async Task ConnectWorkerAsync(HttpContext context)
    {
        // The worker id comes from the query string; a non-WebSocket request or an unparsable id
        // gets 400 before any upgrade.
        if (!context.WebSockets.IsWebSocketRequest || !Guid.TryParse(context.Request.Query["workerId"], out var workerId))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var database = context.RequestServices.GetRequiredService<CoordinatorDbContext>();
        var worker = await database.Workers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == workerId, context.RequestAborted);
        // The property pattern fails for both a missing worker and any state other than Approved,
        // giving 403 before the socket is accepted.
        if (worker is not { RegistrationState: WorkerRegistrationState.Approved })
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        // A fresh nonce per connection; the worker must sign it with the key stored at
        // registration.
        var challenge = WorkerRegistrationProof.CreateNonce();
        await SendAsync(socket, new WorkerConnectionMessage("Challenge", Nonce: challenge), context.RequestAborted);
        var message = await ReceiveAsync(socket, context.RequestAborted);
        // A close frame (null), any other message type or a bad signature ends the session before
        // the worker is added to the registry.
        if (message?.Type != "Authenticate" || !Verify(worker.PublicKey, WorkerIdentityProof.ConnectionChallenge(workerId, challenge), message.Signature))
        {
            // CancellationToken.None lets the close handshake run even if the request has been
            // aborted.
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Authentication failed", CancellationToken.None);
            return;
        }

        var registry = context.RequestServices.GetRequiredService<WorkerConnectionRegistry>();
        var service = context.RequestServices.GetRequiredService<WorkerService>();
        var folders = context.RequestServices.GetRequiredService<Nexus.Coordinator.Service.Features.SharedFolders.SharedFolderService>();
        var mediaIngestion = context.RequestServices.GetRequiredService<MediaIngestionService>();
        var mediaProxy = context.RequestServices.GetRequiredService<MediaProxyService>();
        var ai = context.RequestServices.GetRequiredService<AiProcessingService>();
        // Proxy resolution is read once here and sent in the "Authenticated" message; later
        // settings changes do not reach this message.
        var proxyResolution = await database.Settings.AsNoTracking().Select(settings => settings.ProxyResolution).SingleAsync(context.RequestAborted);
        // Registration happens only after the challenge is signed; the pending folder decisions,
        // proxies and AI work below are sent only after the "Authenticated" reply, so the worker
        // knows its transfer token before other traffic arrives. They are sent inside the try, so a
        // worker that drops meanwhile is still removed and marked offline.
        var transferToken = registry.Add(workerId, socket);
        // Holds an unexpected exception so the finally block can finish cleanup before rethrowing
        // it.
        Exception? failure = null;
        try
        {
            // Positional fields are mostly null; proxy resolution is fifth and the transfer token
            // last.
            await SendAsync(socket, new WorkerConnectionMessage(
                "Authenticated", null, null, null, proxyResolution, null, null, null, null, null, transferToken), context.RequestAborted);
            await folders.SendDecisionsAsync(workerId, context.RequestAborted);
            await mediaProxy.SendPendingAsync(workerId, context.RequestAborted);
            await ai.SendPendingAsync(workerId, context.RequestAborted);
            // Runs until the socket leaves the Open state, the request is aborted, or a close
            // frame arrives.
            while (socket.State == WebSocketState.Open && !context.RequestAborted.IsCancellationRequested)
            {
                var received = await ReceiveAsync(socket, context.RequestAborted);
                if (received is null)
                {
                    break;
                }

                // Media removal is handled here rather than in ProcessMessageAsync because its
                // confirmation is written back on this socket, echoing the MediaId and
                // ProcessingVersion it received.
                if (received.Type == nameof(MediaRemoved) && received.MediaRemoved is { } removed)
                {
                    await mediaIngestion.RemoveAsync(workerId, removed, context.RequestAborted);
                    await SendAsync(socket, new WorkerConnectionMessage(nameof(MediaRemovalConfirmation), MediaRemovalConfirmation: new MediaRemovalConfirmation(
                        removed.MediaId,
                        removed.ProcessingVersion
                    )), context.RequestAborted);
                    continue;
                }

                // Any other type goes to ProcessMessageAsync, which ignores types it does not
                // recognise.
                await ProcessMessageAsync(workerId, received, service, folders, context.RequestAborted);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or InvalidOperationException)
        {
        }
        catch (Exception exception)
        {
            // Any other exception, such as a JsonException from a malformed frame, is kept and
            // rethrown after cleanup.
            failure = exception;
        }
        finally
        {
            registry.Remove(workerId, socket);
            // CancellationToken.None because RequestAborted may already be cancelled at this
            // point.
            await service.SetOfflineAsync(workerId, CancellationToken.None);
            if (failure is not null)
            {
                // ExceptionDispatchInfo rethrows with the original stack trace instead of one
                // starting here.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }

    /// <summary>
    /// Dispatches status and shared-folder messages; a status update that fails validation is
    /// dropped without reply.
    /// </summary>
    private static async Task ProcessMessageAsync(
        Guid workerId,
        WorkerConnectionMessage message,
        WorkerService workers,
        Nexus.Coordinator.Service.Features.SharedFolders.SharedFolderService folders,
        CancellationToken cancellationToken)
    {
        if (message.Type == "Status" && message.Status is { } update && Valid(update))
        {
            await workers.UpdateStatusAsync(workerId, update, cancellationToken);
            return;
        }

        if (message.Type == nameof(SharedFolderRequest) && message.SharedFolderRequest is { } request)
        {
            await folders.ReceiveRequestAsync(workerId, request, cancellationToken);
            // Each shared-folder message is acknowledged with its folder id and revision, but only
            // after the folder service has processed it.
            await folders.SendAcknowledgementAsync(workerId, request.SharedFolderId, request.Revision, cancellationToken);
            return;
        }

        if (message.Type == "SharedFolderSummary" && message.SharedFolderSummary is { } summary)
        {
            await folders.ReceiveSummaryAsync(workerId, summary, cancellationToken);
            await folders.SendAcknowledgementAsync(workerId, summary.SharedFolderId, summary.Revision, cancellationToken);
            return;
        }

        if (message.Type == "RemoveSharedFolder" && message.RemoveSharedFolder is { } removal)
        {
            await folders.ReceiveRemovalAsync(workerId, removal, cancellationToken);
            await folders.SendAcknowledgementAsync(workerId, removal.SharedFolderId, removal.Revision, cancellationToken);
        }
    }

    /// <summary>
    /// Streams frontend updates as server-sent events, filtered per user until the client
    /// disconnects.
    /// </summary>
    private static async Task StreamFrontendUpdatesAsync(
        HttpContext context,
        FrontendUpdatePublisher publisher,
        MediaAuthorizationService authorization)
    {
        // Headers are set before the first write, because they cannot change once the body starts.
        context.Response.Headers.CacheControl = "no-cache";
        context.Response.ContentType = "text/event-stream";
        var user = context.GetAuthenticatedUser();
        var subscription = publisher.Subscribe(user.Id, context.GetSessionToken());
        try
        {
            // ReadAllAsync ends by throwing OperationCanceledException when the client goes away,
            // which the catch below absorbs.
            await foreach (var update in subscription.Reader.ReadAllAsync(context.RequestAborted))
            {
                if (!await CanSeeAsync(update, user, authorization, context.RequestAborted))
                {
                    continue;
                }

                // Each event is one "data: {json}" line ended by a blank line, the event-stream
                // framing.
                await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(update, Json)}\n\n", context.RequestAborted);
                // Flushing per event sends it at once instead of leaving it in a response buffer.
                await context.Response.Body.FlushAsync(context.RequestAborted);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on every exit so the publisher drops this subscription.
            publisher.Unsubscribe(subscription.Id);
        }
    }

    /// <summary>
    /// Decides whether a non-admin may see an update; types not listed here are denied by default.
    /// </summary>
    private static async Task<bool> CanSeeAsync(
        FrontendUpdates.FrontendUpdate update,
        AuthenticatedUser user,
        MediaAuthorizationService authorization,
        CancellationToken cancellationToken)
    {
        if (user.Role == AccountRole.Admin.ToString())
        {
            return true;
        }

        if (update.Type == "MediaVisibilityChanged")
        {
            // For MediaVisibilityChanged the EntityId is compared with the user's id.
            return update.EntityId == user.Id;
        }

        if (update.Type == "RenderJobChanged")
        {
            try
            {
                using var payload = JsonDocument.Parse(update.Payload);
                // A render job update is shown only to the user named in the payload's
                // submittedByUserId; a missing or non-Guid value denies it.
                return payload.RootElement.TryGetProperty("submittedByUserId", out var submitterId) &&
                    submitterId.TryGetGuid(out var submitter) &&
                    submitter == user.Id;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        if (update.Type == "ReviewChanged")
        {
            try
            {
                using var payload = JsonDocument.Parse(update.Payload);
                // A review update is shown only if the user can read the workspace output named in
                // the payload.
                return payload.RootElement.TryGetProperty("workspaceOutputId", out var outputId) &&
                    outputId.TryGetGuid(out var workspaceOutputId) &&
                    await authorization.CanReadAsync(workspaceOutputId, user, cancellationToken);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        if (update.Type != "MediaChanged" && update.Type != "MediaProcessingUpdate")
        {
            return false;
        }

        // MediaChanged and MediaProcessingUpdate are shown when the user can read the media
        // itself.
        if (await authorization.CanReadAsync(update.EntityId, user, cancellationToken))
        {
            return true;
        }

        // Only MediaChanged gets the folder fallback below; a MediaProcessingUpdate for unreadable
        // media is hidden.
        if (update.Type != "MediaChanged")
        {
            return false;
        }

        // For example, a MediaChanged for media the user cannot read is still shown if the
        // payload's folderId names a folder they can read.
        try
        {
            using var payload = JsonDocument.Parse(update.Payload);
            return payload.RootElement.TryGetProperty("folderId", out var folderIdValue) &&
                folderIdValue.TryGetGuid(out var folderId) &&
                await authorization.CanReadFolderAsync(folderId, user, cancellationToken);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Bounds the registration request: a non-empty id, name of 1 to 120 characters, public key up
    /// to 1024 bytes, nonce up to 128 and authenticator up to 256 characters.
    /// </summary>
    private static bool Valid(RegisterWorkerRequest request)
    {
        return request.WorkerId != Guid.Empty && request.SystemInformation is not null && request.ActiveProcessingCounts is not null &&
            !string.IsNullOrWhiteSpace(request.Name) && request.Name.Length <= 120 &&
            request.PublicKey is { Length: > 0 and <= 1024 } &&
            request.ClientNonce is { Length: > 0 and <= 128 } &&
            request.PairingAuthenticator is { Length: > 0 and <= 256 } &&
            Valid(request.SystemInformation, request.SharedFolderCount, request.ActiveProcessingCounts);
    }

    private static bool Valid(WorkerStatusUpdate update)
    {
        // AiOperations is optional, but when present it must hold at most MaxItems entries, each
        // with non-empty ids and a positive ProcessingVersion.
        return Valid(update.SystemInformation, update.SharedFolderCount, update.ActiveProcessingCounts) &&
            (update.AiOperations is null || update.AiOperations.Count <= AiOperationInventoryItem.MaxItems &&
                update.AiOperations.All(item => item.OperationId != Guid.Empty && item.MediaId != Guid.Empty && item.ProcessingVersion > 0));
    }

    private static bool Valid(
        Nexus.Contracts.Workers.WorkerSystemInformation? information,
        int folderCount,
        WorkerActiveProcessingCounts? counts)
    {
        // Optional fields pass when null and are otherwise range-checked: 1 to 4096 logical CPUs,
        // at most 8 GPUs, folder count 0 to 1,000,000, and no negative byte sizes or processing
        // counts.
        return information is not null && counts is not null &&
            Text(information.OperatingSystem, 256) && Text(information.Architecture, 32) &&
            Text(information.ProductVersion, 64) && Text(information.BuildRevision, 128) &&
            Text(information.CpuModel, 256) && Text(information.AiReadiness, 64) &&
            information.CpuLogicalProcessorCount is null or >= 1 and <= 4096 &&
            information.TotalMemoryBytes is null or >= 0 &&
            information.WorkingStorage?.TotalBytes is null or >= 0 &&
            information.WorkingStorage?.FreeBytes is null or >= 0 &&
            (information.Gpus is null || information.Gpus.Count <= 8 && information.Gpus.All(gpu =>
                Text(gpu.Model, 256) && Text(gpu.DriverVersion, 128) && gpu.VideoMemoryBytes is null or >= 0)) &&
            (information.AiPreparationGroups is null || information.AiPreparationGroups.Count <= AiMachineStatus.MaxPreparationGroups &&
                information.AiPreparationGroups.All(group =>
                    !string.IsNullOrWhiteSpace(group.Name) && group.Name.Length <= AiMachineStatus.MaxGroupNameLength &&
                    group.ReadyBytes is null or >= 0 && group.TotalBytes is null or >= 0)) &&
            folderCount >= 0 && folderCount <= 1_000_000 &&
            counts is { MetadataAndThumbnail: >= 0, Proxy: >= 0, Ai: >= 0, Upload: >= 0 };
    }

    /// <summary>
    /// Null counts as valid, so this only caps length.
    /// </summary>
    private static bool Text(string? value, int maximum)
    {
        return value is null || value.Length <= maximum;
    }

    /// <summary>
    /// Verifies a Base64 ECDSA signature over SHA-256 of the data, with the key stored as DER
    /// SubjectPublicKeyInfo.
    /// </summary>
    private static bool Verify(byte[] publicKey, byte[] data, string signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // VerifyData uses the IEEE P1363 (r||s) signature format by default, so the worker
            // must sign in that format rather than DER.
            return ecdsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // A malformed key or malformed Base64 is treated as a failed signature instead of an
            // error.
            return false;
        }
    }

    /// <summary>
    /// Serializes the message into one text frame marked as the end of the message.
    /// </summary>
    private static async Task SendAsync(WebSocket socket, WorkerConnectionMessage message, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
    }

    private static async Task<WorkerConnectionMessage?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        // A message may arrive over several receives and is joined into one 64 KiB buffer; one
        // that does not fit is rejected as too large.
        var buffer = new byte[65_536];
        var count = 0;
        WebSocketReceiveResult result;
        do
        {
            // Checked before each read: if 65,536 bytes arrived without EndOfMessage, the message
            // is too large; exactly 65,536 bytes that end the message are still accepted.
            if (count == buffer.Length)
            {
                throw new WebSocketException("Worker message is too large.");
            }

            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), cancellationToken);
            // A close frame yields null, which callers treat as the end of the session.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            count += result.Count;
        } while (!result.EndOfMessage);

        // The JSON literal null also deserializes to null here.
        return JsonSerializer.Deserialize<WorkerConnectionMessage>(buffer.AsSpan(0, count), Json);
    }

    /// <summary>
    /// Only adds the record to the context; the caller's SaveChangesAsync writes it together with
    /// the worker change, and the payload carries just the worker id.
    /// </summary>
    private static void AddOutbox(CoordinatorDbContext database, WorkerRecord worker, DateTimeOffset now)
    {
        database.FrontendOutbox.Add(new FrontendOutboxRecord
        {
            Type = "WorkerChanged",
            EntityId = worker.Id,
            Version = worker.Version,
            Payload = JsonSerializer.Serialize(new { id = worker.Id }),
            CreatedAt = now
        });
    }
}
