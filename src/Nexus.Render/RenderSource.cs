/*
 * Immutable source entry with nullable media reference and original path.
 */
namespace Nexus.Render;

public sealed record RenderSource(string? ProjectMediaReference, string? OriginalFilePath);
