/*
 * Immutable progress report carrying an optional, nullable percentage value.
 */
namespace Nexus.Render;

public sealed record RenderProgress(double? Percent);
