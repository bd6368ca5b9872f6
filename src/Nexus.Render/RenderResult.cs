/*
 * Immutable outcome holding the path of the rendered output file.
 */
namespace Nexus.Render;

public sealed record RenderResult(string OutputFilePath);
