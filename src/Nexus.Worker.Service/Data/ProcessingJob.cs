/*
 * Persisted record of processing one source file from a shared folder: a snapshot of the source
 * file, stage and state text, proxy and AI sub-states with their errors, and an attempt count.
 */
using Nexus.Contracts.Media;

namespace Nexus.Worker.Service.Data;

public sealed class ProcessingJob
{
	public Guid Id { get; set; }
	public Guid SharedFolderId { get; set; }
	/// <summary>
	/// MediaId with ProcessingVersion is unique, so saving a second row for the same media version
	/// fails.
	/// </summary>
	public Guid MediaId { get; set; }
	public int ProcessingVersion { get; set; }
	/// <summary>
	/// Unique together with SharedFolderId, allowing at most one job per file path in a folder.
	/// </summary>
	public required string RelativePath { get; set; }
	public required string SourcePath { get; set; }
	public long SourceFileSize { get; set; }
	public DateTimeOffset SourceModifiedAt { get; set; }
	public string? SourceChecksum { get; set; }
	public required string MediaType { get; set; }
	public required string TemporaryDirectory { get; set; }
	public required string Stage { get; set; }
	public required string State { get; set; }
	public ProxyState? ProxyState { get; set; }
	public required string ProxyResolution { get; set; }
	public Guid? ProxyOperationId { get; set; }
	public string? ProxyError { get; set; }
	public AiState? AiState { get; set; }
	public string? AiError { get; set; }
	public int AttemptCount { get; set; }
	public string? LastError { get; set; }
	public bool RemovalPending { get; set; }
	public DateTimeOffset UpdatedAt { get; set; }
}
