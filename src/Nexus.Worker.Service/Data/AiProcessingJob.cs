/*
 * Persisted record of one AI analysis operation: the media and input artifact it reads, a
 * lifecycle state, the result or error text, and retry bookkeeping.
 */
using Nexus.Contracts.Media;
using Nexus.Contracts.Workers;

namespace Nexus.Worker.Service.Data;

/// <summary>
/// Stored as member names rather than numbers, so renaming a member makes rows already saved
/// unreadable.
/// </summary>
public enum AiJobState
{
	Pending,
	Downloading,
	Analyzing,
	ResultReady,
	Cancelled
}

public sealed class AiProcessingJob
{
	public Guid OperationId { get; set; }
	public Guid MediaId { get; set; }
	public int ProcessingVersion { get; set; }
	public MediaFileType MediaType { get; set; }
	public Guid InputArtifactId { get; set; }
	public AiInputType InputArtifactType { get; set; }
	public long InputLength { get; set; }
	public required string InputChecksum { get; set; }
	public required string TemporaryDirectory { get; set; }
	/// <summary>
	/// State, followed by UpdatedAt, forms a non-unique index in WorkerDbContext.
	/// </summary>
	public AiJobState State { get; set; }
	public string? ResultJson { get; set; }
	public string? Error { get; set; }
	public int Attempt { get; set; }
	public DateTimeOffset? NextAttemptAt { get; set; }
	public DateTimeOffset UpdatedAt { get; set; }
}
