using System.Net;

namespace Nexus.Worker.Service.Features.Media;

/// <summary>
/// The coordinator answered a transfer request with a status other than success; the message is
/// the coordinator's own reason when it gave one.
/// </summary>
public sealed class WorkerTransferException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
