namespace Nexus.Contracts.Workers;

/// <summary>
/// Phase-specific active job counts.
/// </summary>
public sealed record WorkerActiveProcessingCounts(
    int MetadataAndThumbnail,
    int Proxy,
    int Ai,
    int Upload)
{
    /// <summary>
    /// One shared instance with every phase at zero, used when nothing is running.
    /// </summary>
    public static WorkerActiveProcessingCounts Empty { get; } = new(0, 0, 0, 0);
}
