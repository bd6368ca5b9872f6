/*
 * Maps the admin-web authentication API: login, logout, current account, media tickets, and
 * password or username changes. Login finds the account by normalized login name or email, checks
 * a LoginThrottle keyed on that name, verifies the hash, and issues a session token from
 * SessionStore. Routes tagged with SessionRequired pass through AuthenticationMiddleware first. It
 * reads the token with ReadBearerToken and stores the user that those handlers fetch from
 * AuthenticationContext. Credential changes re-check the current password, then drop the user's
 * other sessions and their frontend update connections while keeping the caller's own.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.FrontendUpdates;
using Nexus.Coordinator.Service.Routing;
using Nexus.Coordinator.Service.Security;

namespace Nexus.Coordinator.Service.Features.Authentication;

public static class AuthenticationEndpoints
{
    public static void MapAuthenticationEndpoints(this WebApplication app)
    {
        // Login and logout carry no SessionRequired, so the middleware lets them through without a
        // token check.
        app.MapPost("/api/auth/login", LoginAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb));
        app.MapPost("/api/auth/logout", Logout)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb));
        app.MapGet("/api/auth/me", CurrentAccount)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));
        app.MapPost("/api/auth/media-ticket", CreateMediaTicket)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));
        app.MapPut("/api/auth/password", ChangePasswordAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));
        app.MapPut("/api/auth/username", ChangeUsernameAsync)
            .WithMetadata(new ListenerOwner(ListenerType.AdminWeb), new SessionRequired(false));
    }

    private static async Task<IResult> LoginAsync(
        LoginRequest request,
        CoordinatorDbContext database,
        SessionStore sessions,
        FrontendUpdatePublisher updates,
        LoginThrottle throttle,
        TimeProvider clock,
        CancellationToken cancellationToken)
    {
        var identifier = NormalizeIdentifier(request.LoginName);
        // SingleOrDefaultAsync throws if two rows match, for example when one user's login name
        // equals another user's email.
        var account = await database.Users.SingleOrDefaultAsync(
            user => user.LoginName == identifier || user.Email == identifier,
            cancellationToken);
        // Failures are keyed by the account's login name, so attempts by email and by name share
        // one counter; unknown identifiers are keyed by the normalized text.
        var throttleKey = account?.LoginName ?? identifier;
        // The block is checked before the password, so a blocked key gets 429 even with the right
        // password.
        if (throttle.IsBlocked(throttleKey))
            return Error(StatusCodes.Status429TooManyRequests, "Too many failed attempts. Try again later.");
        // An unknown account and a wrong password return the same 401 text, and a null password is
        // verified as empty.
        if (account is null || !PasswordHasher.Verify(request.Password ?? string.Empty, account.PasswordHash))
        {
            throttle.RecordFailure(throttleKey);
            return Error(StatusCodes.Status401Unauthorized, "Invalid username, email, or password.");
        }
        // A successful login clears the failure count for this key.
        throttle.Reset(throttleKey);

        account.LastActivityAt = clock.GetUtcNow();
        await database.SaveChangesAsync(cancellationToken);

        // The token from sessions.Create is returned in the body, and the client later sends it as
        // a Bearer header.
        return Results.Ok(ToLoginResponse(account, sessions.Create(account.Id)));
    }

    private static IResult Logout(HttpContext context, SessionStore sessions)
    {
        // A missing or non-Bearer header still yields 204, so logout never fails.
        var token = ReadBearerToken(context);
        if (token is not null)
            sessions.Remove(token);

        return Results.NoContent();
    }

    private static IResult CurrentAccount(HttpContext context)
    {
        // The user comes from AuthenticationContext, set by the middleware, so no database read
        // happens here.
        var user = AuthenticationContext.GetAuthenticatedUser(context);
        return Results.Ok(new CurrentAccountResponse(
            user.Id,
            user.LoginName,
            user.DisplayName,
            user.Role,
            user.Email));
    }

    private static IResult CreateMediaTicket(
        HttpContext context,
        MediaTicketService tickets,
        TimeProvider clock)
    {
        var user = AuthenticationContext.GetAuthenticatedUser(context);

        // The expiry is computed here as the current clock time plus MediaTicketService.Lifetime.
        return Results.Ok(new MediaTicketResponse(
            tickets.Create(user.Id),
            clock.GetUtcNow().Add(MediaTicketService.Lifetime)));
    }

    private static async Task<IResult> ChangePasswordAsync(
        HttpContext context,
        ChangePasswordRequest request,
        CoordinatorDbContext database,
        SessionStore sessions,
        FrontendUpdatePublisher updates,
        CancellationToken cancellationToken)
    {
        // Validate returns null for an acceptable password, otherwise the message; it runs before
        // any database access.
        var message = PasswordRules.Validate(request.NewPassword);
        if (message is not null)
            return Results.BadRequest(message);

        var user = AuthenticationContext.GetAuthenticatedUser(context);
        var account = await database.Users.FindAsync([user.Id], cancellationToken);
        // The session can outlive its account, so a missing row answers 401.
        if (account is null)
            return Results.Unauthorized();
        if (!PasswordHasher.Verify(request.CurrentPassword ?? string.Empty, account.PasswordHash))
            return Results.BadRequest("Current password is incorrect.");

        account.PasswordHash = PasswordHasher.Hash(request.NewPassword);
        await database.SaveChangesAsync(cancellationToken);
        // Only the session of this request survives; every other session and its update connection
        // is closed, so an exposed session cannot outlast the change.
        var preservedToken = AuthenticationContext.GetSessionToken(context);
        sessions.RemoveOtherSessions(user.Id, preservedToken);
        updates.DisconnectUser(user.Id, preservedToken);
        return Results.NoContent();
    }

    private static async Task<IResult> ChangeUsernameAsync(
        HttpContext context,
        ChangeUsernameRequest request,
        CoordinatorDbContext database,
        SessionStore sessions,
        FrontendUpdatePublisher updates,
        CancellationToken cancellationToken)
    {
        string username;
        try
        {
            // Normalize signals an invalid name with InvalidOperationException, whose message
            // becomes the 400 body.
            username = UsernameRules.Normalize(request.Username);
        }
        catch (InvalidOperationException failure)
        {
            return Results.BadRequest(failure.Message);
        }
        var user = AuthenticationContext.GetAuthenticatedUser(context);
        var account = await database.Users.FindAsync([user.Id], cancellationToken);
        if (account is null)
            return Results.Unauthorized();
        if (!PasswordHasher.Verify(request.CurrentPassword ?? string.Empty, account.PasswordHash))
            return Results.BadRequest("Current password is incorrect.");
        // Excluding the caller means renaming to one's own current name is not a conflict.
        if (await database.Users.AnyAsync(item => item.Id != user.Id && item.LoginName == username, cancellationToken))
            return Results.Conflict("That username is already in use.");

        account.LoginName = username;
        await database.SaveChangesAsync(cancellationToken);
        var preservedToken = AuthenticationContext.GetSessionToken(context);
        sessions.RemoveOtherSessions(user.Id, preservedToken);
        updates.DisconnectUser(user.Id, preservedToken);
        // The updated account is returned so the client can show the new login name.
        return Results.Ok(new CurrentAccountResponse(account.Id, account.LoginName, account.DisplayName, account.Role.ToString(), account.Email));
    }

    /// <summary>
    /// The scheme match ignores case, "Bearer abc " yields "abc", and a bare "Bearer " yields an
    /// empty string rather than null.
    /// </summary>
    public static string? ReadBearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? header[7..].Trim()
            : null;
    }

    private static string NormalizeIdentifier(string? value) =>
        (value ?? string.Empty).Trim().ToLowerInvariant();

    private static LoginResponse ToLoginResponse(UserAccount account, string token) =>
        new(token, account.Id, account.LoginName, account.DisplayName, account.Role.ToString(), account.Email);

    /// <summary>
    /// Login errors use a JSON object with an error field, while other handlers return bare
    /// strings.
    /// </summary>
    private static IResult Error(int status, string message) =>
        Results.Json(new { error = message }, statusCode: status);
}
