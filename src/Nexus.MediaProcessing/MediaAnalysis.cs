using Nexus.Contracts.Workers;

namespace Nexus.MediaProcessing;

/// <summary>Current readiness of a platform's required AI models.</summary>
public enum AiModelReadiness { Off, NoCapableGpu, Downloading, AwaitingModels, Ready, Checking, Error }

/// <summary>
/// Byte counts are optional because a group's size may not be known yet.
/// </summary>
public sealed record AiPreparationGroupStatus(string Name, AiPreparationState State,
    long? ReadyBytes, long? TotalBytes);

/// <summary>
/// Error and PreparationGroups are nullable because a given state may have no error or no group
/// breakdown.
/// </summary>
public sealed record AiModelStatus(AiModelReadiness State, long? DownloadedBytes,
    long? TotalBytes, string? Error,
    IReadOnlyList<AiPreparationGroupStatus>? PreparationGroups);

/// <summary>Local file paths supplied by a platform's explicit model-management service.</summary>
public sealed record AiModelSet(IReadOnlyDictionary<string, string> Files)
{
    /// <summary>
    /// Asking for a model that was never prepared throws instead of returning a path that does not
    /// exist.
    /// </summary>
    public string PathOf(string name) => Files.TryGetValue(name, out var path)
        ? path : throw new InvalidOperationException($"AI model '{name}' is not prepared on this machine.");
}

/// <summary>
/// Embedding is a plain array, so the record's equality compares it by reference, not by contents.
/// </summary>
public sealed record MediaAnalysisTag(string Value, string Category,
    double? Confidence, float[] Embedding);

/// <summary>Conservative, model-agnostic analysis output for catalogue enrichment.</summary>
public sealed record MediaAnalysisResult(IReadOnlyList<MediaAnalysisTag> Tags,
    string? Transcript = null, string? Summary = null);
