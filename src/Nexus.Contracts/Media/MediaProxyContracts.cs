namespace Nexus.Contracts.Media;

/// <summary>
/// Requests creation of a proxy artifact at the given resolution.
/// </summary>
public sealed record CreateMediaProxyRequest(string Resolution);

/// <summary>
/// Work order to render a proxy version of a media item.
/// </summary>
public sealed record MediaProxyRequest(
    Guid OperationId,
    Guid MediaId,
    int ProcessingVersion,
    string Resolution);

/// <summary>
/// Reports that a proxy render task failed.
/// </summary>
public sealed record ProxyFailureRequest(
    Guid OperationId,
    Guid MediaId,
    int ProcessingVersion,
    string Resolution,
    string Error);
