/*
 * Immutable positional records for authentication data: login and current-account details,
 * password and username change requests, and a media ticket with expiry.
 */
namespace Nexus.Coordinator.Service.Features.Authentication;

public sealed record LoginResponse(string SessionToken, Guid UserId, string LoginName, string DisplayName, string Role, string Email);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
public sealed record ChangeUsernameRequest(string Username, string CurrentPassword);
/// <summary>
/// ExpiresAt is a DateTimeOffset, so it carries its own UTC offset.
/// </summary>
public sealed record MediaTicketResponse(string Ticket, DateTimeOffset ExpiresAt);
public sealed record CurrentAccountResponse(Guid UserId, string LoginName, string DisplayName, string Role, string Email);
