/*
 * Registers the media HTTP API on a WebApplication and implements each route as a static handler
 * that delegates to injected services. Listing, detail, tag, proxy and AI routes carry session
 * metadata and act on the user read from the context. The thumbnail, proxy and original download
 * routes carry only a listener owner and check access through the ticket query parameter in
 * AuthorizeTicketAsync. Mutating handlers first look the record up for the caller and return 404
 * if nothing comes back, and they turn InvalidOperationException from a service into a 400 or 409
 * response.
 */
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Routing;
using Nexus.Coordinator.Service.Security;
using Nexus.MediaProcessing;

namespace Nexus.Coordinator.Service.Features.Media;

public static class MediaEndpoints
{
    public static void MapMediaEndpoints(this WebApplication app)
    {
        // The three metadata sets are built once and shared by every route that uses them. session
        // and adminSession differ only in the flag passed to SessionRequired, and ticket has no
        // SessionRequired at all, so those routes authorize inside their handlers.
        var session = new object[] { new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false) };
        var adminSession = new object[] { new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(true) };
        var ticket = new ListenerOwner(ListenerType.AdminWeb);
        app.MapGet("/api/media/types", ReadTypes).WithMetadata(session);
        app.MapGet("/api/media/tag-options", ReadTagOptionsAsync).WithMetadata(session);
        app.MapGet("/api/media/owner-options", ReadOwnerOptionsAsync).WithMetadata(session);
        app.MapGet("/api/media/filter-options", ReadFilterOptionsAsync).WithMetadata(session);
        app.MapGet("/api/media/stats", ReadStatsAsync).WithMetadata(session);
        app.MapGet("/api/media", ReadAsync).WithMetadata(session);
        // The guid constraint stops a segment that is not a GUID from matching these routes, so
        // such requests never reach the handlers.
        app.MapGet("/api/media/{id:guid}", ReadOneAsync).WithMetadata(session);
        app.MapGet("/api/media/{id:guid}/thumbnail", ReadThumbnailAsync).WithMetadata(ticket);
        app.MapGet("/api/media/{id:guid}/proxy", ReadProxyAsync).WithMetadata(ticket);
        app.MapGet("/api/media/{id:guid}/original", ReadOriginalAsync).WithMetadata(ticket);
        app.MapPost("/api/media/{id:guid}/tags", AddTagAsync).WithMetadata(session);
        app.MapDelete("/api/media/{id:guid}/tags", RemoveTagAsync).WithMetadata(session);
        app.MapPost("/api/media/{id:guid}/proxy", QueueProxyAsync).WithMetadata(session);
        app.MapDelete("/api/media/{id:guid}/proxy", RemoveProxyAsync).WithMetadata(adminSession);
        app.MapPost("/api/media/{id:guid}/ai/retry", RetryAiAsync).WithMetadata(session);
    }

    /// <summary>
    /// Needs no user or services and returns the four catalog groups under camelCase keys.
    /// </summary>
    private static IResult ReadTypes()
        => Results.Ok(new
        {
            video = MediaTypeCatalog.Video,
            image = MediaTypeCatalog.Image,
            audio = MediaTypeCatalog.Audio,
            rawVideo = MediaTypeCatalog.RawVideo
        });

    private static async Task<IResult> ReadTagOptionsAsync(HttpContext context, UserTagService tags, CancellationToken token)
        => Results.Ok(await tags.ReadOptionsAsync(context.GetAuthenticatedUser(), token));

    private static async Task<IResult> ReadStatsAsync(HttpContext context, MediaReadService media, CancellationToken token)
        => Results.Ok(await media.ReadStatsAsync(context.GetAuthenticatedUser(), token));

    private static async Task<IResult> ReadOwnerOptionsAsync(HttpContext context, MediaReadService media, CancellationToken token)
        => Results.Ok(await media.ReadOwnerOptionsAsync(context.GetAuthenticatedUser(), token));

    private static async Task<IResult> ReadFilterOptionsAsync(HttpContext context, MediaReadService media, CancellationToken token)
        => Results.Ok(await media.ReadFilterOptionsAsync(context.GetAuthenticatedUser(), token));

    /// <summary>
    /// Each filter binds from the query string parameter of the same name, and any of them may be
    /// absent. MediaQuery.From turns the raw strings into one query object that is read for the
    /// authenticated user.
    /// </summary>
    private static async Task<IResult> ReadAsync(HttpContext context, string? q, string? origin, string? mediaType, string? tags, string? ownerUserIds, string? machineIds, string? folderIds, MediaReadService media, CancellationToken token)
    {
        var query = MediaQuery.From(q, origin, mediaType, tags, ownerUserIds, machineIds, folderIds);
        return Results.Ok(await media.ReadAsync(query, context.GetAuthenticatedUser(), token));
    }

    private static async Task<IResult> ReadOneAsync(HttpContext context, Guid id, MediaReadService media, CancellationToken token)
    {
        var item = await media.ReadAsync(id, context.GetAuthenticatedUser(), token);
        // A null result for this user is reported as 404, so the caller cannot tell a missing item
        // from one the service withholds.
        return item is null ? Results.NotFound() : Results.Ok(item);
    }

    private static async Task<IResult> ReadThumbnailAsync(Guid id, HttpContext context, MediaReadService media, MediaAuthorizationService authorization, MediaTicketService tickets, CancellationToken token)
    {
        // A non-null Result is a ready 401 or 403 response and is returned unchanged.
        var access = await AuthorizeTicketAsync(context, id, authorization, tickets, token);
        if (access.Result is not null)
        {
            return access.Result;
        }

        var path = await media.ThumbnailPathAsync(id, token);
        // The stored path is checked on disk because a recorded path can outlive its file. Range
        // processing lets clients fetch partial content, and the content type is always
        // image/jpeg.
        return path is not null && File.Exists(path) ? Results.File(path, "image/jpeg", enableRangeProcessing: true) : Results.NotFound();
    }

    private static async Task<IResult> ReadProxyAsync(Guid id, HttpContext context, MediaReadService media, MediaAuthorizationService authorization, MediaTicketService tickets, CancellationToken token)
    {
        var access = await AuthorizeTicketAsync(context, id, authorization, tickets, token);
        if (access.Result is not null)
        {
            return access.Result;
        }

        var path = await media.ProxyPathAsync(id, token);
        if (path is null || !File.Exists(path))
        {
            return Results.NotFound();
        }

        // The type is chosen by extension alone, ignoring case. For example, "clip.M4A" is served
        // as audio/mp4, while ".mp4", any other extension or none is served as video/mp4.
        var contentType = Path.GetExtension(path).Equals(".m4a", StringComparison.OrdinalIgnoreCase)
            ? "audio/mp4"
            : "video/mp4";
        return Results.File(path, contentType, enableRangeProcessing: true);
    }

    private static async Task<IResult> ReadOriginalAsync(Guid id, HttpContext context, OriginalFileTransferService originals, MediaAuthorizationService authorization, MediaTicketService tickets, CancellationToken token)
    {
        var access = await AuthorizeTicketAsync(context, id, authorization, tickets, token);
        if (access.Result is not null)
        {
            return access.Result;
        }

        try
        {
            // User is non-null here because AuthorizeTicketAsync returns a null Result only
            // together with a resolved user.
            var lease = await originals.AcquireAuthorizedAsync(id, access.User!, token);
            if (lease is null || !File.Exists(lease.Path))
            {
                // A lease whose file is gone is disposed at once, so it is not held after the 404.
                lease?.Dispose();
                return Results.NotFound();
            }

            // The response owns the lease from here, so it is disposed only after the file has
            // been written out, not when the handler returns.
            context.Response.RegisterForDispose(lease);
            return Results.File(lease.Path, "application/octet-stream", lease.FileName, enableRangeProcessing: true);
        }
        catch (InvalidOperationException exception)
        {
            // A service refusal becomes 409 with the exception message as the body. No lease
            // exists on this path, so none is left to dispose.
            return Results.Conflict(exception.Message);
        }
    }

    /// <summary>
    /// The record is fetched for this user, so tags can be added only to media the caller can see.
    /// Service validation failures become 400.
    /// </summary>
    private static async Task<IResult> AddTagAsync(HttpContext context, Guid id, Nexus.Contracts.Media.AddUserTagRequest request, MediaReadService media, UserTagService tags, CancellationToken token)
    {
        var user = context.GetAuthenticatedUser();
        var record = await media.FindAsync(id, user, token);
        if (record is null)
        {
            return Results.NotFound();
        }

        try
        {
            return Results.Ok(await tags.AddAsync(record, user, request.Name, token));
        }
        catch (InvalidOperationException exception)
        {
            return Results.BadRequest(exception.Message);
        }
    }

    /// <summary>
    /// value is not part of the route, so minimal API binding takes it from the query string.
    /// </summary>
    private static async Task<IResult> RemoveTagAsync(
        HttpContext context,
        Guid id,
        string value,
        MediaReadService media,
        UserTagService tags,
        CancellationToken token)
    {
        var user = context.GetAuthenticatedUser();
        var record = await media.FindAsync(id, user, token);
        if (record is null)
        {
            return Results.NotFound();
        }

        // Unlike AddTagAsync, exceptions from RemoveAsync are not translated into a status code
        // here.
        return Results.Ok(await tags.RemoveAsync(record, value, token));
    }

    /// <summary>
    /// The retry runs only after the caller's lookup finds the item. A service conflict becomes
    /// 409.
    /// </summary>
    private static async Task<IResult> RetryAiAsync(HttpContext context, Guid id, MediaReadService media, AiProcessingService ai, CancellationToken token)
    {
        if (await media.FindAsync(id, context.GetAuthenticatedUser(), token) is null)
        {
            return Results.NotFound();
        }

        try
        {
            await ai.RetryAsync(id, token);
            // The D format gives the hyphenated 36-character form, for example
            // /api/media/1b4e28ba-2fa1-11d2-883f-b9a761bde3fb, which is sent as the Location of
            // the item.
            return Results.Accepted($"/api/media/{id:D}");
        }
        catch (InvalidOperationException exception)
        {
            return Results.Conflict(exception.Message);
        }
    }

    private static async Task<IResult> QueueProxyAsync(HttpContext context, Guid id, Nexus.Contracts.Media.CreateMediaProxyRequest request, MediaReadService media, MediaProxyService proxies, CancellationToken token)
    {
        if (await media.FindAsync(id, context.GetAuthenticatedUser(), token) is null)
        {
            return Results.NotFound();
        }

        try
        {
            // The requested resolution is passed through without checks here, and any rejection
            // surfaces as the caught exception.
            await proxies.QueueAsync(id, request.Resolution, token);
            return Results.Accepted($"/api/media/{id:D}");
        }
        catch (InvalidOperationException exception)
        {
            return Results.Conflict(exception.Message);
        }
    }

    /// <summary>
    /// Unlike the other mutations this handler does no per-user lookup and takes no user; its route
    /// is the only one mapped with the adminSession metadata.
    /// </summary>
    private static async Task<IResult> RemoveProxyAsync(Guid id, MediaProxyService proxies, CancellationToken token)
    {
        try
        {
            await proxies.RemoveAsync(id, token);
            return Results.NoContent();
        }
        catch (InvalidOperationException exception)
        {
            return Results.Conflict(exception.Message);
        }
    }

    /// <summary>
    /// Authorization runs in three stages, and each pair returned has exactly one non-null member.
    /// An absent or unreadable ticket gives 401, an unknown user gives 401, and a user who cannot
    /// read the media gives 403.
    /// </summary>
    private static async Task<(AuthenticatedUser? User, IResult? Result)> AuthorizeTicketAsync(
        HttpContext context,
        Guid mediaId,
        MediaAuthorizationService authorization,
        MediaTicketService tickets,
        CancellationToken token)
    {
        // FirstOrDefault yields null when the ticket parameter is missing and the first value when
        // it is repeated. TryReadUser then decides both cases.
        if (!tickets.TryReadUser(
                context.Request.Query["ticket"].FirstOrDefault(),
                out var userId))
        {
            return (null, Results.Unauthorized());
        }

        var user = await authorization.ResolveAsync(userId, token);
        if (user is null)
        {
            return (null, Results.Unauthorized());
        }

        return await authorization.CanReadAsync(mediaId, user, token)
            ? (user, null)
            : (null, Results.StatusCode(StatusCodes.Status403Forbidden));
    }
}
