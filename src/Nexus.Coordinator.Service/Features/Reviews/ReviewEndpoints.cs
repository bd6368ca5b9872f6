/*
 * Exposes review listing, single-review reads, commenting and decisions as HTTP endpoints. Each
 * handler resolves the caller through AuthenticationContext and passes the caller to
 * ReviewService. The two mutating handlers run inside RunAsync, which converts the service's
 * exceptions into status codes, while the read handlers return the service's results directly.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nexus.Contracts.Reviews;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Routing;

namespace Nexus.Coordinator.Service.Features.Reviews;

public static class ReviewEndpoints
{
    public static void MapReviewEndpoints(this WebApplication app)
    {
        // All four routes carry the same metadata: owned by the AdminWeb listener, with
        // SessionRequired set to false.
        app.MapGet("/api/reviews", ReadAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));
        // The guid route constraint means a non-GUID id matches no route instead of reaching the
        // handler.
        app.MapGet("/api/reviews/{id:guid}", ReadOneAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));
        app.MapPost("/api/reviews/{id:guid}/comments", AddCommentAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));
        app.MapPut("/api/reviews/{id:guid}/decision", SetDecisionAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));
    }

    private static async Task<IResult> ReadAsync(
        HttpContext context,
        ReviewService reviews,
        CancellationToken token)
    {
        // Read handlers are not wrapped in RunAsync, so any exception from ReviewService
        // propagates instead of becoming 404, 403 or 400.
        var user = AuthenticationContext.GetAuthenticatedUser(context);
        var result = await reviews.ReadAsync(user, token);
        return Results.Ok(result);
    }

    private static async Task<IResult> ReadOneAsync(
        HttpContext context,
        Guid id,
        ReviewService reviews,
        CancellationToken token)
    {
        var user = AuthenticationContext.GetAuthenticatedUser(context);
        var result = await reviews.ReadAsync(id, user, token);
        // A null result from the service means the review was not found and yields 404.
        return result is null ? Results.NotFound() : Results.Ok(result);
    }

    private static Task<IResult> AddCommentAsync(
        HttpContext context,
        Guid id,
        AddReviewCommentRequest request,
        ReviewService reviews,
        CancellationToken token)
        => RunAsync(async () =>
        {
            var user = AuthenticationContext.GetAuthenticatedUser(context);
            var result = await reviews.AddCommentAsync(id, user, request.Body, token);
            return Results.Ok(result);
        });

    private static Task<IResult> SetDecisionAsync(
        HttpContext context,
        Guid id,
        SetReviewDecisionRequest request,
        ReviewService reviews,
        CancellationToken token)
        => RunAsync(async () =>
        {
            var user = AuthenticationContext.GetAuthenticatedUser(context);
            var result = await reviews.SetDecisionAsync(id, user, request, token);
            return Results.Ok(result);
        });

    /// <summary>
    /// Catch clauses are tried in order, so the two review-specific exceptions are matched before
    /// the broader InvalidOperationException, and any other exception propagates.
    /// </summary>
    private static async Task<IResult> RunAsync(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (ReviewNotFoundException)
        {
            return Results.NotFound();
        }
        catch (ReviewAccessException)
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }
        catch (InvalidOperationException exception)
        {
            // The exception message becomes the 400 response body, so text thrown by ReviewService
            // reaches the client.
            return Results.BadRequest(exception.Message);
        }
    }
}
