/*
 * Defines immutable records for local control of a service: its role and status, render
 * cancellation, worker setup request and reply, and coordinators found by discovery, plus the
 * header name for a local token.
 */
using Nexus.Contracts.Workers;

namespace Nexus.Contracts.LocalControl;

public sealed record LocalRenderControl(bool CancelRequested);

/// <summary>
/// SetupRequired defaults to false and AdminWebUrl to null, so callers may leave both out.
/// </summary>
public sealed record LocalServiceStatus(LocalServiceRole Role, string Version, bool SetupRequired = false, string? AdminWebUrl = null);

public sealed record WorkerSetupStatus(
    bool IsComplete,
    Guid? WorkerId,
    string? CoordinatorAddress,
    string? CoordinatorAdminWebAddress,
    string? ProxyResolution,
    WorkerRegistrationState? RegistrationState,
    string ConnectionState);

public sealed record CompleteWorkerSetupRequest(
    string? CoordinatorAddress,
    string? PairingCode,
    string? WorkerName);

public sealed record CompleteWorkerSetupResponse(
    Guid WorkerId,
    WorkerRegistrationState RegistrationState,
    string CoordinatorAddress,
    string CoordinatorAdminWebAddress,
    string ProxyResolution);

public sealed record DiscoveredCoordinator(
    string Name,
    string Address);

public enum LocalServiceRole
{
    Coordinator,
    Worker
}

public static class LocalControlHeaders
{
    /// <summary>
    /// Request header name whose value holds the token for local control calls.
    /// </summary>
    public const string Token = "X-Nexus-Local-Token";
}
