/*
 * Serializes AI work messages for one worker to JSON and pushes the bytes through the worker
 * connection registry. Each request is wrapped in a WorkerConnectionMessage tagged with a type
 * string. SendAsync and CancelAsync differ only in that tag and in which message field they fill.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Nexus.Contracts.Workers;
using Nexus.Coordinator.Service.Features.Workers;

namespace Nexus.Coordinator.Service.Features.Ai;

public sealed class AiAssignmentNotifier(WorkerConnectionRegistry connections)
{
    /// <summary>
    /// Web defaults give camelCase property names, and the string enum converter writes enum values
    /// as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public Task SendAsync(Guid workerId, AnalyzeMediaRequest request, CancellationToken cancellationToken) =>
        connections.SendAsync(workerId, JsonSerializer.SerializeToUtf8Bytes(new WorkerConnectionMessage(
            "AnalyzeMediaRequest", AnalyzeMediaRequest: request), Json), cancellationToken);

    public Task CancelAsync(Guid workerId, CancelMediaAiRequest request, CancellationToken cancellationToken) =>
        connections.SendAsync(workerId, JsonSerializer.SerializeToUtf8Bytes(new WorkerConnectionMessage(
            "CancelMediaAi", CancelMediaAi: request), Json), cancellationToken);
}
