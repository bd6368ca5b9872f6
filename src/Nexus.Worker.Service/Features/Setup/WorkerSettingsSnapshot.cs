/*
 * Immutable worker identity, signing key, Coordinator address, pinned fingerprint and registration
 * state.
 */
namespace Nexus.Worker.Service.Features.Setup;

using Nexus.Contracts.Workers;

public sealed record WorkerSettingsSnapshot(
    Guid WorkerId,
    string Name,
    byte[] PrivateKey,
    string CoordinatorAddress,
    string CertificateFingerprint,
    WorkerRegistrationState RegistrationState);
