using Microsoft.EntityFrameworkCore;

namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// Every account owns one workspace folder under StorageRoot/Workspaces, named by the account id.
/// </summary>
public static class WorkspaceProvisioner
{
    /// <summary>
    /// Creates the folder and returns the record; the caller adds and saves it.
    /// </summary>
    public static WorkspaceRecord Create(UserAccount account, string storageRoot, DateTimeOffset now)
    {
        var path = Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(storageRoot)),
            "Workspaces", account.Id.ToString("D"));
        Directory.CreateDirectory(path);
        return new WorkspaceRecord
        {
            Id = Guid.NewGuid(),
            OwnerIdSnapshot = account.Id,
            OwnerDisplayNameSnapshot = account.DisplayName,
            StoragePath = path,
            CreatedAt = now
        };
    }

    public static void DeleteIfEmpty(string path)
    {
        if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            Directory.Delete(path);
    }

    public static async Task EnsureForEveryAccountAsync(CoordinatorDbContext database, string storageRoot, DateTimeOffset now)
    {
        var owners = await database.Workspaces.Select(workspace => workspace.OwnerIdSnapshot).ToListAsync();
        var accounts = await database.Users.Where(user => !owners.Contains(user.Id)).ToListAsync();
        foreach (var account in accounts)
            database.Workspaces.Add(Create(account, storageRoot, now));
        if (accounts.Count > 0)
            await database.SaveChangesAsync();
    }
}
