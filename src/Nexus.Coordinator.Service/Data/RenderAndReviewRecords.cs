namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// A DaVinci render request of an editor; the snapshots keep the editor's details as submitted.
/// </summary>
public sealed class RenderJobRecord
{
    public Guid Id { get; set; }
    public Guid SubmissionId { get; set; }
    public Guid WorkspaceId { get; set; }
    public Guid EditorIdSnapshot { get; set; }
    public required string EditorDisplayNameSnapshot { get; set; }
    public string? EditorEmailSnapshot { get; set; }
    public required string OutputName { get; set; }
    public string RenderFormat { get; set; } = "mp4";
    public string RenderCodec { get; set; } = "H264";
    public required string ProjectStoragePath { get; set; }
    public string? TimelineName { get; set; }
    public string? TimelineUniqueId { get; set; }
    public RenderState State { get; set; }
    public double? Progress { get; set; }
    public string? Error { get; set; }
    public int AttemptCount { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

public sealed class RenderSourceRecord
{
    public Guid RenderJobId { get; set; }
    public Guid MediaIdSnapshot { get; set; }
    public int ProcessingVersion { get; set; }
    public required string SourceChecksum { get; set; }
}

/// <summary>
/// The review of one edited item; Version rises with every change.
/// </summary>
public sealed class ReviewRecord
{
    public Guid Id { get; set; }
    public Guid EditedMediaId { get; set; }
    public ReviewState CurrentState { get; set; }
    public long Version { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class ReviewDecisionRecord
{
    public Guid Id { get; set; }
    public Guid ReviewId { get; set; }
    public ReviewState PreviousState { get; set; }
    public ReviewState NewState { get; set; }
    public Guid AdminIdSnapshot { get; set; }
    public required string AdminDisplayNameSnapshot { get; set; }
    public string? AdminEmailSnapshot { get; set; }
    public Guid? CommentId { get; set; }
    public long Sequence { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class ReviewCommentRecord
{
    public Guid Id { get; set; }
    public Guid ReviewId { get; set; }
    public Guid AuthorIdSnapshot { get; set; }
    public required string AuthorDisplayNameSnapshot { get; set; }
    public string? AuthorEmailSnapshot { get; set; }
    public AccountRole AuthorRoleSnapshot { get; set; }
    public required string Body { get; set; }
    public long Sequence { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// A change notice for admin browsers, written in the same save as the change and published once.
/// </summary>
public sealed class FrontendOutboxRecord
{
    public long Id { get; set; }
    public required string Type { get; set; }
    public Guid EntityId { get; set; }
    public long Version { get; set; }
    public required string Payload { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
}
