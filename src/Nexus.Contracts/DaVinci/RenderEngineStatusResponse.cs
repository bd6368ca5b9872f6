/*
 * Immutable record that reports a render engine's state and message, where product name and
 * version may be null.
 */
namespace Nexus.Contracts.DaVinci;

public sealed record RenderEngineStatusResponse(
    string State,
    string? ProductName,
    string? Version,
    string Message);
