/*
 * Builds an immutable AI readiness snapshot from raw strings and tuples, mapping unparseable
 * states to Error and bounding the preparation group list.
 */
using System.Linq;

namespace Nexus.Contracts.Workers;

public sealed record AiMachineStatus(
    bool Enabled,
    AiReadiness State,
    long? DownloadedBytes,
    long? TotalBytes,
    string? Error,
    IReadOnlyList<AiPreparationGroup> PreparationGroups)
{
    /// <summary>
    /// These limits keep the snapshot bounded whatever the source reports.
    /// </summary>
    public const int MaxPreparationGroups = 8;
    public const int MaxGroupNameLength = 64;

    /// <summary>
    /// A failed Enum.TryParse maps to Error. Groups past the eighth are dropped and names over 64
    /// characters are cut. Negative byte counts become null, so ReadyBytes -1 yields null while 0
    /// is kept.
    /// </summary>
    public static AiMachineStatus From(
        bool enabled,
        string readiness,
        long? downloadedBytes,
        long? totalBytes,
        string? error,
        IEnumerable<(string Name, string State, long? ReadyBytes, long? TotalBytes)> groups)
        => new(
            enabled,
            Enum.TryParse(readiness, out AiReadiness parsed) ? parsed : AiReadiness.Error,
            downloadedBytes,
            totalBytes,
            error,
            groups.Take(MaxPreparationGroups)
                .Select(group => new AiPreparationGroup(
                    group.Name.Length <= MaxGroupNameLength ? group.Name : group.Name[..MaxGroupNameLength],
                    Enum.TryParse(group.State, out AiPreparationState parsedState)
                        ? parsedState
                        : AiPreparationState.Error,
                    group.ReadyBytes is >= 0 ? group.ReadyBytes : null,
                    group.TotalBytes is >= 0 ? group.TotalBytes : null))
                .ToList());
}
