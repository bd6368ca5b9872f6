/*
 * Immutable proxy result holding a required state, with optional resolution, length, checksum and
 * error.
 */
namespace Nexus.Contracts.Media;

public sealed record ProxyArtifactContract(
    ProxyState State,
    string? Resolution,
    long? Length,
    string? Checksum,
    string? Error);
