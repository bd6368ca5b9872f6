/*
 * Enumerations for account roles, media kinds and types, the availability of original media,
 * review, catalog and processing states, processing operations, render jobs and file transfers.
 * Every member carries an explicit numeric value.
 */
namespace Nexus.Coordinator.Service.Data;

public enum AccountRole
{
    Admin = 0,
    Editor = 1
}

public enum MediaKind
{
    Original = 0,
    Edited = 1
}

public enum MediaType
{
    Video = 0,
    Image = 1,
    Audio = 2
}

public enum OriginalAvailability
{
    Available = 0,
    Asleep = 1,
    Missing = 2,
    Unknown = 3
}

/// <summary>
/// Numeric values are explicit. Rows store the member names as text (CoordinatorDbContext), so
/// renaming a member would change the meaning of existing rows.
/// </summary>
public enum ReviewState
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}

/// <summary>
/// Unlike MediaProcessState, this has Error rather than Failed, plus a separate Missing state.
/// </summary>
public enum MediaCatalogState
{
    Pending = 0,
    Processing = 1,
    Ready = 2,
    Error = 3,
    Missing = 4
}

public enum MediaProcessState
{
    Pending = 0,
    Processing = 1,
    Ready = 2,
    Failed = 3
}

public enum ProcessingOperationType
{
    MetadataAndThumbnail = 0,
    Proxy = 1,
    Ai = 2,
    Upload = 3
}

public enum ProcessingOperationState
{
    Queued = 0,
    Processing = 1,
    Completed = 2,
    Failed = 3
}

public enum RenderState
{
    Queued = 0,
    Rendering = 1,
    Completed = 2,
    Failed = 3
}

public enum FileTransferType
{
    Original = 0,
    Thumbnail = 1,
    Proxy = 2,
    RenderProject = 3,
    RenderOutput = 4
}

public enum FileTransferState
{
    Pending = 0,
    Transferring = 1,
    Completed = 2,
    Failed = 3
}
