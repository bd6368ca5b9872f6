/*
 * Narrows media and folder queries to what a user may see. Admins are not filtered, while other
 * users are limited by folder permissions and workspace ownership. VisibleTo builds the filter,
 * and ReadableTo applies it to untracked media in the Ready state. The CanRead overloads test one
 * media id against that query, and the Guid overload first resolves the user id to an account.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Authentication;

namespace Nexus.Coordinator.Service.Features.Media;

public sealed class MediaAuthorizationService(CoordinatorDbContext database)
{
    public IQueryable<MediaRecord> VisibleTo(IQueryable<MediaRecord> media, AuthenticatedUser user)
    {
        // The stored role string must match the enum name exactly, because ordinal equality is
        // case-sensitive. Admins get the caller's query back unchanged.
        if(user.Role == AccountRole.Admin.ToString()) return media;
        // Non-admins see original media only in folders they hold a permission for, plus workspace
        // media only in workspaces they own; media with a null folder or workspace is never
        // visible.
        return media.Where(item => item.Kind == MediaKind.Original && item.SharedFolderId != null && database.UserFolderPermissions.Any(
                            permission => permission.UserId == user.Id && permission.SharedFolderId == item.SharedFolderId))
                    .Concat(media.Where(item => item.Kind == MediaKind.Edited && item.WorkspaceId != null && database.Workspaces.Any(
                            workspace => workspace.Id == item.WorkspaceId && workspace.OwnerIdSnapshot == user.Id)));
    }

    /// <summary>
    /// The Ready filter comes before the role check, so admins are also limited to Ready media
    /// here.
    /// </summary>
    public IQueryable<MediaRecord> ReadableTo(AuthenticatedUser user) =>
        VisibleTo(database.Media.AsNoTracking()
            .Where(item => item.State == MediaCatalogState.Ready), user);

    public Task<bool> CanReadAsync(
        Guid mediaId,
        AuthenticatedUser user,
        CancellationToken cancellationToken)
        => ReadableTo(user).AnyAsync(item => item.Id == mediaId, cancellationToken);

    public async Task<AuthenticatedUser?> ResolveAsync(
        Guid userId,
        CancellationToken cancellationToken)
    {
        var account = await database.Users.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == userId, cancellationToken);
        return account is null ? null : AuthenticatedUser.From(account);
    }

    public async Task<bool> CanReadAsync(
        Guid mediaId,
        Guid userId,
        CancellationToken cancellationToken)
    {
        var user = await ResolveAsync(userId, cancellationToken);
        // An unknown user id returns false without querying media, because && short-circuits.
        return user is not null && await CanReadAsync(mediaId, user, cancellationToken);
    }

    /// <summary>
    /// Non-admins need a permission row for exactly this folder, and the folder's approval and
    /// access state are not checked.
    /// </summary>
    public Task<bool> CanReadFolderAsync(
        Guid folderId, AuthenticatedUser user, CancellationToken cancellationToken) =>
        user.Role == AccountRole.Admin.ToString()
            ? Task.FromResult(true)
            : database.UserFolderPermissions.AsNoTracking().AnyAsync(permission =>
                permission.UserId == user.Id && permission.SharedFolderId == folderId,
                cancellationToken);

    /// <summary>
    /// Takes no user, so every caller gets the same list of approved folders whose access state is
    /// Ok.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GrantableFolderIdsAsync(
        CancellationToken cancellationToken) =>
        await database.SharedFolders.AsNoTracking()
            .Where(folder => folder.ApprovalState ==
                Nexus.Contracts.SharedFolders.SharedFolderApprovalState.Approved &&
                    folder.AccessState == Nexus.Contracts.SharedFolders.SharedFolderAccessState.Ok)
            .Select(folder => folder.Id).ToListAsync(cancellationToken);
}
