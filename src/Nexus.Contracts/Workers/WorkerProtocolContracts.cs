/*
 * Immutable records describing a machine's state and the counts tied to removing a worker.
 */
namespace Nexus.Contracts.Workers;

/// <summary>
/// The registration state and all three timestamps are nullable, so consumers must handle them
/// being absent.
/// </summary>
public sealed record MachineReadModel(
    string Id,
    string Name,
    string Role,
    string ConnectionState,
    WorkerRegistrationState? RegistrationState,
    WorkerSystemInformation SystemInformation,
    int SharedFolderCount,
    WorkerActiveProcessingCounts ActiveProcessingCounts,
    DateTimeOffset? RegisteredAt,
    DateTimeOffset? LastStatusAt,
    DateTimeOffset? LastDisconnectedAt);

/// <summary>
/// Equality compares both counts by value.
/// </summary>
public sealed record WorkerRemovalImpact(
    int SharedFolderCount,
    int MediaCount);
