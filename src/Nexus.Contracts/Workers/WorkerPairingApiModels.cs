/*
 * Records for worker pairing: a pairing code with its expiry, and a worker's registration details.
 */
namespace Nexus.Contracts.Workers;

public sealed record CreatePairingCodeResponse(
    string Code,
    DateTimeOffset ExpiresAt,
    string? CoordinatorAddress = null);

/// <summary>
/// PairingAuthenticator has no default, so callers must pass it explicitly, even when it is null.
/// </summary>
public sealed record RegisterWorkerRequest(
    Guid WorkerId,
    string Name,
    WorkerSystemInformation SystemInformation,
    int SharedFolderCount,
    WorkerActiveProcessingCounts ActiveProcessingCounts,
    string PublicKey,
    string ClientNonce,
    string? PairingAuthenticator);
