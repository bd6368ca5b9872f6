/*
 * Immutable record for one output media item, carried by RenderJobResponse as its nullable Output.
 */
namespace Nexus.Contracts.DaVinci;

public sealed record WorkspaceOutputResponse(
    Guid MediaId,
    string FileName,
    string MediaType,
    string State,
    string ThumbnailUrl,
    string ProxyUrl);
