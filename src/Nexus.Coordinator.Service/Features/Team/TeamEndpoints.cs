/*
 * Maps the team-member HTTP API, with routes for listing, creating, renaming, changing role,
 * password and folder grants, previewing removal impact and deleting. Each handler delegates to
 * TeamService, and all routes except the list route run inside RunAsync, which turns service
 * exceptions into HTTP status results. The role, password and delete routes also pass the
 * authenticated caller's id as the actor.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Nexus.Coordinator.Service.Features.Authentication;
using Nexus.Coordinator.Service.Routing;

namespace Nexus.Coordinator.Service.Features.Team;

public static class TeamEndpoints
{
    public static void MapTeamEndpoints(this WebApplication app)
    {
        // One array is attached to all eight routes, so they share the same listener-owner and
        // session requirements.
        object[] metadata =
        {
            new ListenerOwner(ListenerType.AdminWeb),
            new SessionRequired(true)
        };
        // Not wrapped in RunAsync, so exceptions from ReadAsync are not translated into 404, 409
        // or 400 responses.
        app.MapGet("/api/team-members", static async (TeamService team, CancellationToken token) => Results.Ok(await team.ReadAsync(token))).WithMetadata(metadata);
        app.MapPost("/api/team-members", static (CreateTeamMemberRequest request, TeamService team, CancellationToken token) => RunAsync(async () =>
            Results.Ok(await team.CreateAsync(request, token)))).WithMetadata(metadata);
        app.MapPut("/api/team-members/{id:guid}/display-name", static (Guid id, ChangeDisplayNameRequest request, TeamService team, CancellationToken token) => RunAsync(async () =>
            Results.Ok(await team.ChangeDisplayNameAsync(id, request, token)))).WithMetadata(metadata);
        // The actor id is read inside RunAsync, so an InvalidOperationException thrown while
        // reading the user also becomes a 400.
        app.MapPut("/api/team-members/{id:guid}/role", static async (HttpContext context, Guid id, ChangeRoleRequest request, TeamService team, CancellationToken token) => await RunAsync(async () =>
        {
            var actorId = AuthenticationContext.GetAuthenticatedUser(context).Id;
            return Results.Ok(await team.ChangeRoleAsync(id, actorId, request, token));
        })).WithMetadata(metadata);
        app.MapPut("/api/team-members/{id:guid}/password", static async (HttpContext context, Guid id, ResetPasswordRequest request, TeamService team, CancellationToken token) => await RunAsync(async () =>
        {
            var actorId = AuthenticationContext.GetAuthenticatedUser(context).Id;
            await team.ResetPasswordAsync(id, actorId, request, token);
            return Results.NoContent();
        })).WithMetadata(metadata);
        app.MapPut("/api/team-members/{id:guid}/folders", static (Guid id, ChangeFolderGrantsRequest request, TeamService team, CancellationToken token) => RunAsync(async () =>
            Results.Ok(await team.ChangeFolderGrantsAsync(id, request, token)))).WithMetadata(metadata);
        // Uses RunAsync, so an unknown id surfaces as 404 if the service throws
        // TeamNotFoundException.
        app.MapGet("/api/team-members/{id:guid}/removal-impact", static (Guid id, TeamService team, CancellationToken token) => RunAsync(async () =>
            Results.Ok(await team.ReadRemovalImpactAsync(id, token)))).WithMetadata(metadata);
        app.MapDelete("/api/team-members/{id:guid}", static async (HttpContext context, Guid id, TeamService team, CancellationToken token) => await RunAsync(async () =>
        {
            var actorId = AuthenticationContext.GetAuthenticatedUser(context).Id;
            await team.RemoveAsync(id, actorId, token);
            return Results.NoContent();
        })).WithMetadata(metadata);
    }

    /// <summary>
    /// Only the three caught exception types are translated, and any other exception propagates to
    /// the caller unchanged. For example, a TeamConflictException becomes a 409 response whose body
    /// is its message.
    /// </summary>
    private static async Task<IResult> RunAsync(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (TeamNotFoundException)
        {
            return Results.NotFound();
        }
        catch (TeamConflictException exception)
        {
            return Results.Conflict(exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return Results.BadRequest(exception.Message);
        }
    }
}
