/*
 * Stores the signed-in user and session token for the current request in HttpContext.Items under
 * private keys and reads them back; each getter returns null when nothing was set or the stored
 * value has another type.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace Nexus.Coordinator.Service.Features.Authentication;

public sealed record AuthenticatedUser(
    Guid Id,
    string LoginName,
    string DisplayName,
    string Role,
    string? Email)
{
    /// <summary>
    /// Copies the account fields, turning the role into its string name.
    /// </summary>
    public static AuthenticatedUser From(Data.UserAccount account)
        => new(account.Id, account.LoginName, account.DisplayName, account.Role.ToString(), account.Email);
}

public static class AuthenticationContext
{
    private const string UserKey = "Nexus.AuthenticatedUser";
    private const string TokenKey = "Nexus.SessionToken";

    public static void SetAuthenticatedUser(this HttpContext context, AuthenticatedUser user, string token)
    {
        context.Items[UserKey] = user;
        context.Items[TokenKey] = token;
    }

    public static AuthenticatedUser? GetAuthenticatedUser(this HttpContext context)
        => context.Items[UserKey] as AuthenticatedUser;

    public static string? GetSessionToken(this HttpContext context)
        => context.Items[TokenKey] as string;
}
