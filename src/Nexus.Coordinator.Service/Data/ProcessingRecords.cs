using Nexus.Contracts.Workers;

namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// One unit of work (metadata, proxy, AI, upload) for a media version, possibly assigned to a worker.
/// </summary>
public sealed class ProcessingOperationRecord
{
    public Guid Id { get; set; }
    public Guid MediaId { get; set; }
    public int ProcessingVersion { get; set; }
    public ProcessingOperationType Type { get; set; }
    public ProcessingOperationState State { get; set; }
    public Guid? AssignedWorkerId { get; set; }
    public int AttemptCount { get; set; }
    public double? Progress { get; set; }
    public string? Error { get; set; }
    public Guid? InputArtifactId { get; set; }
    public AiInputType? InputArtifactType { get; set; }
    public long? InputLength { get; set; }
    public string? InputChecksum { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? LastContact { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

/// <summary>
/// A file being received (from a worker) for a media version, kept until it is committed.
/// </summary>
public sealed class FileTransferRecord
{
    public Guid Id { get; set; }
    public Guid OperationId { get; set; }
    public Guid? MediaId { get; set; }
    public Guid? WorkerId { get; set; }
    public int? ProcessingVersion { get; set; }
    public FileTransferType Type { get; set; }
    public FileTransferState State { get; set; }
    public long ExpectedLength { get; set; }
    public long ReceivedLength { get; set; }
    public required string ExpectedChecksum { get; set; }
    public required string TemporaryPath { get; set; }
    public required string RequestJson { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}
