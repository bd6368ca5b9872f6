/*
 * Defines the messages for a worker's registration reply, its registration status query and its
 * status report; AiOperations may be left out and then defaults to null.
 */
namespace Nexus.Contracts.Workers;

public sealed record RegisterWorkerResponse(
    WorkerRegistrationState RegistrationStatus,
    string CoordinatorCertificateFingerprint,
    string CoordinatorAdminWebAddress,
    string ProxyResolution,
    string ResponseAuthenticator);

public sealed record GetWorkerRegistrationRequest(
    Guid WorkerId,
    string Nonce,
    string Signature);

public sealed record GetWorkerRegistrationResponse(
    WorkerRegistrationState RegistrationStatus);

public sealed record WorkerStatusUpdate(
    WorkerSystemInformation SystemInformation,
    int SharedFolderCount,
    WorkerActiveProcessingCounts ActiveProcessingCounts,
    System.Collections.Generic.IReadOnlyList<AiOperationInventoryItem>? AiOperations = null);
