/*
 * Maps the HTTP endpoints that connected workers call to move media data into and out of the
 * coordinator: media uploads with thumbnails and proxies, standalone proxy uploads, original-file
 * streams, AI input downloads and AI result commits. Every handler first checks the caller's
 * worker id and token headers through the shared Authorize helper and returns 401 if they fail,
 * then hands the worker id and the request data to the matching ingestion or transfer service. An
 * InvalidOperationException from a service becomes a 409 Conflict with its message, except for
 * availability reads and AI commits, where it becomes a 400.
 */
using Microsoft.AspNetCore.Mvc;
using Nexus.Contracts.Media;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.Workers;
using Nexus.Coordinator.Service.Routing;

namespace Nexus.Coordinator.Service.Features.Media;
public static class MediaTransferEndpoints
{
    public static void MapMediaTransferEndpoints(this WebApplication app)
    {
        // One metadata instance is shared by every route below, so all of them carry the same
        // worker listener tag.
        var worker = new ListenerOwner(ListenerType.Worker);
        app.MapPost("/api/worker-transfers/media", BeginAsync).WithMetadata(worker);
        app.MapPost("/api/worker-transfers/media/availability",ReadAvailabilityAsync).WithMetadata(worker);
        // The :guid route constraint means a non-GUID segment never matches this route, so the
        // handler is not invoked for it.
        app.MapPut("/api/worker-transfers/media/{uploadId:guid}/thumbnail",WriteThumbnailAsync).WithMetadata(worker);
        app.MapPut("/api/worker-transfers/media/{uploadId:guid}/proxy",WriteProxyAsync).WithMetadata(worker);
        app.MapPost("/api/worker-transfers/media/{uploadId:guid}/complete",CompleteAsync).WithMetadata(worker);
        app.MapPost("/api/worker-transfers/proxies",BeginProxyAsync).WithMetadata(worker);
        app.MapPut("/api/worker-transfers/proxies/{uploadId:guid}", WriteStandaloneProxyAsync).WithMetadata(worker);
        app.MapPost("/api/worker-transfers/proxies/{uploadId:guid}/complete",CompleteProxyAsync).WithMetadata(worker);
        app.MapPost("/api/worker-transfers/proxies/failure", FailProxyAsync).WithMetadata(worker);
        // Originals are streamed with no request size limit because the body is passed straight to
        // the transfer service with its declared Content-Length.
        app.MapPut("/api/worker-transfers/originals/{transferId:guid}",WriteOriginalAsync).WithMetadata(worker,new DisableRequestSizeLimitAttribute());
        app.MapPost("/api/worker-transfers/originals/failure",FailOriginalAsync).WithMetadata(worker);
        app.MapGet("/api/worker-transfers/ai/artifacts/{artifactId:guid}",ReadAiInputAsync).WithMetadata(worker);
        // AI result bodies are capped at 8*1024*1024 = 8,388,608 bytes; larger requests are
        // refused before the handler runs.
        app.MapPost("/api/worker-transfers/ai/result",CommitAiAsync).WithMetadata(worker,new RequestSizeLimitAttribute(8*1024*1024));
    }
    /// <summary>
    /// Streams the artifact file at the path the AI service resolves for this worker; range
    /// processing lets a client fetch parts with Range headers and get 206 partial responses.
    /// </summary>
    private static async Task<IResult> ReadAiInputAsync(HttpContext context,Guid artifactId,WorkerConnectionRegistry connections,AiProcessingService ai,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{return Results.File(await ai.InputPathAsync(workerId,artifactId,token),"application/octet-stream",enableRangeProcessing:true);}
        catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    /// <summary>
    /// ContentLength may be null for chunked bodies; it is passed as is and the service decides how
    /// to handle it.
    /// </summary>
    private static async Task<IResult> WriteOriginalAsync(HttpContext context, Guid transferId, WorkerConnectionRegistry connections, OriginalFileTransferService originals, CancellationToken token)
    {
        if (!Authorize(context, connections, out var workerId)) return Results.Unauthorized();
        try { return Results.Ok(await originals.ReceiveAsync(workerId, transferId, context.Request.Body, context.Request.ContentLength, token)); }
        catch (Exception e) when (e is InvalidOperationException or IOException) { return Results.Conflict(e is IOException ? "The Original stream could not be written." : e.Message); }
    }
    private static async Task<IResult> FailOriginalAsync(HttpContext context, OriginalFileFailure failure, WorkerConnectionRegistry connections, OriginalFileTransferService originals, CancellationToken token)
    {
        if (!Authorize(context, connections, out var workerId)) return Results.Unauthorized();
        try { await originals.FailAsync(workerId, failure, token); return Results.NoContent(); }
        catch (InvalidOperationException e) { return Results.Conflict(e.Message); }
    }
    /// <summary>
    /// Unlike most handlers here, a rejected AI result is treated as a malformed request (400)
    /// rather than a state conflict (409).
    /// </summary>
    private static async Task<IResult> CommitAiAsync(HttpContext context,[FromBody] MediaAiResult result,WorkerConnectionRegistry connections,
        AiIngestionService ai,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{return Results.Ok(await ai.CommitAsync(workerId,result,token));}
        catch(InvalidOperationException e){return Results.BadRequest(e.Message);}
    }
    /// <summary>
    /// Begins a standalone proxy upload, separate from the proxy step of a media upload, and
    /// returns whatever the proxy service produces.
    /// </summary>
    private static async Task<IResult> BeginProxyAsync(HttpContext context,[FromBody] BeginProxyUploadRequest request,
        WorkerConnectionRegistry connections,ProxyIngestionService proxies,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{return Results.Ok(await proxies.BeginAsync(workerId,request,token));}
        catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    private static async Task<IResult> WriteStandaloneProxyAsync(HttpContext context,[FromRoute] Guid uploadId,
        WorkerConnectionRegistry connections,ProxyIngestionService proxies,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{
            // The raw request body is handed to the service, so it is read from the network as the
            // service consumes it.
            await proxies.WriteAsync(workerId,uploadId,context.Request.Body,token);
            return Results.NoContent();
        }catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    private static async Task<IResult> CompleteProxyAsync(HttpContext context,[FromRoute] Guid uploadId,
        WorkerConnectionRegistry connections,ProxyIngestionService proxies,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{return Results.Ok(await proxies.CompleteAsync(workerId,uploadId,token));}
        catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    /// <summary>
    /// Lets a worker report that it could not produce a proxy; success returns 204 with no body.
    /// </summary>
    private static async Task<IResult> FailProxyAsync(HttpContext context,[FromBody] ProxyFailureRequest request,
        WorkerConnectionRegistry connections,ProxyIngestionService proxies,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{
            await proxies.FailAsync(workerId,request,token);
            return Results.NoContent();
        }catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    /// <summary>
    /// Writes a proxy as part of a media upload started through BeginAsync, using the ingestion
    /// service rather than the standalone proxy service.
    /// </summary>
    private static async Task<IResult> WriteProxyAsync(HttpContext context,[FromRoute] Guid uploadId,WorkerConnectionRegistry connections,MediaIngestionService ingestion,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{
            await ingestion.WriteProxyAsync(workerId,uploadId,context.Request.Body,token);
            return Results.NoContent();
        }catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    private static async Task<IResult> BeginAsync(HttpContext context,[FromBody] BeginMediaUploadRequest request,
        WorkerConnectionRegistry connections,MediaIngestionService ingestion,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{return Results.Ok(await ingestion.BeginAsync(workerId,request,token));}
        catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    /// <summary>
    /// The body is bound as a list of items and answered in one batch, so one request can check
    /// many media entries.
    /// </summary>
    private static async Task<IResult> ReadAvailabilityAsync(HttpContext context,
        IReadOnlyList<MediaAvailabilityItem> items,WorkerConnectionRegistry connections,
        MediaIngestionService ingestion,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{return Results.Ok(await ingestion.ReadAvailabilityAsync(workerId,items,token));}
        catch(InvalidOperationException e){return Results.BadRequest(e.Message);}
    }
    /// <summary>
    /// Like WriteProxyAsync, the thumbnail bytes are taken from the raw body and keyed by the
    /// uploadId from the route.
    /// </summary>
    private static async Task<IResult> WriteThumbnailAsync(HttpContext context,[FromRoute] Guid uploadId,
        WorkerConnectionRegistry connections,MediaIngestionService ingestion,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{
            await ingestion.WriteThumbnailAsync(workerId,uploadId,context.Request.Body,token);
            return Results.NoContent();
        }catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    /// <summary>
    /// Finishes the media upload named in the route and returns the ingestion service's result.
    /// </summary>
    private static async Task<IResult> CompleteAsync(HttpContext context,[FromRoute] Guid uploadId,
        WorkerConnectionRegistry connections,MediaIngestionService ingestion,CancellationToken token)
    {
        if(!Authorize(context,connections,out var workerId))return Results.Unauthorized();
        try{return Results.Ok(await ingestion.CompleteAsync(workerId,uploadId,token));}
        catch(InvalidOperationException e){return Results.Conflict(e.Message);}
    }
    /// <summary>
    /// Both headers are required: the id must parse as a GUID, and only then is the token checked,
    /// so a bad id short-circuits before the registry is queried. A missing token header yields
    /// null from FirstOrDefault, and a failed parse leaves workerId as Guid.Empty, which is never
    /// used because the caller returns 401.
    /// </summary>
    private static bool Authorize(HttpContext context,WorkerConnectionRegistry connections,out Guid workerId)
        => Guid.TryParse(context.Request.Headers["X-Nexus-Worker-Id"],out workerId)
           && connections.Authorizes(workerId,context.Request.Headers["X-Nexus-Worker-Token"].FirstOrDefault());
}
