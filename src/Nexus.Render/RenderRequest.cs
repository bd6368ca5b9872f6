/*
 * Immutable render input: project path, optional timeline name and id, output settings, working
 * directory and sources.
 */
namespace Nexus.Render;

public sealed record RenderRequest(string ProjectFilePath, string? TimelineName, string? TimelineUniqueId,
                                   string OutputFileName, string RenderFormat, string RenderCodec, string OutputExtension,
                                   string WorkingDirectory, IReadOnlyList<RenderSource> Sources);
