/*
 * Manages team accounts in the EF Core database: listing, creating with a provisioned workspace,
 * renaming, changing roles, resetting passwords, setting Shared Folder grants and removing
 * accounts. Methods that act on an existing account load it through FindAsync, validate input,
 * then save. Role, password and removal changes then clear the user's sessions and frontend
 * connection. Every returned member is built by ToResponseAsync, which queries grants and
 * workspace file counts. Bad input raises InvalidOperationException, uniqueness and self or
 * last-Admin rules raise TeamConflictException, and unknown ids raise TeamNotFoundException.
 */
using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.FrontendUpdates;
using Nexus.Coordinator.Service.Features.Media;
using Nexus.Coordinator.Service.Options;
using Nexus.Coordinator.Service.Security;

namespace Nexus.Coordinator.Service.Features.Team;

public sealed class TeamService(
    CoordinatorDbContext database,
    MediaAuthorizationService authorization,
    SessionStore sessions,
    FrontendUpdatePublisher updates,
    CoordinatorOptions options,
    TimeProvider clock)
{
    private const int MaximumDisplayName = 80;
    /// <summary>
    /// Checked in NormalizeEmail before the address is parsed.
    /// </summary>
    private const int MaximumEmail = 254;

    public async Task<IReadOnlyList<TeamMemberResponse>> ReadAsync(CancellationToken cancellationToken)
    {
        var accounts = await database.Users.AsNoTracking().OrderBy(account => account.DisplayName).ToListAsync(cancellationToken);
        var result = new List<TeamMemberResponse>(accounts.Count);
        // Members are converted one at a time because a DbContext cannot run overlapping queries.
        // Each member costs up to two more queries: its grants, unless Admin, and its workspace
        // file count.
        foreach (var account in accounts) result.Add(await ToResponseAsync(account, cancellationToken));
        return result;
    }

    public async Task<TeamMemberResponse> CreateAsync(CreateTeamMemberRequest request, CancellationToken cancellationToken)
    {
        // Inputs are checked in this order and the first failure throws. A bad password is
        // therefore reported before a missing email.
        var displayName = RequiredText(request.DisplayName, MaximumDisplayName, "Display name");
        var username = UsernameRules.Normalize(request.Username);
        var email = NormalizeEmail(request.Email);
        var role = ParseRole(request.Role);
        var passwordMessage = PasswordRules.Validate(request.Password);
        if (passwordMessage is not null) throw new InvalidOperationException(passwordMessage);
        if (email is null) throw new InvalidOperationException("A valid email address is required.");
        if (await database.Users.AnyAsync(item => item.LoginName == username, cancellationToken)) throw new TeamConflictException("That username is already in use.");
        // The stored email is already trimmed and lowercased, so addresses that differ only in
        // case collide here.
        if (await database.Users.AnyAsync(item => item.Email == email, cancellationToken)) throw new TeamConflictException("That email address is already in use.");
        var now = clock.GetUtcNow();
        var account = new UserAccount { Id = Guid.NewGuid(), LoginName = username, DisplayName = displayName, Email = email, Role = role, PasswordHash = PasswordHasher.Hash(request.Password), CreatedAt = now };
        // The workspace is built before saving. If the save fails, the catch deletes its storage
        // path when empty and rethrows, so a failed create leaves no empty storage behind.
        var workspace = WorkspaceProvisioner.Create(account, StorageRoot(), now);
        database.Users.Add(account);
        database.Workspaces.Add(workspace);
        try
        {
            await database.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            WorkspaceProvisioner.DeleteIfEmpty(workspace.StoragePath);
            throw;
        }
        return await ToResponseAsync(account, cancellationToken);
    }

    public async Task<TeamMemberResponse> ChangeDisplayNameAsync(Guid id, ChangeDisplayNameRequest request, CancellationToken cancellationToken)
    {
        var account = await FindAsync(id, cancellationToken);
        account.DisplayName = RequiredText(request.DisplayName, MaximumDisplayName, "Display name");
        await database.SaveChangesAsync(cancellationToken);
        return await ToResponseAsync(account, cancellationToken);
    }

    public async Task<TeamMemberResponse> ChangeRoleAsync(Guid id, Guid actingUserId, ChangeRoleRequest request, CancellationToken cancellationToken)
    {
        var account = await FindAsync(id, cancellationToken);
        var role = ParseRole(request.Role);
        // An unchanged role returns before the self check. An Admin resubmitting their own current
        // role therefore succeeds.
        if (account.Role == role) return await ToResponseAsync(account, cancellationToken);
        if (id == actingUserId) throw new TeamConflictException("An Admin cannot change their own role.");
        // The last-Admin guard applies only when the account is currently an Admin.
        if (account.Role == AccountRole.Admin && await IsLastAdminAsync(id, cancellationToken)) throw new TeamConflictException("The last Admin cannot be demoted.");
        account.Role = role;
        // Admins reach every folder, so their grants are dropped. ExecuteDeleteAsync runs at once,
        // separately from the SaveChangesAsync below.
        if (role == AccountRole.Admin) await database.UserFolderPermissions.Where(item => item.UserId == id).ExecuteDeleteAsync(cancellationToken);
        await database.SaveChangesAsync(cancellationToken);
        // Clearing sessions and the frontend connection after the save makes the user sign in
        // again under the new role.
        sessions.RemoveAll(id);
        updates.DisconnectUser(id, null);
        return await ToResponseAsync(account, cancellationToken);
    }

    public async Task ResetPasswordAsync(Guid id, Guid actingUserId, ResetPasswordRequest request, CancellationToken cancellationToken)
    {
        // This check runs before the lookup, so the acting user's own id is refused even before
        // existence is checked.
        if (id == actingUserId) throw new TeamConflictException("Change your own password from Account settings.");
        var account = await FindAsync(id, cancellationToken);
        var passwordMessage = PasswordRules.Validate(request.Password);
        if (passwordMessage is not null) throw new InvalidOperationException(passwordMessage);
        account.PasswordHash = PasswordHasher.Hash(request.Password);
        await database.SaveChangesAsync(cancellationToken);
        sessions.RemoveAll(id);
        updates.DisconnectUser(id, null);
    }

    public async Task<TeamMemberResponse> ChangeFolderGrantsAsync(Guid id, ChangeFolderGrantsRequest request, CancellationToken cancellationToken)
    {
        var account = await FindAsync(id, cancellationToken);
        if (account.Role == AccountRole.Admin) throw new TeamConflictException("An Admin already reaches every approved Shared Folder.");
        // A null list counts as empty and removes every grant. Duplicate ids collapse to one.
        var requested = (request.FolderIds ?? []).Distinct().ToList();
        var grantable = (await authorization.GrantableFolderIdsAsync(cancellationToken)).ToHashSet();
        // All or nothing. With requested {A,B} and grantable {A}, this throws and no grant
        // changes.
        if (requested.Any(folderId => !grantable.Contains(folderId))) throw new InvalidOperationException("Only approved and Ready Shared Folders can be granted.");
        var current = await database.UserFolderPermissions.Where(item => item.UserId == id).ToListAsync(cancellationToken);
        // Removes and adds only the difference. With current {A,C} and requested {A,B}, C is
        // removed, B is added, and A keeps its original GrantedAt.
        foreach (var removed in current.Where(item => !requested.Contains(item.SharedFolderId))) database.UserFolderPermissions.Remove(removed);
        foreach (var folderId in requested.Where(folderId => current.All(item => item.SharedFolderId != folderId))) database.UserFolderPermissions.Add(new UserFolderPermission { UserId = id, SharedFolderId = folderId, GrantedAt = clock.GetUtcNow() });
        var changedAt = clock.GetUtcNow();
        // Saved in the same SaveChangesAsync as the grant changes. It is written even when the set
        // is unchanged, with the change time's ticks as its version.
        database.FrontendOutbox.Add(new FrontendOutboxRecord { Type = "MediaVisibilityChanged", EntityId = id, Version = changedAt.Ticks, Payload = "{}", CreatedAt = changedAt });
        await database.SaveChangesAsync(cancellationToken);
        return await ToResponseAsync(account, cancellationToken);
    }

    public async Task<RemovalImpactResponse> ReadRemovalImpactAsync(Guid id, CancellationToken cancellationToken)
    {
        // Called only so an unknown id throws TeamNotFoundException.
        await FindAsync(id, cancellationToken);
        var grants = await database.UserFolderPermissions.CountAsync(item => item.UserId == id, cancellationToken);
        var keep = await WorkspaceFileCountAsync(id, cancellationToken);
        return new RemovalImpactResponse([new("will-keep", keep), new("will-retire", grants)]);
    }

    public async Task RemoveAsync(Guid id, Guid actingUserId, CancellationToken cancellationToken)
    {
        var account = await FindAsync(id, cancellationToken);
        // Unlike ResetPasswordAsync, the lookup comes first, so an unknown id reports not found
        // before the self check.
        if (id == actingUserId) throw new TeamConflictException("An Admin cannot remove their own account.");
        if (account.Role == AccountRole.Admin && await IsLastAdminAsync(id, cancellationToken)) throw new TeamConflictException("The last Admin cannot be removed.");
        // Grants are deleted immediately and the account is removed on the following save.
        await database.UserFolderPermissions.Where(item => item.UserId == id).ExecuteDeleteAsync(cancellationToken);
        database.Users.Remove(account);
        await database.SaveChangesAsync(cancellationToken);
        sessions.RemoveAll(id);
        updates.DisconnectUser(id, null);
    }

    private async Task<UserAccount> FindAsync(Guid id, CancellationToken cancellationToken)
    {
        var account = await database.Users.SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
        return account ?? throw new TeamNotFoundException();
    }

    /// <summary>
    /// True when no other user is an Admin. With Admins {X}, checking X gives true. With Admins
    /// {X,Y}, it gives false.
    /// </summary>
    private Task<bool> IsLastAdminAsync(Guid id, CancellationToken cancellationToken)
        => database.Users.AllAsync(item => item.Id == id || item.Role != AccountRole.Admin, cancellationToken);

    /// <summary>
    /// Counts media whose workspace has an OwnerIdSnapshot equal to id. Media with no workspace are
    /// never counted.
    /// </summary>
    private Task<int> WorkspaceFileCountAsync(Guid id, CancellationToken cancellationToken)
        => database.Media.CountAsync(item => item.WorkspaceId != null && database.Workspaces.Any(workspace => workspace.Id == item.WorkspaceId && workspace.OwnerIdSnapshot == id), cancellationToken);

    private async Task<TeamMemberResponse> ToResponseAsync(UserAccount account, CancellationToken cancellationToken)
    {
        // Admins get an empty grant list and the access label "Full". Other users get the grant
        // count as text, for example "3". The status is always "Active".
        var grants = account.Role == AccountRole.Admin
            ? new List<Guid>()
            : await database.UserFolderPermissions.AsNoTracking().Where(item => item.UserId == account.Id).Select(item => item.SharedFolderId).ToListAsync(cancellationToken);
        return new(account.Id, account.LoginName, account.DisplayName, account.Email, account.Role.ToString(), "Active", account.Role == AccountRole.Admin ? "Full" : grants.Count.ToString(), account.CreatedAt, account.LastActivityAt, grants, await WorkspaceFileCountAsync(account.Id, cancellationToken));
    }

    private static string RequiredText(string? value, int maximum, string name)
    {
        // Null becomes empty and the length is measured after trimming, so whitespace-only input
        // is reported as required.
        var result = (value ?? string.Empty).Trim();
        if (result.Length is 0) throw new InvalidOperationException($"{name} is required.");
        if (result.Length > maximum) throw new InvalidOperationException($"{name} must be {maximum} characters or fewer.");
        return result;
    }

    private static string? NormalizeEmail(string? value)
    {
        var email = (value ?? string.Empty).Trim().ToLowerInvariant();
        // The parsed address must equal the input itself. Forms that MailAddress accepts but
        // rewrites, such as a display name with angle brackets, return null.
        if (email.Length is 0 or > MaximumEmail || !MailAddress.TryCreate(email, out var address) || !string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase)) return null;
        var domain = email[(email.LastIndexOf('@') + 1)..];
        return !domain.Contains('.') || domain.StartsWith('.') || domain.EndsWith('.') ? null : email;
    }

    /// <summary>
    /// Matching ignores case, so "editor" parses. Null fails parsing and throws.
    /// </summary>
    private static AccountRole ParseRole(string? value)
        => Enum.TryParse<AccountRole>(value, true, out var role) ? role : throw new InvalidOperationException("Role must be Admin or Editor.");

    /// <summary>
    /// Environment variables in the configured path are expanded first, then a relative result is
    /// resolved against the current directory.
    /// </summary>
    private string StorageRoot()
        => Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.StorageRoot));
}

/// <summary>
/// Thrown by FindAsync when no account has the given id.
/// </summary>
public sealed class TeamNotFoundException : Exception;
/// <summary>
/// Carries a message for rule conflicts such as a duplicate username, a self change or the last
/// Admin.
/// </summary>
public sealed class TeamConflictException(string message) : Exception(message);
