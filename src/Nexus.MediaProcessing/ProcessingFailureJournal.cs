using System.Text.Json;

namespace Nexus.MediaProcessing;

/// <summary>
/// Appends one JSON line per processing failure to logs/processing-failures.jsonl under the data
/// root, so failed attempts stay traceable after the job state moves on.
/// </summary>
public sealed class ProcessingFailureJournal(string dataRoot, string component)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string FilePath { get; } = Path.Combine(
        Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataRoot)), "logs", "processing-failures.jsonl");

    public async Task RecordAsync(string stage, Guid mediaId, Guid? operationId, int attempt,
        string? message, Exception? error, Guid? sourceDeviceId = null,
        CancellationToken cancellationToken = default)
    {
        var line = JsonSerializer.Serialize(new
        {
            at = DateTimeOffset.UtcNow,
            component,
            stage,
            mediaId,
            operationId,
            sourceDeviceId,
            attempt,
            message,
            error = error?.ToString(),
        });
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await File.AppendAllTextAsync(FilePath, line + Environment.NewLine, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
