namespace Nexus.Coordinator.Service.Features.Team;

/// <summary>
/// Shape returned for each team member on the list endpoint.
/// </summary>
public sealed record TeamMemberResponse(
    Guid Id,
    string Username,
    string DisplayName,
    string? Email,
    // Singular role label, not the full permission string.
    string Role,
    string Status,
    // Workspace-scoped access the member currently holds.
    string CurrentAccess,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastActivityUtc,
    IReadOnlyList<Guid> FolderIds,
    // Files this member can reach through their folder grants.
    int WorkspaceFileCount);

/// <summary>
/// Body for creating a new team member.
/// </summary>
public sealed record CreateTeamMemberRequest(
    string? DisplayName,
    string Username,
    string? Email,
    string Role,
    string Password);

/// <summary>
/// Body for renaming a team member.
/// </summary>
public sealed record ChangeDisplayNameRequest(string? DisplayName);

/// <summary>
/// Body for changing a team member's role.
/// </summary>
public sealed record ChangeRoleRequest(string Role);

/// <summary>
/// Body for an admin-initiated password reset.
/// </summary>
public sealed record ResetPasswordRequest(string Password);

/// <summary>
/// Body for replacing the folder-grant set on a team member.
/// </summary>
public sealed record ChangeFolderGrantsRequest(IReadOnlyList<Guid> FolderIds);

/// <summary>One bucket of the removal-impact breakdown.</summary>
public sealed record RemovalImpactBucket(string Disposition, int Count);

/// <summary>
/// Removal-impact report shown before the admin commits a deletion.
/// </summary>
public sealed record RemovalImpactResponse(IReadOnlyList<RemovalImpactBucket> Buckets);
