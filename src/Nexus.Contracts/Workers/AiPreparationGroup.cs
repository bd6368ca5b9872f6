/*
 * One preparation group's state, with byte counts null when unknown.
 */
namespace Nexus.Contracts.Workers;

public sealed record AiPreparationGroup(
    string Name,
    AiPreparationState State,
    long? ReadyBytes,
    long? TotalBytes
);
