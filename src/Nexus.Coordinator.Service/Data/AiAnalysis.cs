namespace Nexus.Coordinator.Service.Data;

/// <summary>
/// AI analysis result for one processed version of a media item.
/// </summary>
public sealed class AiAnalysisRecord
{
    /// <summary>
    /// One record per media item and processing version; rows from older versions may remain beside
    /// newer ones.
    /// </summary>
    public Guid Id { get; set; }
    public Guid MediaId { get; set; }
    public int ProcessingVersion { get; set; }

    /// <summary>
    /// Version of the analysis pipeline that produced this record.
    /// </summary>
    public int PipelineVersion { get; set; } = 1;
    public Guid? ProcessingWorkerId { get; set; }
    public MediaProcessState State { get; set; }
    public required string InputChecksum { get; set; }
    public string? Summary { get; set; }
    public string? Transcript { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

/// <summary>
/// One tag attached to an analysis, with an optional embedding vector.
/// </summary>
public sealed class AiTagRecord
{
    /// <summary>
    /// Links to an analysis through AnalysisId. NormalizedValue is kept alongside Value so tags can
    /// be matched in a normalized form.
    /// </summary>
    public Guid Id { get; set; }
    public Guid AnalysisId { get; set; }
    public required string Value { get; set; }
    public required string NormalizedValue { get; set; }
    public string? Category { get; set; }
    public double? Confidence { get; set; }
    public byte[]? Embedding { get; set; }
}
