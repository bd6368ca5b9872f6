/*
 * Immutable availability answer with optional version text and reason text.
 */
namespace Nexus.Render;

public sealed record RenderAvailability(bool IsAvailable, string? Version, string? Reason);
