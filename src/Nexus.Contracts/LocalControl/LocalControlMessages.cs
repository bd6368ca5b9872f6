/*
 * Defines positional record messages for local control: queue counts by state, a render agent's
 * availability, a render job with its source media, and that job's progress, completion or
 * failure.
 */
namespace Nexus.Contracts.LocalControl;

public sealed record LocalProcessingStatus(
    int Waiting,
    int Active,
    int Failed,
    int Completed,
    string? Stage = null,
    string? FileName = null)
{
    /// <summary>
    /// Computed on each read from the four counters, ignoring Stage and FileName; for example, 2
    /// waiting, 1 active, 0 failed and 5 completed gives 8.
    /// </summary>
    public int Total => Waiting + Active + Failed + Completed;
}

public sealed record LocalRenderAgentStatus(
    Guid AgentId,
    bool IsAvailable,
    string? Version,
    string? Reason,
    string WorkingRoot);

public sealed record LocalRenderAssignment(
    Guid OperationId,
    string ProjectFilePath,
    string TimelineName,
    string TimelineUniqueId,
    string OutputFileName,
    string RenderFormat,
    string RenderCodec,
    string OutputExtension,
    string WorkingDirectory,
    IReadOnlyList<LocalRenderSource> Sources);

public sealed record LocalRenderSource(
    string ProjectMediaReference,
    string OriginalFilePath);

public sealed record LocalRenderProgress(double Percent);

public sealed record LocalRenderCompletion(string OutputFilePath);

public sealed record LocalRenderFailure(string Error);
