/*
 * Persisted settings and status of one shared folder: its path and name, revision counters, scan
 * totals, access and approval state, proxy resolution, proxy and AI progress, and pending scan and
 * removal flags.
 */
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;

namespace Nexus.Worker.Service.Data;

public sealed class SharedFolderSetting
{
	public Guid Id { get; set; }
	public required string Path { get; set; }
	/// <summary>
	/// Carries the unique index, so two folders with equal identities cannot both be saved, even
	/// when their Path texts differ.
	/// </summary>
	public required string PathIdentity { get; set; }
	public required string Name { get; set; }
	public long Revision { get; set; }
	public int? FileCount { get; set; }
	public long? TotalSizeBytes { get; set; }
	public SharedFolderAccessState? AccessState { get; set; }
	public SharedFolderApprovalState ApprovalState { get; set; }
	public required string ProxyResolution { get; set; }
	public SharedFolderProcessState? ProxyState { get; set; }
	public SharedFolderProcessState? AiState { get; set; }
	public long LastSentRevision { get; set; }
	public long DecisionRevision { get; set; }
	public bool ScanPending { get; set; }
	public bool RemovalRequested { get; set; }
}
