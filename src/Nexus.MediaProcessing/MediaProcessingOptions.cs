namespace Nexus.MediaProcessing;

/// <summary>
/// Tool locations; the raw tool and its libraries are optional and only needed for .braw files.
/// </summary>
public sealed record MediaProcessingOptions(
    string FfmpegPath,
    string FfprobePath,
    string? BrawToolPath,
    string? BrawLibrariesPath);
