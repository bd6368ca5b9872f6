namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// A sign-in account; the login name is stored normalized.
/// </summary>
public sealed class UserAccount
{
    public Guid Id { get; set; }
    public required string LoginName { get; set; }
    public required string DisplayName { get; set; }
    public string? Email { get; set; }
    public AccountRole Role { get; set; }
    public required string PasswordHash { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastActivityAt { get; set; }
}

/// <summary>
/// Grants one editor access to one shared folder.
/// </summary>
public sealed class UserFolderPermission
{
    public Guid UserId { get; set; }
    public Guid SharedFolderId { get; set; }
    public DateTimeOffset GrantedAt { get; set; }
}
