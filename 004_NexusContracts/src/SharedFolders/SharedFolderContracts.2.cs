namespace Nexus.Contracts.SharedFolders;

public enum SharedFolderState
{
    Pending,
    Processing,
    Ready,
    Failed,
}

/// <summary>
/// Pending is the default value, so an unset field reads as not yet approved.
/// </summary>
public enum SharedFolderApprovalState
{
    Pending,
    Approved,
    Rejected,
    Removed,
}

public enum SharedFolderAccessState
{
    Ok,
    Missing,
    Denied,
}

/// <summary>
/// Completed is zero here, so an unset value reads as finished rather than pending.
/// </summary>
public enum SharedFolderProcessState
{
    Completed,
    Processing,
    Failed,
}

public enum SharedFolderOwner
{
    Coordinator,
    Worker,
}
