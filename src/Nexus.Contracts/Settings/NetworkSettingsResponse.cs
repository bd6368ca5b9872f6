/*
 * Record carrying the coordinator and admin web addresses and a certificate fingerprint.
 */
namespace Nexus.Contracts.Settings;

public sealed record NetworkSettingsResponse(
    string CoordinatorAddress,
    string AdminWebAddress,
    string CertificateFingerprint);
