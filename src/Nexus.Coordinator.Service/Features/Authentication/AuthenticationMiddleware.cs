/*
 * Gates endpoints that carry SessionRequired metadata: the bearer token must map to a live session
 * of an existing user, and AdminOnly endpoints also need the Admin role. On success it refreshes
 * the user's last-activity time and stores the user and token in AuthenticationContext before
 * calling the next handler.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Security;
using Nexus.Coordinator.Service.Routing;

namespace Nexus.Coordinator.Service.Features.Authentication;

public sealed class AuthenticationMiddleware
{
    private static readonly TimeSpan ActivityInterval = TimeSpan.FromMinutes(1);
    private readonly RequestDelegate next;
    public AuthenticationMiddleware(RequestDelegate next) => this.next = next;

    public async Task InvokeAsync(HttpContext context, SessionStore sessions, CoordinatorDbContext database, TimeProvider clock)
    {
        var requirement = context.GetEndpoint()?.Metadata.GetMetadata<SessionRequired>();
        if (requirement is null)
        {
            await next(context);
            return;
        }
        var token = AuthenticationEndpoints.ReadBearerToken(context);
        // A rejected request ends here with an empty 401 body, and next is never called.
        if (token is null || !sessions.TryGetUser(token, out var userId))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        var account = await database.Users.AsNoTracking()
            .SingleOrDefaultAsync(user => user.Id == userId, context.RequestAborted);
        if (account is null)
        {
            // The session of a deleted user is removed, so later requests with it fail at the
            // token lookup.
            sessions.Remove(token);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (requirement.AdminOnly && account.Role != AccountRole.Admin)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var now = clock.GetUtcNow();
        // Writes happen at most once per interval: last activity at 10:00:30 and a request at
        // 10:01:10 differ by 40 s, so nothing is written. The account was read AsNoTracking, hence
        // the direct ExecuteUpdateAsync.
        if (account.LastActivityAt is null || now - account.LastActivityAt >= ActivityInterval)
            await database.Users.Where(user => user.Id == account.Id)
                .ExecuteUpdateAsync(user => user.SetProperty(item => item.LastActivityAt, now), context.RequestAborted);

        AuthenticationContext.SetAuthenticatedUser(context, AuthenticatedUser.From(account), token);
        await next(context);
    }
}
