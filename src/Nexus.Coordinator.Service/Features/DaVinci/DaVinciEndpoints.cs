/*
 * Maps the DaVinci routes as minimal API handlers, all owned by the administration web listener
 * and all marked with SessionRequired(false). Every handler except the render-engine probe reads
 * the caller from the HttpContext through AuthenticationContext and passes that user to
 * DaVinciMediaService or RenderSubmissionService. Service failures become HTTP results:
 * InvalidOperationException becomes 400 with an error object, and UnauthorizedAccessException
 * becomes 403 where caught. Any other exception type propagates out of the handler.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Nexus.Contracts.DaVinci;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Routing;
using Nexus.Render;

namespace Nexus.Coordinator.Service.Features.DaVinci;

/// <summary>
/// Registers the REST facade consumed by DaVinci Resolve render plugins to
/// discover media, upload projects and submit, cancel or retry render jobs.
/// </summary>
public static class DaVinciEndpoints
{
    /// <summary>
    /// Maps the DaVinci media, project upload, render engine and render job
    /// endpoints on the administration web listener.
    /// </summary>
    public static void MapDaVinciEndpoints(this WebApplication app)
    {
        // Because q is a non-nullable string, minimal API binding treats it as a required query
        // value, so a request without q gets a 400 before the handler runs. The optional filter
        // strings are passed to the service unparsed.
        app.MapGet("/api/davinci/media",async (HttpContext context, string q, string? mediaType, string? origin, string? tags, string? ownerUserIds, string? machineIds, string? folderIds, DaVinciMediaService media, CancellationToken cancellationToken) =>
            {
                // The authenticated user is handed to the media service together with the filters.
                return Results.Ok(await media.ReadAsync(
                    q,
                    mediaType,
                    origin,
                    tags,
                    ownerUserIds,
                    machineIds,
                    folderIds,
                    AuthenticationContext.GetAuthenticatedUser(context),
                    cancellationToken));
            })
            .WithMetadata(
                new ListenerOwner(ListenerType.AdminWeb),
                new SessionRequired(false));

        // The handler binds no body model and gives the raw HttpRequest to UploadAsync, so the
        // service reads the upload stream itself.
        app.MapPost("/api/davinci/project-uploads", async (HttpContext context, RenderSubmissionService renders, CancellationToken cancellationToken) =>
            {
                try
                {
                    return Results.Ok(await renders.UploadAsync(context.Request, AuthenticationContext.GetAuthenticatedUser(context), cancellationToken));
                }
                catch (InvalidOperationException error)
                {
                    // Only InvalidOperationException is mapped here; the upload route has no 403
                    // branch, unlike the job routes.
                    return Results.BadRequest(new { error = error.Message });
                }
            })
            .WithMetadata(
                new ListenerOwner(ListenerType.AdminWeb),
                new SessionRequired(false))
            .WithMetadata(new DisableRequestSizeLimitAttribute());

        app.MapGet("/api/davinci/render-jobs", async (HttpContext context, string? scope, RenderSubmissionService renders, CancellationToken cancellationToken) =>
            {
                // The match ignores case, so "Mine" and "MINE" both set mine to true, while an
                // absent scope or any other value passes false.
                bool mine = string.Equals(scope, "mine", StringComparison.OrdinalIgnoreCase);
                return Results.Ok(await renders.ReadAsync(AuthenticationContext.GetAuthenticatedUser(context), mine, cancellationToken));
            })
            .WithMetadata(
                new ListenerOwner(ListenerType.AdminWeb),
                new SessionRequired(false));

        app.MapGet("/api/davinci/render-engine", async (UserSessionRenderBroker broker, CancellationToken cancellationToken) =>
            {
                // This route takes no HttpContext, so its answer does not depend on the caller.
                RenderAvailability availability = await broker.GetAvailabilityAsync(cancellationToken);
                if (availability.IsAvailable)
                {
                    // The product name is fixed text; only the version comes from the broker.
                    return Results.Ok(new RenderEngineStatusResponse(
                        "Ready",
                        "DaVinci Resolve Studio",
                        availability.Version,
                        "Installed and ready for rendering."));
                }

                // These two reasons are compared as exact strings. If the broker words them
                // differently, the case falls through to the 503 below.
                if (availability.Reason is "DaVinci Resolve Studio is not installed." or
                    "DaVinci Resolve is installed, but DaVinci Resolve Studio is required.")
                {
                    // A missing Studio install is answered with 200 and status "InstallRequired",
                    // not as an error, and the broker's reason is passed on as the message.
                    return Results.Ok(new RenderEngineStatusResponse(
                        "InstallRequired",
                        "DaVinci Resolve Studio",
                        availability.Version,
                        availability.Reason));
                }

                // Every other unavailable state gives 503, using fallback text when Reason is
                // null.
                return Results.Json(new { error = availability.Reason ?? "DaVinci Resolve scripting is unavailable." }, statusCode: StatusCodes.Status503ServiceUnavailable);
            })
            .WithMetadata(
                new ListenerOwner(ListenerType.AdminWeb),
                new SessionRequired(false));

        // SubmitRenderRequest is bound from the JSON body.
        app.MapPost("/api/davinci/render-jobs", async (HttpContext context, SubmitRenderRequest request, RenderSubmissionService renders, CancellationToken cancellationToken) =>
            {
                try
                {
                    return Results.Ok(await renders.SubmitAsync(request, AuthenticationContext.GetAuthenticatedUser(context), cancellationToken));
                }
                catch (UnauthorizedAccessException error)
                {
                    // Results.Json with an explicit 403 status sends the message in the body, with
                    // the same { error } shape as the 400 branch.
                    return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status403Forbidden);
                }
                catch (InvalidOperationException error)
                {
                    return Results.BadRequest(new { error = error.Message });
                }
            })
            .WithMetadata(
                new ListenerOwner(ListenerType.AdminWeb),
                new SessionRequired(false));

        // The guid route constraint means a segment that is not a GUID never matches this route,
        // so the handler always receives a parsed Guid.
        app.MapPost("/api/davinci/render-jobs/{renderJobId:guid}/cancel", async (HttpContext context, Guid renderJobId, RenderSubmissionService renders, CancellationToken cancellationToken) =>
            {
                try
                {
                    // The job id and the caller go to CancelAsync, which decides whether the
                    // caller may cancel the job.
                    return Results.Ok(await renders.CancelAsync(renderJobId, AuthenticationContext.GetAuthenticatedUser(context), cancellationToken));
                }
                catch (UnauthorizedAccessException error)
                {
                    return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status403Forbidden);
                }
                catch (InvalidOperationException error)
                {
                    return Results.BadRequest(new { error = error.Message });
                }
            })
            .WithMetadata(
                new ListenerOwner(ListenerType.AdminWeb),
                new SessionRequired(false));

        // Retry uses the same route constraint and the same mapping of exceptions to 403 and 400
        // as cancel.
        app.MapPost("/api/davinci/render-jobs/{renderJobId:guid}/retry", async (HttpContext context, Guid renderJobId, RenderSubmissionService renders, CancellationToken cancellationToken) =>
            {
                try
                {
                    // A successful retry returns 200 with the result of RetryAsync.
                    return Results.Ok(await renders.RetryAsync(renderJobId, AuthenticationContext.GetAuthenticatedUser(context), cancellationToken));
                }
                catch (UnauthorizedAccessException error)
                {
                    return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status403Forbidden);
                }
                catch (InvalidOperationException error)
                {
                    return Results.BadRequest(new { error = error.Message });
                }
            })
            .WithMetadata(
                new ListenerOwner(ListenerType.AdminWeb),
                new SessionRequired(false));
    }
}
